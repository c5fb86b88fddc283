/*
 * Holds the player's cosmetic state: a CosmeticInventory whose storage holds up to four look-only
 * items in slots 0 to 3 (helmet, chest, legs, cape), plus a cached VisualItem for each slot.
 * SyncHashes reads the storage into that cache. Revision goes up on each cache change, hidden-slot
 * toggle or Clear, and VisualRefresh compares it to skip repeated setup. Hidden slots are a 4-bit
 * mask kept as text in the state owner's m_customData.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace VikingCosmeticMod
{
    internal sealed class CosmeticState
    {
        internal readonly CosmeticInventory Inventory = new CosmeticInventory();
        /// <summary>
        /// Indexed by slot and filled by SyncHashes; a default entry with hash 0 means no cosmetic.
        /// </summary>
        private readonly VisualItem[] _visuals = new VisualItem[CosmeticInventory.SlotCount];
        internal int Revision { get; private set; }
        private const string VisibilityKey = "VCM_Visibility_v1";
        /// <summary>
        /// True only when the stored text parses to a value from 0 to 15 with this slot's bit set;
        /// missing, malformed or out-of-range values count as all visible. Example: "5" sets bits 0
        /// and 2, hiding the helmet and the legs.
        /// </summary>
        internal bool IsHidden(int slot)
        {
            Player player = Plugin.StateOwner;
            string raw; int mask;
            return slot >= 0 && slot < CosmeticInventory.SlotCount && player != null && player.m_customData != null &&
                player.m_customData.TryGetValue(VisibilityKey, out raw) && int.TryParse(raw, out mask) && mask >= 0 && mask <= 15 && (mask & (1 << slot)) != 0;
        }
        internal void ToggleHidden(int slot)
        {
            Player player = Player.m_localPlayer;
            if (!Plugin.CosmeticsReady || player == null || player != Plugin.StateOwner || player.m_customData == null || slot < 0 || slot >= CosmeticInventory.SlotCount || player.IsDead()) return;
            int mask = 0;
            // Rebuilt through IsHidden, so a malformed stored value starts over from 0 instead of
            // being flipped as is.
            for (int current = 0; current < CosmeticInventory.SlotCount; current++) if (IsHidden(current)) mask |= 1 << current;
            mask ^= 1 << slot;
            player.m_customData[VisibilityKey] = mask.ToString(CultureInfo.InvariantCulture);
            // Raising Revision stops VisualRefresh's same-frame check from skipping the new setup.
            Revision++;
            Plugin.RequestRefresh();
            // The toggle is already stored, so a failing immediate refresh is only reported.
            try { VisualRefresh.Refresh(); }
            catch (Exception ex) { Plugin.Report("Visibility refresh: " + ex); }
        }
        public int HelmetHash { get { return GetHash(0); } }
        public int ChestHash { get { return GetHash(1); } }
        public int LegsHash { get { return GetHash(2); } }
        public int CapeHash { get { return GetHash(3); } }

        /// <summary>
        /// A cosmetic hash of 0 means none, so the real item's look is kept.
        /// </summary>
        public static int ResolveVisual(int originalHash, int cosmeticHash)
        {
            return cosmeticHash == 0 ? originalHash : cosmeticHash;
        }

        internal ItemDrop.ItemData GetItem(int slot)
        {
            // The cosmetic for a slot sits at grid position (0, slot) of the storage.
            return Inventory.Ready && slot >= 0 && slot < CosmeticInventory.SlotCount ? Inventory.Storage.GetItemAt(0, slot) : null;
        }

        internal bool IsReserved(ItemDrop.ItemData item)
        {
            return item != null && Inventory.Ready && Inventory.Storage.ContainsItem(item);
        }

        /// <summary>
        /// An item counts as really worn when it is flagged equipped, equipped on the player, or
        /// waiting on a queued equip action.
        /// </summary>
        internal static bool IsFunctional(Player player, ItemDrop.ItemData item)
        {
            return player != null && item != null &&
                    (item.m_equipped || player.IsItemEquiped(item) || player.IsEquipActionQueued(item));
        }

        internal VisualItem GetVisual(int slot)
        {
            return Inventory.Ready && slot >= 0 && slot < _visuals.Length ? _visuals[slot] : default(VisualItem);
        }

        internal int GetHash(int slot)
        {
            return GetVisual(slot).Hash;
        }

        internal struct VisualItem
        {
            internal int Hash, Variant, Quality;
            internal bool Same(VisualItem other) { return Hash == other.Hash && Variant == other.Variant && Quality == other.Quality; }
        }

        /// <summary>
        /// Yields an empty entry unless the item belongs to this slot per SlotFor, has a drop
        /// prefab, and its name's stable hash leads ObjectDB back to a prefab with the same name
        /// and an ItemDrop. This way the hash handed to VisEquipment names that same prefab, and
        /// hash 0 stays reserved for "none".
        /// </summary>
        private VisualItem ReadVisual(int slot)
        {
            ItemDrop.ItemData item = GetItem(slot);
            if (item == null || CosmeticInventory.SlotFor(item) != slot || item.m_dropPrefab == null || ObjectDB.instance == null)
                return default(VisualItem);
            string prefabId = item.m_dropPrefab.name;
            int hash = prefabId.GetStableHashCode();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            if (hash == 0 || prefab == null || !string.Equals(prefab.name, prefabId, StringComparison.Ordinal) || prefab.GetComponent<ItemDrop>() == null)
                return default(VisualItem);
            return new VisualItem { Hash = hash, Variant = item.m_variant, Quality = item.m_quality };
        }

        internal void SyncHashes()
        {
            bool changed = false;
            for (int current = 0; current < _visuals.Length; current++)
            {
                VisualItem next = ReadVisual(current);
                // Replaced only on an actual difference, so Revision rises only for real changes.
                if (!_visuals[current].Same(next)) { _visuals[current] = next; changed = true; }
            }
            if (changed) Revision++;
        }

        /// <summary>
        /// Empties the storage and cache, then makes VisualRefresh forget its last call so the next
        /// Refresh runs setup again.
        /// </summary>
        public void Clear()
        {
            Inventory.Reset();
            Array.Clear(_visuals, 0, _visuals.Length);
            Revision++;
            VisualRefresh.Reset();
        }
    }
}
