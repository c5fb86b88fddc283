/*
 * Stand-in for the game's characters (not the real game): a humanoid with an inventory and
 * equipment slots, the player with its custom data, timed equip action queue, save/load and
 * tombstone on death, the visual equipment that shows what is worn, and the networked object
 * (ZNetView/ZDO) that holds shared values. Methods the plug-in patches are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Keeps a character's worn items as slot references to items in its own inventory and passes them
/// to the visual equipment, which writes prefab-name hashes into the networked object's values when
/// this client owns it. EquipItem and UnequipItem set or clear the slot and the item's m_equipped
/// flag, then call SetupEquipment, so slots, flags and visuals change together. The player sends
/// toggles of items with an equip duration through a queue, which Update advances one action at a
/// time for the local, living player only. Save writes version, ID, name, custom data and
/// inventory, and Load reads them in that order, re-equips flagged items and then drops items
/// outside the grid.
/// </summary>
public class Humanoid : MonoBehaviour
{
    public VisEquipment m_visEquipment;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public GameObject[] m_defaultItems = new GameObject[0];
    public float m_health = 100f;
    public bool m_inAttack;

    protected virtual void Awake() { m_visEquipment = GetComponent<VisEquipment>(); }

    public Inventory GetInventory() => m_inventory;
    public bool IsDead() => m_health <= 0f;
    public bool InAttack() => m_inAttack;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null &&
        (item == m_rightItem || item == m_helmetItem || item == m_chestItem || item == m_legItem ||
         item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            case ItemDrop.ItemData.ItemType.Trinket: UnequipItem(m_trinketItem, false); m_trinketItem = item; break;
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            UnequipItem(item, false);
    }

    /// <summary>
    /// Using an equipable item from the inventory toggles whether it is worn.
    /// </summary>
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null || inventory == null || !inventory.ContainsItem(item)) return false;
        if (item.IsEquipable()) return ToggleEquipped(item);
        Message(MessageHud.MessageType.Center, "Não é possível usar " + item.m_shared.m_name);
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
        return true;
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    private static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    /// <summary>
    /// Hands what is worn to the visual equipment.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem?.m_variant ?? 0, m_shoulderItem?.m_quality ?? 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems) GiveDefaultItem(prefab);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) return;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (m_inventory.AddItem(item) && item.IsEquipable()) EquipItem(item, false);
    }

    /// <summary>
    /// Drops every item that lies outside the inventory grid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        List<ItemDrop.ItemData> invalid = new List<ItemDrop.ItemData>();
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            Vector2i pos = items[i].m_gridPos;
            if (pos.x < 0 || pos.y < 0 || pos.x >= m_inventory.GetWidth() || pos.y >= m_inventory.GetHeight()) invalid.Add(items[i]);
        }
        for (int i = 0; i < invalid.Count; i++)
        {
            UnequipItem(invalid[i], false);
            m_inventory.RemoveItem(invalid[i]);
            ItemDrop.DropItem(invalid[i], invalid[i].m_stack, transform.position, Quaternion.identity);
        }
    }

    public virtual void Message(MessageHud.MessageType type, string msg) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public string m_playerName = "";
    public bool m_teleporting, m_inCutscene, m_intro;

    public class MinorActionData
    {
        public enum ActionType { Equip, Unequip }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public float m_duration;
        public float m_time;
    }

    private readonly List<MinorActionData> m_actionQueue = new List<MinorActionData>();

    public void SetLocalPlayer() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public long GetPlayerID() => m_playerID;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_intro;

    private void Update()
    {
        if (this == m_localPlayer && !IsDead()) UpdateActionQueue(Time.deltaTime);
    }

    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        foreach (MinorActionData action in m_actionQueue) if (action.m_item == item) return true;
        return false;
    }

    /// <summary>
    /// Equipables with an equip time are worn or taken off through the timed queue; the others at
    /// once.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (InAttack()) return true;
        if (item.m_shared.m_equipDuration <= 0f) return base.ToggleEquipped(item);
        if (IsItemEquiped(item)) QueueUnequipAction(item); else QueueEquipAction(item);
        return true;
    }

    /// <summary>
    /// Queueing an item that is already waiting takes it back out of the queue.
    /// </summary>
    private void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { m_actionQueue.RemoveAll(a => a.m_item == item); return; }
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Equip, m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    private void QueueUnequipAction(ItemDrop.ItemData item)
    {
        if (item == null || IsEquipActionQueued(item)) return;
        m_actionQueue.Add(new MinorActionData { m_type = MinorActionData.ActionType.Unequip, m_item = item, m_duration = item.m_shared.m_equipDuration });
    }

    /// <summary>
    /// Runs the first queued action; once its time is up it leaves the queue and is carried out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateActionQueue(float dt)
    {
        if (m_actionQueue.Count == 0) return;
        MinorActionData action = m_actionQueue[0];
        action.m_time += dt;
        if (action.m_time < action.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (action.m_type == MinorActionData.ActionType.Equip) EquipItem(action.m_item);
        else UnequipItem(action.m_item);
    }

    private const int Version = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(Version);
        pkg.Write(m_playerID);
        pkg.Write(m_playerName);
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }

    /// <summary>
    /// Reads the custom data and inventory, wears the items saved as worn, then drops items lying
    /// outside the grid.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        if (pkg.ReadInt() != Version) throw new System.IO.InvalidDataException("Unknown player version");
        m_playerID = pkg.ReadLong();
        m_playerName = pkg.ReadString();
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
        DropInvalidItems();
    }

    /// <summary>
    /// On death the whole inventory goes into a new tombstone container owned by this player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject grave = new GameObject("Player_tombstone");
        grave.SetActive(false);
        grave.AddComponent<ZNetView>();
        TombStone tombStone = grave.AddComponent<TombStone>();
        Container container = grave.AddComponent<Container>();
        container.m_name = "Lápide de " + m_playerName;
        grave.transform.position = transform.position;
        grave.SetActive(true);
        container.GetInventory().MoveInventoryToGrave(m_inventory);
        tombStone.Setup(m_playerID);
    }
}

public class VisEquipment : MonoBehaviour
{
    public int m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_shoulderItemVariant, m_shoulderItemQuality;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void Store(int key, int value)
    {
        if (m_nview != null && m_nview.GetZDO() != null && m_nview.IsOwner()) m_nview.GetZDO().Set(key, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHelmetItem(int hash) { m_helmetItem = hash; Store(ZDOVars.s_helmetItem, hash); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChestItem(int hash) { m_chestItem = hash; Store(ZDOVars.s_chestItem, hash); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLegItem(int hash) { m_legItem = hash; Store(ZDOVars.s_legItem, hash); }

    /// <summary>
    /// Stores the cape and its variant; the quality is taken but, as in the game this stands in
    /// for, not stored here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetShoulderItem(int hash, int variant, int quality)
    {
        m_shoulderItem = hash; m_shoulderItemVariant = variant;
        Store(ZDOVars.s_shoulderItem, hash); Store(ZDOVars.s_shoulderItemVariant, variant);
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

/// <summary>
/// A networked object's values, keyed by hashed names; this client owns it unless told otherwise.
/// </summary>
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    public bool m_owned = true;
    public bool IsOwner() => m_owned;
    public void Set(int key, int value) { m_values[key] = value; }
    public void Set(int key, long value) { m_values[key] = value; }
    public void Set(int key, string value) { m_values[key] = value; }
    public int GetInt(int key, int defaultValue = 0) => m_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    public long GetLong(int key, long defaultValue = 0) => m_values.TryGetValue(key, out object v) && v is long l ? l : defaultValue;
    public string GetString(int key, string defaultValue = "") => m_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_shoulderItemVariant = "ShoulderItemVariant".GetStableHashCode();
    public static readonly int s_shoulderItemQuality = "ShoulderItemQuality".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}
