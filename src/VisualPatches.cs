/*
 * Harmony prefixes on the VisEquipment setters swap in the cosmetic look, only for the local
 * state-owning player. A hidden slot gets 0, a slot with a cosmetic gets that cosmetic's hash, and
 * any other slot keeps the game's value. The cape also carries variant and quality, and its
 * postfix writes the quality into the locally owned ZDO when the native setter left it unchanged.
 */
using System.Reflection;
using HarmonyLib;

namespace VikingCosmeticMod
{
    internal static class VisualPatches
    {
        private static bool ShouldApply(VisEquipment instance)
        {
            VisEquipment local;
            // Applies only to the VisEquipment that TryGetLocalVisual returns, and only while
            // cosmetics are ready.
            return Plugin.CosmeticsReady && VisualRefresh.TryGetLocalVisual(out local) && local == instance;
        }
        private static void OverrideHash(VisEquipment instance, int slot, ref int hash)
        {
            if (ShouldApply(instance)) hash = Plugin.Cosmetics.IsHidden(slot) ? 0 : CosmeticState.ResolveVisual(hash, Plugin.Cosmetics.GetHash(slot));
        }

        [HarmonyPatch(typeof(VisEquipment), "SetHelmetItem", typeof(int))]
        private static class HelmetPatch { private static void Prefix(VisEquipment __instance, ref int __0) { OverrideHash(__instance, 0, ref __0); } }
        [HarmonyPatch(typeof(VisEquipment), "SetChestItem", typeof(int))]
        private static class ChestPatch { private static void Prefix(VisEquipment __instance, ref int __0) { OverrideHash(__instance, 1, ref __0); } }
        [HarmonyPatch(typeof(VisEquipment), "SetLegItem", typeof(int))]
        private static class LegsPatch { private static void Prefix(VisEquipment __instance, ref int __0) { OverrideHash(__instance, 2, ref __0); } }

        [HarmonyPatch(typeof(VisEquipment), "SetShoulderItem", typeof(int), typeof(int), typeof(int))]
        private static class CapePatch
        {
            /// <summary>
            /// Looked up by name; null when the type or field is missing, in which case the postfix
            /// warns once and leaves the quality alone.
            /// </summary>
            private static readonly FieldInfo QualityKey = AccessTools.TypeByName("ZDOVars") is null ? null : AccessTools.Field(AccessTools.TypeByName("ZDOVars"), "s_shoulderItemQuality");
            private static bool _warned;
            private static void Prefix(VisEquipment __instance, ref int __0, ref int __1, ref int __2)
            {
                if (!ShouldApply(__instance)) return;
                if (Plugin.Cosmetics.IsHidden(3)) { __0 = 0; __1 = 0; __2 = 0; return; }
                CosmeticState.VisualItem cape = Plugin.Cosmetics.GetVisual(3);
                // Without a cosmetic cape, the game's item, variant and quality pass through
                // untouched.
                if (cape.Hash == 0) return;
                __0 = cape.Hash; __1 = cape.Variant; __2 = cape.Quality;
            }
            private static void Postfix(VisEquipment __instance, int __0, int __1, int __2, int ___m_shoulderItem, int ___m_shoulderItemVariant, ref int ___m_shoulderItemQuality, ZNetView ___m_nview)
            {
                // Acts only when the item and variant were stored as passed but the stored quality
                // still differs from the passed one.
                if (!ShouldApply(__instance) || ___m_shoulderItem != __0 || ___m_shoulderItemVariant != __1 || ___m_shoulderItemQuality == __2) return;
                if (___m_nview == null) return;
                ZDO zdo = ___m_nview.GetZDO();
                if (zdo != null)
                {
                    // Only the ZDO owner writes the networked value; with no ZDO at all, just the
                    // local field is updated.
                    if (!___m_nview.IsOwner()) return;
                    object key = QualityKey != null ? QualityKey.GetValue(null) : null;
                    if (key is int qualityKey) { zdo.Set(qualityKey, __2); }
                    else { if (!_warned) { _warned = true; Plugin.Warning("VISUAL", "Chave nativa de qualidade da capa indisponível; comportamento original preservado."); } return; }
                }
                ___m_shoulderItemQuality = __2;
            }
        }
    }
}
