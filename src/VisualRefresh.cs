/*
 * Reapplies the local player's equipment look by calling the private
 * Player.SetupVisEquipment(visual, false) through reflection. TryGetLocalVisual decides which
 * VisEquipment the cosmetic patches may change. Refresh first syncs the cosmetic cache, then skips
 * a second call in the same frame when player, visual and revision are all unchanged.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingCosmeticMod
{
    internal static class VisualRefresh
    {
        private static readonly FieldInfo VisField = AccessTools.Field(typeof(Humanoid), "m_visEquipment");
        private static readonly FieldInfo NetField = AccessTools.Field(typeof(VisEquipment), "m_nview");
        private static readonly MethodInfo SetupMethod = AccessTools.Method(typeof(Player), "SetupVisEquipment",
            new[] { typeof(VisEquipment), typeof(bool) });
        private static Player _lastOwner;
        private static VisEquipment _lastVisual;
        private static int _lastRevision;
        private static int _lastFrame = -1;
        /// <summary>
        /// A frame of -1 never matches Time.frameCount, so the next Refresh always runs setup.
        /// </summary>
        internal static void Reset() { _lastOwner = null; _lastVisual = null; _lastFrame = -1; }
        /// <summary>
        /// True only when the local player is the state owner and its VisEquipment has a ZNetView
        /// that either has no ZDO yet or is owned locally.
        /// </summary>
        internal static bool TryGetLocalVisual(out VisEquipment visual)
        {
            visual = null;
            Player player = Player.m_localPlayer;
            if (player == null || Plugin.StateOwner != player) return false;
            visual = VisField != null ? VisField.GetValue(player) as VisEquipment : null;
            if (visual == null) return false;
            ZNetView net = NetField != null ? NetField.GetValue(visual) as ZNetView : null;
            return net != null && (net.GetZDO() == null || net.IsOwner());
        }
        internal static bool Refresh()
        {
            VisEquipment visual;
            if (!Plugin.CosmeticsReady || !TryGetLocalVisual(out visual) || SetupMethod == null) return false;
            Player player = Player.m_localPlayer; Plugin.Cosmetics.SyncHashes();
            int revision = Plugin.Cosmetics.Revision; int frame = Time.frameCount;
            // Setup already ran this frame for the same state; true still reports success to
            // callers.
            if (_lastOwner == player && _lastVisual == visual && _lastRevision == revision && _lastFrame == frame) return true;
            SetupMethod.Invoke(player, new object[] { visual, false });
            _lastOwner = player; _lastVisual = visual; _lastRevision = revision; _lastFrame = frame;
            return true;
        }
    }
}
