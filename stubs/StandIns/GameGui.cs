/*
 * Stand-in for the game's inventory screen (not the real game): the inventory GUI with its player
 * and container grids, click-to-pick and click-to-drop dragging, right-click use, take-all and
 * crafting upgrades; grid elements with their input and drag handlers; tooltips, key hints and the
 * centre message. Methods the plug-in patches are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lets the local player move items by clicking. A first click on a filled cell holds that item. A
/// second click on a cell drops it there: inside the same inventory the two items swap places, and
/// into another inventory it moves only to an empty cell. While the inventory is visible, Update
/// redraws the player grid each frame, and the container grid too if a container is open. Rebuild
/// makes one element per cell and wires its left-down, right-down and drag-release callbacks to the
/// handlers that Awake set on both grids. A container stays open until Hide or Show replaces it, or
/// until its in-use flag is cleared, and KeyHints picks its hint group from this same state.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player, m_container;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_containerName, m_armor, m_weight;
    public GameObject m_dragItemPrefab;
    public EffectList m_moveItemEffects = new EffectList();
    public SplitDialog m_splitDialog;
    public RectTransform m_variantDialog, m_skillsDialog, m_textsDialog, m_achievementsPanel;
    public GameObject m_trophiesPanel;
    public ItemDrop.ItemData m_craftUpgradeItem;
    private Animator m_animator;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private GameObject m_dragGo;
    private Container m_currentContainer;

    public InventoryGrid ContainerGrid => m_containerGrid;

    private void Awake()
    {
        instance = this;
        m_animator = GetComponent<Animator>();
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            if (grid == null) continue;
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
        }
        if (m_container != null) m_container.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_animator != null && instance.m_animator.GetBool("visible");
    public bool IsContainerOpen() => m_currentContainer != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        if (m_currentContainer != null && !m_currentContainer.IsInUse()) CloseContainer();
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        float weight = 0f;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems()) weight += item.GetWeight();
        if (m_weight != null) m_weight.text = weight.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public void Show(Container container)
    {
        m_animator.SetBool("visible", true);
        if (container == null) return;
        CloseContainer();
        m_currentContainer = container;
        container.SetInUse(true);
        m_container.gameObject.SetActive(true);
        m_containerName.text = container.m_name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!IsVisible()) return;
        m_animator.SetBool("visible", false);
        SetupDragItem(null, null, 1);
        CloseContainer();
    }

    private void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        if (m_container != null) m_container.gameObject.SetActive(false);
    }

    /// <summary>
    /// With nothing held, a click picks the item up; with an item held, a click drops it on that
    /// cell of this grid, swapping places inside one inventory or moving it between two.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead()) return;
        if (m_dragItem == null)
        {
            if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        Inventory target = grid.GetInventory();
        ItemDrop.ItemData held = m_dragItem;
        Inventory source = m_dragInventory;
        if (item == held) { SetupDragItem(null, null, 1); return; }
        if (!source.ContainsItem(held)) { SetupDragItem(null, null, 1); return; }
        if (target == source)
        {
            Vector2i from = held.m_gridPos;
            if (item != null) item.m_gridPos = from;
            held.m_gridPos = pos;
            target.Changed();
        }
        else
        {
            if (item != null) return;
            if (player.IsItemEquiped(held)) player.UnequipItem(held);
            source.RemoveItem(held);
            if (!target.AddItem(held, pos.x, pos.y)) source.AddItem(held, held.m_gridPos.x, held.m_gridPos.y);
        }
        m_moveItemEffects.Create(transform.position, Quaternion.identity);
        SetupDragItem(null, null, 1);
    }

    /// <summary>
    /// Right-click uses an item of the player grid and takes an item of the container grid into
    /// the player's inventory.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        Player player = Player.m_localPlayer;
        if (item == null || player == null || player.IsDead()) return;
        if (grid == m_playerGrid) { player.UseItem(grid.GetInventory(), item, true); return; }
        Inventory inventory = player.GetInventory();
        if (!inventory.CanAddItem(item)) { player.Message(MessageHud.MessageType.Center, "Inventário cheio"); return; }
        grid.GetInventory().RemoveItem(item);
        inventory.AddItem(item);
    }

    public void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_currentContainer == null) return;
        SetupDragItem(null, null, 1);
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
    }

    public void OnCraftPressed()
    {
        if (Player.m_localPlayer != null) DoCrafting(Player.m_localPlayer);
    }

    /// <summary>
    /// Upgrades m_craftUpgradeItem: the old item is replaced by one of the next quality in the same
    /// cell, which must lie inside the grid, and is worn again if it was worn.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        ItemDrop.ItemData old = m_craftUpgradeItem;
        Inventory inventory = player.GetInventory();
        if (old == null || !inventory.ContainsItem(old)) return;
        if (old.m_quality >= old.m_shared.m_maxQuality) { player.Message(MessageHud.MessageType.Center, "Qualidade máxima"); return; }
        bool worn = player.IsItemEquiped(old);
        ItemDrop.ItemData upgraded = old.Clone();
        upgraded.m_quality = old.m_quality + 1;
        upgraded.m_durability = upgraded.GetMaxDurability();
        upgraded.m_equipped = false;
        player.UnequipItem(old);
        inventory.RemoveItem(old);
        if (!inventory.AddItem(upgraded, old.m_gridPos.x, old.m_gridPos.y))
        {
            inventory.GetAllItems().Add(old);
            if (worn) player.EquipItem(old);
            player.Message(MessageHud.MessageType.Center, "Sem espaço para o item aprimorado");
            return;
        }
        m_craftUpgradeItem = upgraded;
        if (worn) player.EquipItem(upgraded);
        player.Message(MessageHud.MessageType.Center, upgraded.m_shared.m_name + " aprimorado para qualidade " + upgraded.m_quality);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null) { Destroy(m_dragGo); m_dragGo = null; }
        m_dragItem = item;
        m_dragInventory = inventory;
        if (item != null && m_dragItemPrefab != null)
        {
            m_dragGo = Instantiate(m_dragItemPrefab, transform);
            m_dragGo.SetActive(true);
        }
    }
}

public class SplitDialog : MonoBehaviour
{
    public bool IsActive => gameObject.activeInHierarchy;
}

public class EffectList
{
    /// <summary>
    /// In this stub it spawns nothing and returns an empty array, unlike the game's EffectList,
    /// which instantiates its effect prefabs at the given position.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) => new GameObject[0];
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }
    public GameObject m_elementPrefab;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width, m_height;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    public InventoryElement GetElement(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height ? m_elements[y * m_width + x] : null;

    /// <summary>
    /// Lays out one element per cell, row by row, and shows each cell's item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        if (m_width != m_inventory.GetWidth() || m_height != m_inventory.GetHeight() || m_elements.Count != m_width * m_height) Rebuild();
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
            element.m_equiped.enabled = player != null && item != null && player.IsItemEquiped(item);
            if (element.m_queued != null) element.m_queued.enabled = player != null && item != null && player.IsEquipActionQueued(item);
            if (element.m_amount != null) { element.m_amount.enabled = item != null && item.m_shared.m_maxStackSize > 1; element.m_amount.text = item != null ? item.m_stack.ToString() : ""; }
            if (element.m_quality != null) { element.m_quality.enabled = item != null && item.m_shared.m_maxQuality > 1; element.m_quality.text = item != null ? item.m_quality.ToString() : ""; }
            if (item != null) element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(), m_tooltipAnchor, Vector2.zero);
            else { element.m_tooltip.m_topic = ""; element.m_tooltip.m_text = ""; }
        }
    }

    private void Rebuild()
    {
        foreach (InventoryElement old in m_elements) Destroy(old.gameObject);
        m_elements.Clear();
        m_width = m_inventory.GetWidth();
        m_height = m_inventory.GetHeight();
        RectTransform rect = (RectTransform)transform;
        rect.sizeDelta = new Vector2(m_width * m_elementSpace, m_height * m_elementSpace);
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, transform);
                RectTransform cell = (RectTransform)go.transform;
                cell.anchorMin = cell.anchorMax = new Vector2(0f, 1f);
                cell.anchoredPosition = new Vector2((x + 0.5f) * m_elementSpace, -(y + 0.5f) * m_elementSpace);
                InventoryElement element = go.GetComponent<InventoryElement>();
                element.Initialize(x, y);
                Vector2i pos = new Vector2i(x, y);
                UIInputHandler input = go.GetComponent<UIInputHandler>();
                input.m_onLeftDown = _ => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
                input.m_onRightDown = _ => m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
                go.GetComponent<UIDragHandler>().m_onReleasedOn = _ => m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, Modifier.Select);
                go.SetActive(true);
                m_elements.Add(element);
            }
    }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_dropFocus, m_food, m_noteleport;
    public GameObject m_selected;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public Button m_button;
    public UITooltip m_tooltip;
    public Vector2i Position { get; private set; }
    public Color DropFocusOriginalColor { get; private set; }

    public void Initialize(int x, int y)
    {
        Position = new Vector2i(x, y);
        DropFocusOriginalColor = m_dropFocus.color;
    }
}

public class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_originalColor = Color.white, m_color = Color.white;
    public void SetValue(float value) { m_value = value; }
    public void SetColor(Color color) { m_color = color; }
    public void ResetColor() { m_color = m_originalColor; }
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public RectTransform m_anchor;

    public void Set(string topic, string text, RectTransform anchor, Vector2 offset)
    {
        m_topic = topic; m_text = text; m_anchor = anchor;
    }
    /// <summary>
    /// The stand-in shows no tooltip, so there is nothing to hide.
    /// </summary>
    public static void HideTooltip() { }
}

/// <summary>
/// Pointer callbacks of one UI element; the event system calls the Fire methods.
/// </summary>
public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick, m_onLeftDown, m_onLeftUp, m_onRightClick, m_onRightDown, m_onRightUp,
        m_onMiddleClick, m_onMiddleDown, m_onMiddleUp, m_onPointerEnter, m_onPointerExit;

    public void FireLeftClick() { m_onLeftDown?.Invoke(this); m_onLeftUp?.Invoke(this); m_onLeftClick?.Invoke(this); }
    public void FireRightClick() { m_onRightDown?.Invoke(this); m_onRightUp?.Invoke(this); m_onRightClick?.Invoke(this); }
}

public class UIDragHandler : MonoBehaviour
{
    public Action<UIDragHandler> m_onBeginDrag, m_onDrag, m_onEndDrag, m_onReleasedOn;
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_inventoryHints, m_inventoryWithContainerHints;

    private void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update() { UpdateHints(); }

    /// <summary>
    /// Shows the inventory group while the inventory is open, or the container group while a
    /// container is open with it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        bool open = InventoryGui.IsVisible();
        bool container = open && InventoryGui.instance.IsContainerOpen();
        if (m_inventoryHints != null) m_inventoryHints.SetActive(open && !container);
        if (m_inventoryWithContainerHints != null) m_inventoryWithContainerHints.SetActive(container);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    public string m_lastMessage = "";

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// In this stub it only records the text and ignores the type, unlike the game's MessageHud,
    /// which shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text) { m_lastMessage = text; }
}
