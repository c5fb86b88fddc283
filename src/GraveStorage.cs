/*
 * Moves the local player's cosmetic items and equipped armour into the death grave, and puts them
 * back when the player loots it. Items moved this way carry a marker string in their custom data.
 * Before the native grave is built, DeathPatch stages cosmetics into extra rows of the main
 * inventory and tags armour. Its finalizer returns to the player whatever the native code left
 * behind. Right-click, loot-all and select patches route marked grave items back through Recover
 * or RecoverArmor. CleanMarker strips markers from the player's own inventory, except while
 * _stagingMain says staging is active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace VikingCosmeticMod;

internal static class GraveStorage
{
    /// <summary>
    /// Custom-data key whose value is the cosmetic slot number (for example "2") or "armor:" plus
    /// the armour slot.
    /// </summary>
    internal const string Marker = "com.obvatec.vikingcosmeticmod.grave.v1";
    /// <summary>
    /// Player custom-data key holding the serialized cosmetic inventory while items are staged for
    /// death.
    /// </summary>
    private const string InventoryKey = CosmeticInventory.Key;
    /// <summary>
    /// Non-null only while death staging is active; it blocks a second staging and tells
    /// CleanMarker to keep markers on the main inventory.
    /// </summary>
    private static Inventory? _stagingMain;
    /// <summary>
    /// Maps each grave inventory to its container. Keys are held weakly, so destroyed graves drop
    /// out without explicit removal.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Inventory, Container?> Graves = new();
    private static readonly FieldInfo? CurrentField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo? DragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly MethodInfo? SaveMethod = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);

    /// <summary>
    /// Returns the cosmetic slot only if the stored marker equals the slot CosmeticInventory
    /// derives for the item. A marker of "2" on an item whose SlotFor is 3 gives -1.
    /// </summary>
    internal static int MarkedSlot(ItemDrop.ItemData? item)
    {
        if (item?.m_customData == null || !item.m_customData.TryGetValue(Marker, out string stored)) return -1;
        int slot = CosmeticInventory.SlotFor(item);
        return slot >= 0 && stored == slot.ToString() ? slot : -1;
    }

    /// <summary>
    /// Same check as MarkedSlot, but the marker must read "armor:" plus the armour slot, such as
    /// "armor:1". The two formats never match each other, so an item counts as cosmetic or armour,
    /// not both.
    /// </summary>
    internal static int ArmorSlot(ItemDrop.ItemData? item)
    {
        if (item?.m_customData == null || !item.m_customData.TryGetValue(Marker, out string stored)) return -1;
        int slot = ArmorInventory.SlotFor(item);
        return slot >= 0 && stored == "armor:" + slot ? slot : -1;
    }

    internal static bool IsMarked(ItemDrop.ItemData? item) => MarkedSlot(item) >= 0;

    internal static bool IsDedicated(ItemDrop.ItemData? item) => IsMarked(item) || ArmorSlot(item) >= 0;

    internal static bool HasMarked(Inventory? inv)
    {
        if (inv == null) return false;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            if (IsDedicated(item)) return true;
        return false;
    }

    internal static Container? Current(InventoryGui? gui)
    {
        return gui == null ? null : CurrentField?.GetValue(gui) as Container;
    }

    /// <summary>
    /// A grave counts only if RegisterGrave recorded it and this client owns the container.
    /// </summary>
    internal static bool IsOwnedGrave(Inventory? inv)
    {
        return inv != null && Graves.TryGetValue(inv, out Container container)
            && container != null && container.IsOwner();
    }

    /// <summary>
    /// Cosmetic recovery needs the open container to show exactly this inventory, to be in use and
    /// owned. The item must also still be inside it, which guards against stale GUI clicks.
    /// </summary>
    internal static bool CanRecoverFrom(InventoryGui? gui, Inventory inv, ItemDrop.ItemData? item)
    {
        Container container = Current(gui);
        return container != null && ReferenceEquals(container.GetInventory(), inv) && IsOwnedGrave(inv)
            && container.IsInUse() && IsMarked(item) && inv.ContainsItem(item);
    }

    /// <summary>
    /// Throws instead of returning false, so the callers' catch blocks roll back their moves when
    /// persisting fails.
    /// </summary>
    internal static void SaveGrave(Inventory inv)
    {
        if (!IsOwnedGrave(inv) || SaveMethod == null || !Graves.TryGetValue(inv, out Container container))
            throw new InvalidOperationException("Grave not locally owned or save unavailable");
        SaveMethod.Invoke(container, null);
    }

    /// <summary>
    /// Only the player who owns the plugin state may recover. Once the cosmetic inventory has
    /// accepted the item, a visual refresh failure is only reported and the call still succeeds.
    /// </summary>
    internal static bool Recover(Player? player, Inventory source, ItemDrop.ItemData item, int slot, out string error)
    {
        error = "";
        if (player == null || player.IsDead() || player.IsTeleporting() || !ReferenceEquals(player, Plugin.StateOwner)) return false;
        if (!Plugin.Cosmetics.Inventory.Recover(player, source, item, slot, out error)) return false;
        Plugin.Cosmetics.SyncHashes();
        Plugin.RequestRefresh();
        try { VisualRefresh.Refresh(); }
        catch (Exception ex) { Plugin.Report("Grave visual refresh: " + ex); }
        return true;
    }

    internal static bool CanRecoverArmor(InventoryGui? gui, Inventory? inv, ItemDrop.ItemData? item)
    {
        Container container = Current(gui);
        return container != null && inv != null && ReferenceEquals(container.GetInventory(), inv) && IsOwnedGrave(inv)
            && container.IsInUse() && ArmorSlot(item) >= 0 && inv.ContainsItem(item);
    }

    /// <summary>
    /// Every precondition is checked before anything moves. The item's marker must still name the
    /// requested slot, and the item must not already be in the main inventory or reserved.
    /// </summary>
    internal static bool RecoverArmor(Player? player, Inventory source, ItemDrop.ItemData item, int slot, out string error)
    {
        error = "";
        if (!Plugin.IsOperational || player == null || player.IsDead() || player.IsTeleporting() || player.InCutscene()
            || !ReferenceEquals(player, Player.m_localPlayer) || !ReferenceEquals(player, Plugin.StateOwner)
            || !CanRecoverArmor(InventoryGui.instance, source, item) || ArmorSlot(item) != slot
            || !ArmorInventory.ValidRecoveryItem(item, slot)) return false;
        Inventory main = player.GetInventory();
        if (main == null || main.GetWidth() != 8 || main.GetHeight() != 4 || main.ContainsItem(item)
            || Plugin.Cosmetics.IsReserved(item)) return false;
        // If another item for the same armour slot is equipped, queued to equip or sitting at a
        // reserved position, recovery is refused with a message to the player.
        foreach (ItemDrop.ItemData other in main.GetAllItems())
        {
            if (ArmorInventory.SlotFor(other) != slot) continue;
            if (player.IsItemEquiped(other) || player.IsEquipActionQueued(other) || ArmorInventory.IsReservedPosition(other))
            {
                error = "Slot de armadura ocupado. Recupere pelo inventário normal ou libere o slot.";
                return false;
            }
        }
        // Searches for a free cell from the bottom row upward, left to right. In an 8 by 4
        // inventory, (0,3) is tried first. The outer condition stops after the first hit.
        Vector2i free = new(-1, -1);
        for (int y = main.GetHeight() - 1; y >= 0 && free.x < 0; y--)
            for (int x = 0; x < main.GetWidth(); x++)
                if (main.GetItemAt(x, y) == null) { free = new Vector2i(x, y); break; }
        if (free.x < 0)
        {
            error = "Libere um espaço para recuperar a armadura.";
            return false;
        }
        // Backup is taken before any list is touched; if it fails, nothing moves.
        if (!DataProtection.Before(player, source, "functional grave recovery", out error)) return false;
        List<ItemDrop.ItemData> sourceItems = source.GetAllItems();
        List<ItemDrop.ItemData> mainItems = main.GetAllItems();
        // Index, position and marker are captured so the catch block can put the item back where
        // it was.
        int index = sourceItems.IndexOf(item);
        Vector2i oldPos = item.m_gridPos;
        string oldMarker = item.m_customData[Marker];
        // The item's lists are edited directly. Saving the grave is the last step, so a save
        // failure still falls into the rollback.
        try
        {
            if (index < 0 || !sourceItems.Remove(item)) return false;
            item.m_gridPos = free;
            item.m_customData.Remove(Marker);
            mainItems.Add(item);
            SaveGrave(source);
        }
        catch (Exception ex)
        {
            mainItems.Remove(item);
            item.m_gridPos = oldPos;
            item.m_customData[Marker] = oldMarker;
            // Reinserts at the original index, clamped to the list bounds. An index of 5 in a list
            // now holding 3 items goes to 3.
            if (!sourceItems.Contains(item))
                sourceItems.Insert(Math.Min(Math.Max(index, 0), sourceItems.Count), item);
            // Persists the restored grave. A failure here is only reported, because the in-memory
            // state is already reverted.
            try { SaveGrave(source); }
            catch (Exception saveEx) { Plugin.Report("Falha crítica na restauração da lápide: " + saveEx); }
            Plugin.Report("Recuperação de armadura revertida: " + ex);
            error = "Recuperação cancelada.";
            return false;
        }
        CosmeticInventory.Notify(source);
        CosmeticInventory.Notify(main);
        DataProtection.After(player, "functional grave recovery");
        // Equipping is best effort after the move is committed. On failure the armour stays in the
        // main inventory and the call still returns true.
        try
        {
            if (!player.IsItemEquiped(item) && !player.IsEquipActionQueued(item))
                player.UseItem(main, item, true);
        }
        catch (Exception ex) { Plugin.Report("Armadura recuperada no inventário; equipagem não concluída: " + ex); }
        return true;
    }

    /// <summary>
    /// Puts the marker back to its pre-staging value, or removes it if the item had none.
    /// </summary>
    private static void RestoreTag(Entry e)
    {
        if (e.HadMarker) e.Item.m_customData[Marker] = e.PreviousMarker;
        else e.Item.m_customData.Remove(Marker);
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    private static class RecoverRightClick
    {
        /// <summary>
        /// Returning true lets the native right-click run. Only marked items in an owned grave
        /// shown by the open container are intercepted, and touch and gamepad input are left to the
        /// native handler.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData? item)
        {
            if (grid == null || grid != __instance.ContainerGrid || item == null
                || ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive()) return true;
            Inventory inv = grid.GetInventory();
            if (!IsDedicated(item) || !IsOwnedGrave(inv) || Current(__instance)?.GetInventory() != inv) return true;
            // While an item is being dragged, the click is swallowed without recovering anything.
            if (DragField?.GetValue(__instance) != null) return false;
            Player player = Player.m_localPlayer;
            string error;
            int armorSlot = ArmorSlot(item);
            if (armorSlot >= 0) RecoverArmor(player, inv, item, armorSlot, out error);
            else if (CanRecoverFrom(__instance, inv, item)) Recover(player, inv, item, MarkedSlot(item), out error);
            else return false;
            if (player != null && !string.IsNullOrEmpty(error))
                player.Message(MessageHud.MessageType.Center, error);
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class RegisterGrave
    {
        /// <summary>
        /// ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
        /// first.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            Inventory inv = __instance.GetInventory();
            if (inv == null || __instance.GetComponent<TombStone>() == null) return;
            Graves.Remove(inv);
            Graves.Add(inv, __instance);
        }
    }

    /// <summary>
    /// Snapshot of one staged item: its original grid position and whether it already had a marker,
    /// with that marker's value.
    /// </summary>
    private sealed class Entry
    {
        internal ItemDrop.ItemData Item = null!;
        internal Vector2i Pos;
        internal bool HadMarker;
        internal string? PreviousMarker;
    }

    /// <summary>
    /// State passed from the death prefix to its finalizer: the original inventory height, the
    /// previous serialized-inventory key, and the staged cosmetics and armour.
    /// </summary>
    private sealed class Stage
    {
        internal Player Player = null!;
        internal Inventory Main = null!;
        internal Inventory Cosmetics = null!;
        internal int Height;
        internal bool HadKey;
        internal string? PreviousKey;
        internal readonly List<Entry> Items = new();
        internal readonly List<Entry> Armor = new();
    }

    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    private static class DeathPatch
    {
        /// <summary>
        /// __state stays null unless staging fully succeeds, so the finalizer only reverts
        /// completed work.
        /// </summary>
        private static void Prefix(Player __instance, out Stage? __state)
        {
            __state = null;
            if (__instance != Player.m_localPlayer || !ReferenceEquals(__instance, Plugin.StateOwner)
                || ZoneSystem.instance == null
                || ZoneSystem.instance.GetGlobalKey((GlobalKeys)23)) return;
            CosmeticInventory cos = Plugin.Cosmetics.Inventory;
            // Re-entry guard: while one staging is active, no second one starts.
            if (_stagingMain != null) return;
            Inventory main = __instance.GetInventory();
            if (main == null || main.GetWidth() < 1) return;
            // A backup failure is logged but does not stop the death flow.
            try { DataProtection.BackupRaw(__instance); DataProtection.BackupInventory(__instance, main, "before-death"); }
            catch (Exception ex) { Plugin.Error("PROTECTION", "Backup antes da morte falhou; preservando fluxo nativo.", ex); }
            Stage state = new()
            {
                Player = __instance, Main = main, Cosmetics = cos.Storage, Height = main.GetHeight()
            };
            state.HadKey = __instance.m_customData.TryGetValue(InventoryKey, out state.PreviousKey);
            int row = state.Height;
            foreach (ItemDrop.ItemData old in main.GetAllItems())
                row = Math.Max(row, old.m_gridPos.y + 1);
            List<ItemDrop.ItemData> cosItems = cos.Ready ? cos.Storage.GetAllItems() : new List<ItemDrop.ItemData>();
            // Any invalid cosmetic aborts the whole transfer before anything is changed. This
            // covers a row outside 0 to 3, an item already in the main inventory, or missing
            // custom data.
            foreach (ItemDrop.ItemData item in cosItems)
            {
                int slot = item.m_gridPos.y;
                if (slot < 0 || slot >= CosmeticInventory.SlotCount || !CosmeticInventory.ValidItem(item, slot)
                    || main.ContainsItem(item) || item.m_customData == null)
                {
                    Plugin.Report("Death transfer blocked: invalid cosmetic item");
                    return;
                }
                state.Items.Add(new Entry { Item = item, Pos = item.m_gridPos });
                state.Items[^1].HadMarker = item.m_customData.TryGetValue(Marker, out state.Items[^1].PreviousMarker);
            }
            foreach (ItemDrop.ItemData item in main.GetAllItems())
            {
                // Armour qualifies if it maps to an armour slot and is either equipped or at a
                // reserved position; items without custom data are skipped.
                if (ArmorInventory.SlotFor(item) < 0 || !__instance.IsItemEquiped(item) && !ArmorInventory.IsReservedPosition(item))
                    continue;
                if (item.m_customData == null) continue;
                state.Armor.Add(new Entry { Item = item, Pos = item.m_gridPos });
                state.Armor[^1].HadMarker = item.m_customData.TryGetValue(Marker, out state.Armor[^1].PreviousMarker);
            }
            if (state.Items.Count == 0 && state.Armor.Count == 0) return;
            // Set before any mutation so CleanMarker leaves the new markers alone during staging.
            _stagingMain = main;
            try
            {
                foreach (Entry e in state.Armor) e.Item.m_customData[Marker] = "armor:" + ArmorInventory.SlotFor(e.Item);
                foreach (Entry e in state.Items)
                {
                    int orig = e.Pos.y;
                    if (!cos.Storage.GetAllItems().Remove(e.Item)) throw new InvalidOperationException("Missing cosmetic");
                    // Places each cosmetic below all existing rows. With width 8 and row 4, slot 3
                    // goes to (3,4). With width 1, it goes to (0,7).
                    e.Item.m_gridPos = new Vector2i(orig % main.GetWidth(), row + orig / main.GetWidth());
                    e.Item.m_customData[Marker] = orig.ToString();
                    main.GetAllItems().Add(e.Item);
                }
                // Adds ceil(4 / width) rows when cosmetics were staged: one row for width 8, four
                // rows for width 1.
                main.SetHeight(row + (state.Items.Count > 0 ? (CosmeticInventory.SlotCount + main.GetWidth() - 1) / main.GetWidth() : 0));
                // Saves the cosmetic inventory's serialized state on the player so it can be
                // restored from the player's data.
                if (state.Items.Count > 0) __instance.m_customData[InventoryKey] = cos.Serialize();
                Plugin.Cosmetics.SyncHashes();
                __state = state;
            }
            catch (Exception ex)
            {
                // Rollback reverses each step: it removes the staged items from main, restores
                // their positions and markers, and returns them to cosmetic storage.
                foreach (Entry e in state.Items)
                {
                    main.GetAllItems().Remove(e.Item);
                    e.Item.m_gridPos = e.Pos;
                    RestoreTag(e);
                    if (!cos.Storage.ContainsItem(e.Item)) cos.Storage.GetAllItems().Add(e.Item);
                }
                foreach (Entry e in state.Armor) RestoreTag(e);
                main.SetHeight(state.Height);
                if (state.Items.Count > 0)
                {
                    if (state.HadKey) __instance.m_customData[InventoryKey] = state.PreviousKey;
                    else __instance.m_customData.Remove(InventoryKey);
                }
                _stagingMain = null;
                Plugin.Cosmetics.SyncHashes();
                Plugin.Report("Death staging rolled back: " + ex);
            }
        }

        /// <summary>
        /// Runs after the native grave creation, even if it threw. Cosmetics still in the main
        /// inventory were not taken into the grave, so they go back to cosmetic storage.
        /// </summary>
        private static Exception? Finalizer(Exception? __exception, Stage? __state)
        {
            if (__state == null) return __exception;
            try
            {
                foreach (Entry e in __state.Items)
                    if (__state.Main.GetAllItems().Remove(e.Item))
                    {
                        e.Item.m_gridPos = e.Pos;
                        RestoreTag(e);
                        if (!__state.Cosmetics.ContainsItem(e.Item)) __state.Cosmetics.GetAllItems().Add(e.Item);
                    }
                // Armour the native code left in the main inventory gets its original marker back.
                foreach (Entry e in __state.Armor)
                    if (__state.Main.ContainsItem(e.Item)) RestoreTag(e);
                // Re-serializes the cosmetic inventory as it stands after the native grave
                // creation.
                if (__state.Items.Count > 0)
                    __state.Player.m_customData[InventoryKey] = Plugin.Cosmetics.Inventory.Serialize();
            }
            catch (Exception ex) { Plugin.Report("Death finalization failed: " + ex); }
            finally
            {
                // Always restores the height and clears staging, even if the restore steps above
                // threw. The original exception is returned unchanged.
                __state.Main.SetHeight(__state.Height);
                _stagingMain = null;
                CosmeticInventory.Notify(__state.Main); CosmeticInventory.Notify(__state.Cosmetics);
                Plugin.Cosmetics.SyncHashes(); Plugin.RequestRefresh();
            }
            if (__exception != null) Plugin.Report("Native grave creation failed; inspect world and backup before retrying: " + __exception);
            return __exception;
        }
    }

    [HarmonyPatch(typeof(TombStone), "EasyFitInInventory")]
    private static class OpenGrave
    {
        /// <summary>
        /// Returns false for graves holding marked items, so the grave is never treated as fitting
        /// into the inventory.
        /// </summary>
        private static bool Prefix(TombStone __instance, ref bool __result)
        {
            Container c = __instance.GetComponent<Container>();
            if (c == null || !HasMarked(c.GetInventory())) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll), new[] { typeof(Inventory) })]
    private static class LootAll
    {
        // Before the native move-all, marked cosmetics whose slot is free and marked armour are
        // recovered into place. A copy of the list is walked because recovery removes items from
        // it.
        private static void Prefix(Inventory __instance, Inventory? __0)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ReferenceEquals(__instance, player.GetInventory())
                || !IsOwnedGrave(__0) || !HasMarked(__0)) return;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(__0!.GetAllItems()))
            {
                int slot = MarkedSlot(item);
                if (slot >= 0 && Plugin.Cosmetics.GetItem(slot) == null)
                    Recover(player, __0, item, slot, out _);
                else if (ArmorSlot(item) >= 0)
                    RecoverArmor(player, __0, item, ArmorSlot(item), out _);
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed), new[] { typeof(bool), typeof(bool) })]
    private static class CleanMarker
    {
        // Any change to the local player's inventory strips markers from all its items, except
        // during death staging.
        private static void Prefix(Inventory __instance)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !ReferenceEquals(__instance, player.GetInventory()) || ReferenceEquals(__instance, _stagingMain)) return;
            foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                item.m_customData?.Remove(Marker);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    private static class GuardGraveSlot
    {
        /// <summary>
        /// Blocks selecting a marked item in an owned grave while a drag is in progress; all other
        /// cases run natively.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData? item)
        {
            return !IsDedicated(item) || grid == null || !IsOwnedGrave(grid.GetInventory()) || DragField?.GetValue(__instance) == null;
        }
    }
}
