/*
 * Stand-in for the game's item types (not the real game): items and their shared data, the
 * item prefab database, the grid inventory with free-slot search, stacking, saving and grave moves,
 * and the binary package that saves are written to. Written from what the plug-in calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i other && this == other;
    public override int GetHashCode() => x * 31 + y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    /// <summary>
    /// A hash that does not change between runs (FNV-1a over the UTF-16 code units).
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own stable hash is not this FNV-1a hash, so a prefab hash made here
            // matches only other hashes made by this stub, never one the game computes or stores.
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Helmet, Chest, Legs, Shoulder, Utility, Trinket }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 4;
            public bool m_questItem;
            public float m_equipDuration;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable() => m_shared.m_itemType >= ItemType.OneHandedWeapon;
        public Sprite GetIcon() => m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Math.Max(0, Math.Min(m_variant, m_shared.m_icons.Length - 1))];
        public float GetMaxDurability() => m_shared.m_maxDurability + Math.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetDurabilityPercentage() => m_durability / GetMaxDurability();
        public float GetWeight() => m_shared.m_weight * m_stack;
        public string GetTooltip() => m_shared.m_name + "\nQualidade: " + m_quality + "\nPeso: " + GetWeight() +
            (m_shared.m_useDurability ? "\nDurabilidade: " + Math.Round(GetDurabilityPercentage() * 100f) + "%" : "");
        public override string ToString() => m_shared.m_name;
    }

    /// <summary>
    /// Puts an item into the world as a new dropped object.
    /// </summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Here amount and rotation are ignored and the item itself, with its whole stack, goes
        // onto a new empty object; the game instead instantiates the drop prefab, gives it a clone
        // of the item and sets that clone's stack to amount.
        GameObject go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item;
        item.m_equipped = false;
        go.transform.position = position;
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject prefab in m_items) if (prefab != null && prefab.name.GetStableHashCode() == hash) return prefab;
        return null;
    }
    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width, m_height;
    public Action m_onChanged;

    /// <summary>
    /// name and bkg are dropped in this stub; the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public void SetHeight(int height) { m_height = height; }
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory) if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float SlotsUsedPercentage() => (float)m_inventory.Count / (m_width * m_height) * 100f;

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == worldLevel) free += item.m_shared.m_maxStackSize - item.m_stack;
        return free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>
    /// Scans rows from the top, left to right; (-1,-1) when the grid is full.
    /// </summary>
    public Vector2i FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// <summary>
    /// Fills existing stacks of the same item first, then the first empty cell.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData stack in m_inventory)
        {
            if (item.m_stack == 0) break;
            if (stack == item || stack.m_shared.m_name != item.m_shared.m_name || stack.m_worldLevel != item.m_worldLevel) continue;
            int moved = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, item.m_stack);
            stack.m_stack += moved; item.m_stack -= moved;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot();
            m_inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// Places the item at a cell inside the grid; refuses a cell outside it or already taken.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    /// <summary>
    /// Takes every item of the other inventory that fits into this one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(fromInventory.m_inventory))
        {
            if (!CanAddItem(item)) continue;
            fromInventory.m_inventory.Remove(item);
            AddItem(item);
        }
        fromInventory.Changed();
        Changed();
    }

    /// <summary>
    /// Takes the grid size of the dead player's inventory and every item lying inside that grid,
    /// each in its own cell; items outside the grid stay behind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(original.m_inventory))
        {
            if (item.m_gridPos.x < 0 || item.m_gridPos.y < 0 || item.m_gridPos.x >= m_width || item.m_gridPos.y >= m_height) continue;
            original.m_inventory.Remove(item);
            item.m_equipped = false;
            m_inventory.Add(item);
        }
        original.Changed();
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool fromLoad = false, bool silent = false)
    {
        if (!silent) m_onChanged?.Invoke();
    }

    private const int Version = 1;

    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    /// <summary>
    /// Rebuilds the items from their prefabs in ObjectDB; an item whose prefab is unknown is
    /// skipped.
    /// </summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        // Only this stub's own layout, version 1, is read; inventory data saved by the game has a
        // different version and field layout and throws here, while the game's loader accepts its
        // older versions.
        if (version != Version) throw new InvalidDataException("Unknown inventory version " + version);
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = pkg.ReadSingle();
            Vector2i pos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(), variant = pkg.ReadInt(), worldLevel = pkg.ReadInt();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--) customData[pkg.ReadString()] = pkg.ReadString();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_worldLevel = worldLevel; item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed(true);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
}
