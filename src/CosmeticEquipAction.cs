/*
 * Routes cosmetic equip and unequip requests through the player's native minor-action queue by
 * reflection. Each queued entry is recorded in Pending with a removal flag and tied to one owner
 * player. Before every queue update, the entries are revalidated and the head entry is marked.
 * When the game then calls EquipItem or UnequipItem for that item after it has left the queue,
 * Complete intercepts the call and applies the change to the cosmetic panel instead of real gear.
 * Invalid sessions, death or an exception during the update clear everything through Cancel, and a
 * grid postfix tints the slots of pending items.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCosmeticMod;

internal static class CosmeticEquipAction
{
    private static readonly MethodInfo QueueEquip = AccessTools.Method(typeof(Player), "QueueEquipAction", [typeof(ItemDrop.ItemData)]);
    private static readonly MethodInfo QueueUnequip = AccessTools.Method(typeof(Player), "QueueUnequipAction", [typeof(ItemDrop.ItemData)]);
    private static readonly FieldInfo Actions = AccessTools.Field(typeof(Player), "m_actionQueue");
    /// <summary>
    /// Maps each queued action created here to whether it is a removal; all entries belong to
    /// _owner, which is cleared whenever the map empties.
    /// </summary>
    private static readonly Dictionary<Player.MinorActionData, bool> Pending = new();
    private static readonly Color Turquoise = new Color32(50, 198, 172, 255);
    /// <summary>
    /// Graphics are held weakly; the stored value is the color seen before the first tint, so
    /// un-tinting can restore it.
    /// </summary>
    private static readonly ConditionalWeakTable<Graphic, OriginalColor> Colors = new();
    private static Player? _owner;
    /// <summary>
    /// Set only while an update is running and only when the first queue entry is one of ours, so
    /// Complete acts only inside that update.
    /// </summary>
    private static Player.MinorActionData? _head;

    private static List<Player.MinorActionData>? List(Player? p) =>
        p != null ? Actions?.GetValue(p) as List<Player.MinorActionData> : null;

    /// <summary>
    /// The player must be both the local player and the plugin's state owner, alive, not
    /// teleporting and not in a cutscene.
    /// </summary>
    private static bool Session(Player? p) => Plugin.CosmeticsReady && p != null &&
        !p.IsDead() && !p.IsTeleporting() && !p.InCutscene() && ReferenceEquals(p, Plugin.StateOwner) &&
        ReferenceEquals(p, Player.m_localPlayer) && p.GetInventory() != null;

    /// <summary>
    /// Items already worn as real gear are always rejected. An equip needs the item at an
    /// in-bounds, non-reserved grid cell whose occupant is that same object. A removal needs the
    /// object currently in its cosmetic slot.
    /// </summary>
    private static bool Valid(Player p, ItemDrop.ItemData item, bool remove)
    {
        if (!Session(p) || !CosmeticInventory.ValidItem(item, CosmeticInventory.SlotFor(item)) || p.IsItemEquiped(item)) return false;
        if (!remove)
        {
            var inv = p.GetInventory();
            return inv.ContainsItem(item) && !ArmorInventory.IsReservedPosition(item) &&
                item.m_gridPos.x >= 0 && item.m_gridPos.y >= 0 && item.m_gridPos.x < inv.GetWidth() &&
                item.m_gridPos.y < inv.GetHeight() && ReferenceEquals(inv.GetItemAt(item.m_gridPos.x, item.m_gridPos.y), item);
        }
        return ReferenceEquals(Plugin.Cosmetics.GetItem(CosmeticInventory.SlotFor(item)), item);
    }

    internal static bool IsPending(Player p, ItemDrop.ItemData? item)
    {
        // Returns true only while a live queue entry for this exact item object is also in
        // Pending.
        if (Pending.Count == 0 || !ReferenceEquals(p, _owner) || item == null) return false;
        var queue = List(p);
        if (queue == null) return false;
        foreach (var action in queue)
            if (ReferenceEquals(action.m_item, item) && Pending.ContainsKey(action)) return true;
        return false;
    }

    // Remove somente entradas que saíram da fila.
    private static void Prune(Player p)
    {
        var queue = List(p);
        // Keys are copied because the loop removes from Pending; a missing queue drops every
        // entry.
        foreach (var action in new List<Player.MinorActionData>(Pending.Keys)) if (queue == null || !queue.Contains(action)) Pending.Remove(action);
        if (Pending.Count == 0) _owner = null;
    }

    internal static bool Begin(Player p, ItemDrop.ItemData item) => Enqueue(p, item, false);
    internal static bool BeginRemove(Player p, ItemDrop.ItemData item) => Enqueue(p, item, true);

    private static bool Enqueue(Player p, ItemDrop.ItemData item, bool remove)
    {
        if (!Valid(p, item, remove) || QueueEquip == null || QueueUnequip == null) return false;
        // Only one player may own pending entries, so switching players cancels the previous
        // player's entries first.
        if (_owner != null && !ReferenceEquals(_owner, p)) Cancel();
        Prune(p);
        var queue = List(p);
        if (queue == null || p.IsEquipActionQueued(item)) return false;
        // A removal is refused while any pending entry, equip or removal, targets the same slot.
        // For example, removing slot 2 fails while an equip for slot 2 waits.
        if (remove)
            foreach (var action in Pending.Keys)
                if (CosmeticInventory.SlotFor(action.m_item) == CosmeticInventory.SlotFor(item)) return false;
        try
        {
            (remove ? QueueUnequip : QueueEquip).Invoke(p, [item]);
            // The native method adds the action, which is found by matching item and type; if none
            // matches, nothing is recorded and false is returned.
            foreach (var action in queue)
            {
                if (!ReferenceEquals(action.m_item, item) || action.m_type != (remove ? Player.MinorActionData.ActionType.Unequip : Player.MinorActionData.ActionType.Equip)) continue;
                // Non-positive durations are raised to 0.5 seconds.
                if (action.m_duration <= 0f) action.m_duration = 0.5f;
                _owner = p;
                Pending.Add(action, remove);
                return true;
            }
        }
        catch (System.Exception ex) { Plugin.Report("Falha ao enfileirar cosmético: " + ex); }
        return false;
    }

    /// <summary>
    /// Only entries in Pending are taken out of the owner's queue, and the finally block resets all
    /// state even when removal throws.
    /// </summary>
    internal static void Cancel()
    {
        try
        {
            var queue = List(_owner);
            if (queue != null) foreach (var action in Pending.Keys) queue.Remove(action);
        }
        catch (System.Exception ex) { Plugin.Report("Falha ao cancelar equipagem cosmética: " + ex); }
        finally { Pending.Clear(); _owner = null; _head = null; }
    }

    /// <summary>
    /// A true result means the native call is skipped. When the head entry matches the item and
    /// direction and has left the queue, the entry is dropped. The item is then revalidated and the
    /// cosmetic slot is changed, with success reporting the result. Otherwise, an equip for an item
    /// whose entry is still queued is swallowed with success false.
    /// </summary>
    private static bool Complete(Humanoid? who, ItemDrop.ItemData? item, bool remove, out bool success)
    {
        success = false;
        if (!ReferenceEquals(who, _owner) || item == null) return false;
        var owner = _owner;
        if (_head != null && ReferenceEquals(_head.m_item, item) && Pending.TryGetValue(_head, out var owned) && owned == remove)
        {
            if (List(owner)?.Contains(_head) == false)
            {
                Pending.Remove(_head);
                _head = null;
                // A conclusão real revalida tudo antes da sincronização aprovada.
                if (Valid(owner!, item, remove)) success = CosmeticPanel.Change(null, CosmeticInventory.SlotFor(item), remove ? null : item);
                return true;
            }
        }
        return !remove && IsPending(owner!, item);
    }

    /// <summary>
    /// The first tint saves the original color and keeps its alpha; un-tinting restores that color
    /// and forgets it.
    /// </summary>
    internal static void Paint(InventoryElement e, bool cosmetic)
    {
        if (e == null || e.m_queued == null) return;
        var graphic = e.m_queued;
        if (cosmetic)
        {
            var original = Colors.GetValue(graphic, g => new OriginalColor { Color = g.color });
            graphic.color = new Color(Turquoise.r, Turquoise.g, Turquoise.b, original.Color.a);
        }
        else if (Colors.TryGetValue(graphic, out var original))
        {
            graphic.color = original.Color;
            Colors.Remove(graphic);
        }
    }

    private sealed class OriginalColor { internal Color Color; }

    [HarmonyPatch(typeof(Player), "UpdateActionQueue", [typeof(float)])]
    private static class NativeActionPatch
    {
        /// <summary>
        /// Order matters: pruning drops entries already gone, then invalid ones are removed from
        /// both queue and map, and only then is the head recorded.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            _head = null;
            if (!ReferenceEquals(__instance, _owner)) return;
            if (!Session(__instance)) { Cancel(); return; }
            Prune(__instance);
            var queue = List(__instance);
            if (queue == null) { Cancel(); return; }
            foreach (var action in new List<Player.MinorActionData>(Pending.Keys))
            {
                if (!Valid(__instance, action.m_item, Pending[action])) { queue.Remove(action); Pending.Remove(action); }
            }
            if (queue.Count > 0 && Pending.ContainsKey(queue[0])) _head = queue[0];
        }
        /// <summary>
        /// This runs even when UpdateActionQueue throws. An exception cancels all entries and is
        /// returned unchanged so it still propagates.
        /// </summary>
        private static System.Exception? Finalizer(Player __instance, System.Exception? __exception)
        {
            if (ReferenceEquals(__instance, _owner)) { if (__exception != null) Cancel(); else Prune(__instance); }
            _head = null;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "ToggleEquipped", [typeof(ItemDrop.ItemData)])]
    private static class PreserveOrderForInstantArmor
    {
        /// <summary>
        /// Applies to cosmetic-slot items with no equip duration while other actions wait. These
        /// are sent through the native queue instead of the default toggle. During an attack,
        /// success is reported without queueing anything.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData? __0, ref bool __result)
        {
            if (!Session(__instance) || __0 == null || CosmeticInventory.SlotFor(__0) < 0 ||
                __0.m_shared.m_equipDuration > 0f || (List(__instance)?.Count ?? 0) <= 0 ||
                QueueEquip == null || QueueUnequip == null || !__instance.GetInventory().ContainsItem(__0)) return true;
            if (__instance.InAttack()) { __result = true; return false; }
            if (__instance.IsItemEquiped(__0)) QueueUnequip.Invoke(__instance, [__0]);
            else QueueEquip.Invoke(__instance, [__0]);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), [typeof(ItemDrop.ItemData), typeof(bool)])]
    private static class CompleteEquip
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData? __0, ref bool __result)
        {
            // The cosmetic result replaces the native return value.
            if (!Complete(__instance, __0, false, out var completed)) return true;
            __result = completed;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem), [typeof(ItemDrop.ItemData), typeof(bool)])]
    private static class CompleteUnequip
    {
        /// <summary>
        /// Runs first so other prefixes never see an intercepted unequip; the native return value
        /// is left untouched.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData? __0) =>
            !Complete(__instance, __0, true, out _);
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class DeathCancel
    {
        /// <summary>
        /// Clears pending entries before the tombstone is created on death.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player __instance) { if (ReferenceEquals(__instance, _owner)) Cancel(); }
    }

    // A atualização nativa do grid recalcula a grade; a cor é aplicada depois dela.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui), [typeof(Player), typeof(ItemDrop.ItemData)])]
    private static class NativeQueueColor
    {
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Only the local player's own inventory grid is painted. Every element is repainted on
        /// each update, so cells no longer pending get their saved color back.
        /// </summary>
        private static void Postfix(InventoryGrid __instance, Player? __0)
        {
            if (__0 == null || !ReferenceEquals(__0, Player.m_localPlayer) || !ReferenceEquals(__instance.GetInventory(), __0.GetInventory())) return;
            if (Elements?.GetValue(__instance) is not List<InventoryElement> items) return;
            var inventory = __0.GetInventory();
            if (inventory == null) return;
            foreach (var element in items)
            {
                if (element == null) continue;
                var p = element.Position;
                Paint(element, IsPending(__0, inventory.GetItemAt(p.x, p.y)));
            }
        }
    }
}
