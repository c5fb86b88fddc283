/*
 * Stand-in for the game's world (not the real game): containers that keep their inventory in the
 * networked object, the tombstone a dead player leaves, world global keys, the game and start-menu
 * singletons, menu and console visibility, input state and the language table. Methods the
 * plug-in patches or calls by reflection are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Baú";
    public int m_width = 8, m_height = 4;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private bool m_inUse;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview == null || m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) { m_inUse = inUse; }

    public bool Interact(Humanoid character)
    {
        if (m_inUse || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    /// <summary>
    /// Moves everything that fits into the character's inventory; true when the container is left
    /// empty.
    /// </summary>
    public bool TakeAll(Humanoid character)
    {
        character.GetInventory().MoveAll(m_inventory);
        return m_inventory.NrOfItems() == 0;
    }

    private void OnContainerChanged()
    {
        if (!m_loading) Save();
    }

    /// <summary>
    /// Writes the inventory into the networked object; grid size included, since a grave takes
    /// the size of the dead player's inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_inventory.GetWidth());
        pkg.Write(m_inventory.GetHeight());
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, Convert.ToBase64String(pkg.GetArray()));
    }

    private void Load()
    {
        string data = m_nview != null ? m_nview.GetZDO().GetString(ZDOVars.s_items) : "";
        if (data.Length == 0) return;
        ZPackage pkg = new ZPackage(Convert.FromBase64String(data));
        int width = pkg.ReadInt(), height = pkg.ReadInt();
        m_inventory = new Inventory(m_name, null, width, height);
        m_inventory.m_onChanged = OnContainerChanged;
        m_loading = true;
        try { m_inventory.Load(pkg); }
        finally { m_loading = false; }
    }
}

/// <summary>
/// The grave: it knows its owner, lets the owner take everything at once when it all fits, and
/// vanishes once emptied and closed.
/// </summary>
public class TombStone : MonoBehaviour
{
    private ZNetView m_nview;
    private Container m_container;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    public void Setup(long ownerUID) => m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);

    public long GetOwner() => m_nview.GetZDO().GetLong(ZDOVars.s_owner);

    public bool Interact(Humanoid character)
    {
        Player player = character as Player;
        if (player != null && player.GetPlayerID() == GetOwner() && EasyFitInInventory(player))
        {
            m_container.TakeAll(player);
            return true;
        }
        return m_container.Interact(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool EasyFitInInventory(Player player)
    {
        Inventory own = player.GetInventory();
        return m_container.GetInventory().NrOfItems() <= own.GetEmptySlots();
    }

    private void Update()
    {
        if (m_container != null && !m_container.IsInUse() && m_container.GetInventory().NrOfItems() == 0)
            Destroy(gameObject);
    }
}

/// <summary>
/// World-wide flags; the numbers are the game's own, none of them named here.
/// </summary>
public enum GlobalKeys { }

public class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

/// <summary>
/// Present while a world is running.
/// </summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>
/// Present while the start menu is shown.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    private static FejdStartup instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>
/// Input state as the host sets it: held keys, pointer position and the active input mode.
/// </summary>
public static class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
    public static Vector3 pointerPosition { get; set; }
    public static bool m_touchActive, m_exclusiveGamepad;
    public static bool IsTouchActive() => m_touchActive;
    public static bool IsExclusiveGamepadActive() => m_exclusiveGamepad;
    public static bool GetKey(KeyCode key, bool logWarning = true) => s_held.Contains(key);
    public static void SetKey(KeyCode key, bool held) { if (held) s_held.Add(key); else s_held.Remove(key); }
}

/// <summary>
/// The language table. The stand-in holds no words, so every text comes back as it is.
/// </summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) { m_language = language; }
    public string Localize(string text) => text;
}
