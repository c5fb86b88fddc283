/*
 * Keeps a one-column, four-row game Inventory as a cosmetic store, saved in the player's custom
 * data as a count-prefixed Base64 string. Load rebuilds and checks that store before setting
 * Ready, and Transfer and Recover both return false until Ready is set. Transfer swaps one armour
 * piece between the backpack and its store row. Recover moves a marked piece from an owned grave
 * into an empty row. Both snapshot item lists, positions and saved data, edit the lists directly,
 * write Serialize output, restore the snapshots on any exception, and send change notifications
 * only after committing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace VikingCosmeticMod
{
    internal sealed class CosmeticInventory
    {
        internal const int SlotCount = 4;
        internal const string Key = "com.obvatec.vikingcosmeticmod.inventory.v1";
        /// <summary>
        /// Load fails when this cannot be resolved, so Ready is never set while it is null.
        /// </summary>
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        /// <summary>
        /// Reset and a successful Load replace this object as a whole; Transfer and Recover edit
        /// its item list in place.
        /// </summary>
        private Inventory _storage = NewInventory();
        internal bool Ready { get; private set; }
        internal Inventory Storage => _storage;

        private static Inventory NewInventory()
        {
            // One column by SlotCount rows, so every stored item sits at x 0 and its row is the
            // slot index from SlotFor.
            return new Inventory("VCM_Cosmetics", null, 1, SlotCount);
        }

        internal void Reset()
        {
            // Ready is cleared first, so a Load that then fails leaves transfers blocked over an
            // empty store.
            Ready = false;
            _storage = NewInventory();
        }

        internal static int SlotFor(ItemDrop.ItemData item)
        {
            // Returns -1 for anything but the four armour types, and ValidItem rejects -1 because
            // a valid slot is never negative.
            if (item == null || item.m_shared == null) return -1;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return 3;
                default: return -1;
            }
        }

        internal static bool ValidItem(ItemDrop.ItemData item, int slot)
        {
            // SlotFor is tested before m_shared is read, so an item with no shared data stops at
            // that test. The prefab lookup hashes the drop prefab's name and requires ObjectDB to
            // return a prefab.
            return slot >= 0 && slot < SlotCount && item != null && SlotFor(item) == slot &&
                item.m_stack == 1 && item.m_shared.m_maxStackSize == 1 && !item.m_shared.m_questItem && !item.m_equipped &&
                item.m_dropPrefab != null && ObjectDB.instance != null &&
                ObjectDB.instance.GetItemPrefab(item.m_dropPrefab.name.GetStableHashCode()) != null;
        }

        internal bool Load(Player player)
        {
            // When the key is missing, the store stays empty and Load still succeeds. On failure,
            // the catch reports the error and leaves the player's saved string untouched.
            Reset();
            try
            {
                if (ChangedMethod == null) throw new InvalidOperationException("Inventory.Changed not found");
                if (player.m_customData.TryGetValue(Key, out string data))
                {
                    int separator = data.IndexOf(':');
                    // For "2:…" the count is 2. A separator index below 1 rejects both a missing
                    // colon (-1) and an empty count (0), and counts must lie between 0 and
                    // SlotCount.
                    if (separator < 1 || !int.TryParse(data.Substring(0, separator), out int expected) || expected < 0 || expected > SlotCount)
                        throw new FormatException("Invalid cosmetic inventory header");
                    var inventory = NewInventory();
                    inventory.Load(new ZPackage(Convert.FromBase64String(data.Substring(separator + 1))));
                    // Catches any difference between the count Serialize wrote and the items
                    // actually rebuilt, for example header 2 but only one item loaded.
                    if (inventory.NrOfItems() != expected)
                        throw new InvalidOperationException("Cosmetic inventory count mismatch (missing prefab?)");
                    var unique = new HashSet<int>();
                    foreach (var item in inventory.GetAllItems())
                    {
                        int slot = item.m_gridPos.y;
                        // Each item must sit in column 0 and in its own row, and must pass
                        // ValidItem for that row. Two items in row 1 fail at unique.Add.
                        if (item.m_gridPos.x != 0 || slot < 0 || slot >= SlotCount || !unique.Add(slot) || !ValidItem(item, slot))
                            throw new InvalidOperationException("Invalid stored cosmetic slot");
                    }
                    // The store is swapped only after every check passes, so a partly valid load
                    // never replaces the empty store.
                    _storage = inventory;
                }
                Ready = true;
                return true;
            }
            catch (Exception e) { Plugin.Report("Cosmetic load blocked. Original saved data retained: " + e); return false; }
        }

        internal string Serialize()
        {
            var package = new ZPackage();
            _storage.Save(package);
            // Two stored items give "2:" followed by the Base64 package, which is the format Load
            // parses.
            return _storage.NrOfItems() + ":" + Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Incoming null withdraws the stored piece, an empty row deposits incoming, and both
        /// present swaps them. If both are null, the method succeeds without changing anything.
        /// </summary>
        internal bool Transfer(Player player, int slot, ItemDrop.ItemData incoming, out string error)
        {
            error = "";
            if (!Plugin.IsOperational || !Ready || player == null || player != Plugin.StateOwner || player != Player.m_localPlayer || slot < 0 || slot >= SlotCount)
            {
                error = "Armazenamento indisponível.";
                return false;
            }
            var source = player.GetInventory();
            if (source == null) return false;
            ItemDrop.ItemData cosmetic = _storage.GetItemAt(0, slot);
            if (incoming == null && cosmetic == null) return true;
            if (incoming != null && (!source.ContainsItem(incoming) || !ValidItem(incoming, slot) || CosmeticState.IsFunctional(player, incoming)))
            {
                error = "Desequipe a peça e use um item do seu inventário."; return false;
            }
            // A stored piece that is also found in the backpack means duplicated state, so the
            // transfer stops.
            if (cosmetic != null && (source.ContainsItem(cosmetic) || !ValidItem(cosmetic, slot)))
            {
                error = "Estado cosmético inválido; transferência bloqueada."; return false;
            }
            Vector2i target = new Vector2i(-1, -1);
            if (incoming != null)
            {
                // On a swap, the stored piece takes the exact cell of incoming, which must really
                // hold incoming.
                target = incoming.m_gridPos;
                if (target.x < 0 || target.y < 0 || target.x >= source.GetWidth() || target.y >= source.GetHeight() || source.GetItemAt(target.x, target.y) != incoming)
                {
                    error = "Posição original inválida."; return false;
                }
            }
            else
            {
                // A withdrawal searches from the bottom row upward and left to right within each
                // row. The outer loop stops once target.x is set; with height 4, row 3 is scanned
                // first.
                for (int y = source.GetHeight() - 1; y >= 0 && target.x < 0; y--)
                    for (int x = 0; x < source.GetWidth(); x++)
                        if (source.GetItemAt(x, y) == null) { target = new Vector2i(x, y); break; }
                if (target.x < 0) { error = "Inventário cheio. O cosmético foi mantido."; return false; }
            }
            // This check must pass before anything changes, and DataProtection.After runs only
            // after a successful commit.
            if (!DataProtection.Before(player, null, "cosmetic transfer", out error)) return false;
            var sourceItems = source.GetAllItems();
            var storageItems = _storage.GetAllItems();
            var oldSource = new List<ItemDrop.ItemData>(sourceItems);
            var oldStorage = new List<ItemDrop.ItemData>(storageItems);
            var oldStoragePosition = cosmetic != null ? cosmetic.m_gridPos : new Vector2i(0, slot);
            bool hadData = player.m_customData.TryGetValue(Key, out string oldData);
            try
            {
                // The lists returned by GetAllItems are edited directly and restored from the
                // copies on failure.
                if (incoming != null && !sourceItems.Remove(incoming)) throw new InvalidOperationException("Source item missing");
                if (cosmetic != null)
                {
                    if (!storageItems.Remove(cosmetic)) throw new InvalidOperationException("Cosmetic item missing");
                    cosmetic.m_gridPos = target;
                    sourceItems.Add(cosmetic);
                }
                if (incoming != null)
                {
                    incoming.m_gridPos = new Vector2i(0, slot);
                    storageItems.Add(incoming);
                }
                // Serialize runs last, so an exception there also undoes the list and position
                // changes above.
                player.m_customData[Key] = Serialize();
            }
            catch (Exception e)
            {
                sourceItems.Clear(); sourceItems.AddRange(oldSource);
                storageItems.Clear(); storageItems.AddRange(oldStorage);
                // Target was taken from the cell of incoming, so this puts incoming back where it
                // was.
                if (incoming != null) incoming.m_gridPos = target;
                if (cosmetic != null) cosmetic.m_gridPos = oldStoragePosition;
                // Restores the earlier string, or removes the key if none existed before.
                if (hadData) player.m_customData[Key] = oldData; else player.m_customData.Remove(Key);
                Plugin.Report("Transfer rolled back: " + e);
                error = "Transferência cancelada; item preservado.";
                return false;
            }
            // Notify reports its own errors without throwing, so a failed notification never
            // undoes the committed transfer.
            Notify(source);
            Notify(_storage);
            DataProtection.After(player, "cosmetic transfer");
            return true;
        }

        internal bool Recover(Player player, Inventory grave, ItemDrop.ItemData item, int slot, out string error)
        {
            error = "";
            if (!Ready || player == null || grave == null || !GraveStorage.IsOwnedGrave(grave) || slot < 0 || slot >= SlotCount || !ValidItem(item, slot) ||
                !GraveStorage.IsMarked(item) || !grave.ContainsItem(item) || player.GetInventory().ContainsItem(item))
                return false;
            // Among the early checks, only the occupied-row case and DataProtection.Before set an
            // error message. The others return false with an empty error.
            if (_storage.GetItemAt(0, slot) != null) { error = "Slot cosmético ocupado."; return false; }
            if (_storage.ContainsItem(item)) return false;
            if (player != Plugin.StateOwner || player != Player.m_localPlayer) return false;
            if (!DataProtection.Before(player, grave, "cosmetic grave recovery", out error)) return false;
            var graveItems = grave.GetAllItems();
            var storageItems = _storage.GetAllItems();
            // The index lets the rollback reinsert the item at the same list position, clamped to
            // the list's current bounds.
            int graveIndex = graveItems.IndexOf(item);
            Vector2i oldPosition = item.m_gridPos;
            string oldMark = item.m_customData[GraveStorage.Marker];
            bool hadData = player.m_customData.TryGetValue(Key, out string oldData);
            try
            {
                if (graveIndex < 0 || !graveItems.Remove(item)) return false;
                item.m_gridPos = new Vector2i(0, slot);
                // Removing the mark stops the stored piece from counting as a grave item; the
                // rollback writes the mark back.
                item.m_customData.Remove(GraveStorage.Marker);
                storageItems.Add(item);
                player.m_customData[Key] = Serialize();
                // The grave is saved after the player data, so a failure in either rolls back
                // both.
                GraveStorage.SaveGrave(grave);
            }
            catch (Exception e)
            {
                storageItems.Remove(item);
                item.m_gridPos = oldPosition;
                item.m_customData[GraveStorage.Marker] = oldMark;
                if (!graveItems.Contains(item)) graveItems.Insert(Math.Min(Math.Max(graveIndex, 0), graveItems.Count), item);
                if (hadData) player.m_customData[Key] = oldData; else player.m_customData.Remove(Key);
                // The rollback save has its own try, so if it fails, that failure is only reported
                // and the method still returns false.
                try { GraveStorage.SaveGrave(grave); }
                catch (Exception saveError) { Plugin.Report("Grave rollback save failed: " + saveError); }
                Plugin.Report("Grave recovery rolled back: " + e);
                error = "Não foi possível recuperar o cosmético.";
                return false;
            }
            Notify(grave);
            Notify(_storage);
            DataProtection.After(player, "cosmetic grave recovery");
            return true;
        }

        internal static void Notify(Inventory inventory)
        {
            // The two false arguments match the two bool parameters resolved in ChangedMethod, and
            // any exception from the call is reported instead of thrown.
            try { ChangedMethod.Invoke(inventory, new object[] { false, false }); }
            catch (Exception e) { Plugin.Report("Inventory notification failed after commit: " + e); }
        }
    }
}
