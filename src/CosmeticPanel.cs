/*
 * Adds a four-slot cosmetic panel beside the player grid of the inventory screen, made from clones
 * of the stock grid element and updated by a postfix on InventoryGui.Update. On each frame, Sync
 * checks that the inventory is open and not covered, rebuilds the panel when the owning
 * InventoryGui changes, and places it right of the player grid at that grid's scale. It then
 * redraws the four slots and eye buttons and passes the panel to ArmorInventory and GravePanel.
 * Mouse callbacks on a slot accept the item the game itself is dragging, start a private ghost
 * drag of the stored cosmetic, or begin its removal. Shared static indices carry that pointer
 * state from one callback and frame to the next.
 */
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCosmeticMod;

// Native InventoryGrid-compatible cosmetic view.  It reuses the stock player bag and
// grid, moving the real ItemData instead of duplicating or serializing it.
internal static class CosmeticPanel
{
    /// <summary>
    /// Gap between the player grid and the panel, as a fraction of the grid's width in parent
    /// units; Position multiplies the two.
    /// </summary>
    private const float GapRatio = 0.2f;
    internal const float PanelWidth = 424f, CosmeticWidth = 288f, PanelHeight = 142f;
    /// <summary>
    /// SlotPitch is the distance between slot centres: a 64-unit slot plus a 4-unit gap.
    /// </summary>
    internal const float SlotSize = 64f, SlotPitch = 68f;
    /// <summary>
    /// Icon images of the eye buttons, indexed by slot. BuildEye fills them and Destroy clears
    /// them, so RenderEye skips a slot while no panel exists.
    /// </summary>
    private static readonly Image[] EyeImages = new Image[CosmeticInventory.SlotCount];
    /// <summary>
    /// Both eye sprites are drawn once and shared by all four buttons; Destroy frees them together
    /// with their textures.
    /// </summary>
    private static Sprite _eyeOpen, _eyeClosed;
    private static Texture2D _eyeOpenTexture, _eyeClosedTexture;
    /// <summary>
    /// The InventoryGui the current panel was built for; Sync rebuilds the panel when a different
    /// instance calls it.
    /// </summary>
    private static InventoryGui _owner;
    private static RectTransform _panel;
    /// <summary>
    /// The exact item the ghost drag picked up. Sync cancels the drag once the slot no longer holds
    /// this reference.
    /// </summary>
    private static ItemDrop.ItemData _cosmeticDragItem;
    private static GameObject _ghost;
    /// <summary>
    /// Slot centres in panel units: slot 0 at x 42 and slot 3 at 42 + 68·3 = 246. With a half-width
    /// of 32, the last slot ends at 278, inside the 288-wide panel.
    /// </summary>
    internal static float SlotX(int slot) => 42f + SlotPitch * slot;
    internal static Vector2 SlotPosition(int slot) => new(SlotX(slot), -68f);
    /// <summary>
    /// Cosmetic slots sit at y -102, below the title at -16 and the eye buttons at -48. A 64-tall
    /// slot spans -70 to -134 inside the 142-tall panel.
    /// </summary>
    private static Vector2 CosmeticPosition(int slot) => new(SlotX(slot), -102f);
    /// <summary>
    /// Draws a 40×24 white-on-transparent eye, pixel by pixel. The closed variant adds a diagonal
    /// slash and erases a wider band around it, so the slash stands apart from the outline and the
    /// pupil.
    /// </summary>
    private static Sprite MakeEye(bool closed, out Texture2D texture)
    {
        texture = new Texture2D(40, 24, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear
        };
        // One Color32 per pixel in row-major order, at index y·40 + x, as SetPixels32 expects.
        var pixels = new Color32[40 * 24];
        for (int y = 0; y < 24; y++)
        {
            for (int x = 0; x < 40; x++)
            {
                // Offsets from the texture centre (19.5, 11.5), the midpoint between the two
                // middle pixels of 40 and of 24.
                float dx = x - 19.5f;
                float dy = y - 11.5f;
                // Normalised ellipse distance with semi-axes 17 (√289) and 9 (√81); a value of 1
                // lies on the ellipse edge.
                float almond = (dx * dx) / 289f +
                               (dy * dy) / 81f;
                // The outline is the band 0.72–1.05. For example, dx 16.5, dy 0.5 gives 272.25/289
                // + 0.25/81 ≈ 0.945, so that pixel is on the ring.
                bool ring = almond is >= 0.72f and <= 1.05f;
                // The pupil is a disc of radius √20 ≈ 4.5 around the centre.
                bool pupil = dx * dx + dy * dy <= 20f;
                // The slash keeps pixels within 1.65 of the line dy = 0.57·dx. The |dx| < 19 limit
                // stops it just short of the left and right edges.
                bool slash = closed && Mathf.Abs(dy - dx * 0.57f) < 1.65f && Mathf.Abs(dx) < 19f;
                // The clear band is about twice as wide as the slash. Ring and pupil pixels inside
                // it are left transparent, which leaves a gap on each side of the slash.
                bool clear = closed && Mathf.Abs(dy - dx * 0.57f) < 3.2f;
                pixels[y * 40 + x] = slash ||
                    (!clear && (ring || pupil)) ? new Color32(255, 255, 255, 255) : new Color32(0, 0, 0, 0);
            }
        }
        texture.SetPixels32(pixels);
        // Apply uploads the written pixels; without it the sprite would not show them.
        texture.Apply();
        // The sprite covers the whole texture, with a centred pivot.
        return Sprite.Create(texture, new Rect(0f, 0f, 40f, 24f), new Vector2(0.5f, 0.5f));
    }

    /// <summary>
    /// Creates the eye toggle for one slot as a child of the panel, framed with the panel's
    /// background sprite, and stores its icon in EyeImages for RenderEye. _panel must already
    /// exist.
    /// </summary>
    private static void BuildEye(int index, Image wood)
    {
        if (_eyeOpen == null) _eyeOpen = MakeEye(false, out _eyeOpenTexture);
        if (_eyeClosed == null) _eyeClosed = MakeEye(true, out _eyeClosedTexture);
        var go = new GameObject("VCM_Visibility_" + index, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(_panel, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        // Centred over its slot's column at y -48, between the title and the slot.
        rect.anchoredPosition = new Vector2(SlotX(index), -48f);
        rect.sizeDelta = new Vector2(54f, 28f);
        var frame = go.AddComponent<Image>();
        frame.sprite = wood.sprite; frame.type = wood.type; frame.color = wood.color;
        var button = go.AddComponent<Button>();
        button.targetGraphic = frame;
        // Navigation is off so keyboard or gamepad focus never lands on the button.
        var nav = button.navigation; nav.mode = Navigation.Mode.None; button.navigation = nav;
        var iconGo = new GameObject("Eye", typeof(RectTransform));
        var icon = (RectTransform)iconGo.transform;
        icon.SetParent(rect, false); icon.anchorMin = icon.anchorMax = new Vector2(.5f, .5f);
        icon.sizeDelta = new Vector2(30f, 18f);
        icon.anchoredPosition = Vector2.zero;
        var eye = iconGo.AddComponent<Image>();
        // The icon ignores raycasts, so clicks reach the frame, which is the button's target
        // graphic.
        eye.sprite = _eyeOpen; eye.preserveAspect = true; eye.raycastTarget = false;
        EyeImages[index] = eye;
        button.onClick.AddListener(() =>
        {
            // Clicks are ignored while the game drags an item, while a ghost drag runs, or when
            // touch or gamepad input is active. Only a plain mouse click toggles.
            if (NativeItem(_owner) != null || _dragSource >= 0 || ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive()) return;
            // Only the state changes here; RenderEye shows the new sprite on the next Sync.
            if (Plugin.CosmeticsReady) Plugin.Cosmetics.ToggleHidden(index);
        });
    }
    private static void RenderEye(int slot)
    {
        var eye = EyeImages[slot];
        if (eye == null) return;
        bool hidden = Plugin.CosmeticsReady && Plugin.Cosmetics.IsHidden(slot);
        eye.sprite = hidden ? _eyeClosed : _eyeOpen;
        eye.color = hidden ? new Color(.64f, .6f, .54f) : new Color(1f, .85f, .55f);
        var button = eye.GetComponentInParent<Button>();
        if (button != null)
        {
            button.interactable = Plugin.CosmeticsReady;
        }
    }
    /// <summary>
    /// True only when the local player exists, is the player the cosmetic state belongs to, and
    /// that state reports the item as reserved.
    /// </summary>
    private static bool IsReservedLocal(ItemDrop.ItemData item)
    {
        var local = Player.m_localPlayer;
        return local != null && ReferenceEquals(local, Plugin.StateOwner) && Plugin.Cosmetics.IsReserved(item);
    }
    /// <summary>
    /// Runs after every InventoryGui.Update. It shows, positions and redraws the panel, or hides it
    /// when the inventory is not in a usable state.
    /// </summary>
    private static void Sync(InventoryGui gui, Animator animator)
    {
        // Requires an open inventory (animator "visible" set), a living local player who is not in
        // a cutscene or teleporting, active player UI, and no menu, console, split, variant,
        // skills, texts, trophies or achievements view on screen.
        bool valid = Player.m_localPlayer is { } player && !player.IsDead() && !player.InCutscene() &&
            !player.IsTeleporting() && animator != null && animator.GetBool("visible") &&
            gui.m_player != null && gui.m_player.gameObject.activeInHierarchy &&
            gui.m_playerGrid != null && gui.m_playerGrid.gameObject.activeInHierarchy &&
            !Menu.IsVisible() && !Console.IsVisible() &&
            (gui.m_splitDialog == null || !gui.m_splitDialog.IsActive) &&
            (gui.m_variantDialog == null || !gui.m_variantDialog.gameObject.activeInHierarchy) &&
            (gui.m_skillsDialog == null || !gui.m_skillsDialog.gameObject.activeInHierarchy) &&
            (gui.m_textsDialog == null || !gui.m_textsDialog.gameObject.activeInHierarchy) &&
            (gui.m_trophiesPanel == null || !gui.m_trophiesPanel.activeInHierarchy) &&
            (gui.m_achievementsPanel == null || !gui.m_achievementsPanel.gameObject.activeInHierarchy);
        // Hiding keeps the built panel, so reopening the inventory does not rebuild it.
        if (!valid)
        {
            Hide();
            return;
        }

        // After Destroy, both _owner and _panel are null. If Build fails, they stay null and the
        // build is retried on the next frame.
        if (!ReferenceEquals(_owner, gui) || _panel == null)
        {
            Destroy();
            if (!Build(gui)) return;
        }
        // Position fails while the grid has no laid-out width, so the panel stays hidden until it
        // does.
        if (!Position(gui)) { Hide(); return; }
        if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);
        // Cancels the ghost drag when its item is no longer stored, the slot now holds a different
        // item, the game started its own drag, or input left the mouse.
        if (_dragSource >= 0)
        {
            if (!Stored(_cosmeticDragItem) || !ReferenceEquals(Plugin.Cosmetics.GetItem(_dragSource), _cosmeticDragItem) ||
                NativeItem(gui) != null || ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive())
            {
                CancelGhost();
            }
        }
        // Keeps the ghost under the pointer between drag events too.
        if (_dragSource >= 0 && _ghost != null)
            _ghost.transform.position = ZInput.pointerPosition;
        // All four slots redraw on every frame, so state changes made elsewhere appear without any
        // event.
        for (int i = 0; i < CosmeticInventory.SlotCount; i++) { Render(i); RenderEye(i); }
        // The other two panels sync only after this panel is active and positioned, and they
        // receive it as their reference.
        ArmorInventory.Sync(gui, _panel);
        GravePanel.Sync(gui, _panel);
    }

    /// <summary>
    /// Checks every stock piece and reflected member before creating anything, so a failed check
    /// leaves no partial panel and returns false.
    /// </summary>
    private static bool Build(InventoryGui gui)
    {
        var parent = gui.m_player.parent as RectTransform;
        var elementPrefab = gui.m_playerGrid.m_elementPrefab;
        var background = gui.m_player.Find("Bkg")?.GetComponent<Image>();
        var titleSource = gui.m_containerName;
        var armorSource = gui.m_armor;
        if (parent == null || elementPrefab == null || background == null || titleSource == null ||
            titleSource.font == null || armorSource == null || armorSource.font == null ||
            SetupDrag == null || DragItemField == null || DragInventoryField == null ||
            elementPrefab.GetComponent<InventoryElement>() is not { m_button: { }, m_icon: { }, m_equiped: { }, m_selected: { }, m_tooltip: { }, m_dropFocus: { } } ||
            elementPrefab.GetComponentInChildren<UIInputHandler>(true) == null ||
            elementPrefab.GetComponentInChildren<UIDragHandler>(true) == null)
            return false;

        _owner = gui;
        var panelGo = new GameObject("VCM_CosmeticPanel", typeof(RectTransform));
        // Created inactive so it cannot show before Sync has positioned it.
        panelGo.SetActive(false);
        _panel = panelGo.transform as RectTransform;
        _panel.SetParent(parent, false);
        // Anchoring at the parent's pivot makes anchoredPosition use the same origin as
        // InverseTransformPoint in Position. The (0,1) pivot puts the panel's top-left corner at
        // that point.
        _panel.anchorMin = _panel.anchorMax = parent.pivot;
        _panel.pivot = new Vector2(0f, 1f);
        _panel.sizeDelta = new Vector2(CosmeticWidth, PanelHeight);
        // Inserting at the player panel's index places this panel just before it among the
        // siblings.
        _panel.SetSiblingIndex(gui.m_player.GetSiblingIndex());
        // Ignored by any layout group on the parent, so only Position decides where it sits.
        panelGo.AddComponent<LayoutElement>().ignoreLayout = true;
        var image = panelGo.AddComponent<Image>();
        image.sprite = background.sprite;
        image.overrideSprite = background.overrideSprite;
        image.type = background.type;
        image.material = background.material;
        image.color = background.color;
        // The background catches raycasts, so pointer positions over the panel resolve to it
        // rather than to what lies behind.
        image.raycastTarget = true;
        AddLabel("Title", "Cosméticos", titleSource, 21f, new Vector2(CosmeticWidth * 0.5f, -16f), new Vector2(272f, 28f));

        for (int index = 0; index < CosmeticInventory.SlotCount; index++)
        {
            // A per-iteration copy for the lambdas. All closures over the for-loop variable would
            // share it and see 4 after the loop.
            int captured = index;
            var go = UnityEngine.Object.Instantiate(elementPrefab, _panel);
            go.name = "VCM_Slot_" + Categories[index];
            var rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.localScale = Vector3.one;
            rect.sizeDelta = new Vector2(SlotSize, SlotSize);
            rect.anchoredPosition = CosmeticPosition(index);
            BuildEye(captured, background);
            var e = go.GetComponent<InventoryElement>();
            Slots[index] = e;
            e.Initialize(0, index);
            // Slots start empty; Render turns the icon and the equipped marker on when an item is
            // present.
            e.m_icon.enabled = false; e.m_equiped.enabled = false; e.m_selected.SetActive(false);
            // The drop highlight starts invisible; Render restores the prefab colour only for an
            // acceptable drag.
            e.m_dropFocus.color = Color.clear;
            if (e.m_amount != null) e.m_amount.enabled = false;
            if (e.m_quality != null) e.m_quality.enabled = false;
            if (e.m_queued != null) e.m_queued.enabled = false;
            if (e.m_food != null) e.m_food.enabled = false;
            if (e.m_noteleport != null) e.m_noteleport.enabled = false;
            if (e.m_durability != null) e.m_durability.gameObject.SetActive(false);
            var cloneBinding = go.transform.Find("binding");
            if (cloneBinding != null) cloneBinding.gameObject.SetActive(false);
            // Cleared so the clone starts with no tooltip; UpdateTooltip fills it for a stored
            // item.
            e.m_tooltip.m_text = "";
            e.m_tooltip.m_topic = "";
            // Drops any click listeners the clone brought from the prefab; all input goes through
            // the handler callbacks below.
            e.m_button.onClick = new Button.ButtonClickedEvent();
            var navigation = e.m_button.navigation; navigation.mode = Navigation.Mode.None; e.m_button.navigation = navigation;
            // Only the slot's root graphic receives raycasts, so pointer enter, exit and drag
            // events come from the slot as a whole.
            foreach (var graphic in go.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = graphic.gameObject == go;
            var input = go.GetComponentInChildren<UIInputHandler>(true);
            var drag = go.GetComponentInChildren<UIDragHandler>(true);
            input.m_onLeftDown = _ => LeftDown(captured);
            // A release without a drag disarms the slot, so a later drag needs a fresh press.
            input.m_onLeftUp = _ => { if (_armed == captured) _armed = -1; };
            input.m_onLeftClick = null;
            input.m_onRightDown = _ => RightDown(captured);
            // Clears the remaining callbacks the clone may carry from the prefab, leaving only the
            // ones set here.
            input.m_onRightClick = input.m_onRightUp = input.m_onMiddleClick = input.m_onMiddleDown = input.m_onMiddleUp = null;
            input.m_onPointerEnter = _ => { _hover = captured; UpdateTooltip(captured); };
            input.m_onPointerExit = _ => { if (_hover == captured) _hover = -1; };
            // BeginGhost only starts if LeftDown armed this slot.
            drag.m_onBeginDrag = _ => BeginGhost(captured);
            drag.m_onDrag = _ => { if (_ghost != null) _ghost.transform.position = ZInput.pointerPosition; };
            drag.m_onEndDrag = _ => EndGhost(captured);
            // Releasing the game's own drag over this slot hands the item to AcceptNative.
            drag.m_onReleasedOn = _ => AcceptNative(captured);
            go.SetActive(true);
        }
        return true;
    }
    private static void AddLabel(string name, string value, TMP_Text source, float size, Vector2 pos, Vector2 dimensions)
    {
        CreateLabel(_panel, name, value, source, size, pos, dimensions);
    }

    /// <summary>
    /// Builds a centred, non-wrapping label that ignores raycasts, copying font, material and
    /// colour from source. It is activated only after every property is set.
    /// </summary>
    internal static TMP_Text CreateLabel(RectTransform parent, string name, string value,
        TMP_Text source, float size, Vector2 pos, Vector2 dimensions)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.SetActive(false);
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(.5f, .5f);
        rect.anchoredPosition = pos;
        rect.sizeDelta = dimensions;
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = source.font; text.fontSharedMaterial = source.fontSharedMaterial; text.color = source.color;
        text.fontSize = size;
        text.alignment = TextAlignmentOptions.Center;
        text.raycastTarget = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.text = value;
        go.SetActive(true);
        return text;
    }
    private static bool Position(InventoryGui gui)
    {
        var grid = gui.m_playerGrid.transform as RectTransform;
        var parent = _panel.parent as RectTransform;
        if (grid == null || parent == null || grid.rect.width <= 1f) return false;
        // Unity fills the corners as bottom-left, top-left, top-right, bottom-right, so [1] and
        // [2] form the grid's top edge.
        grid.GetWorldCorners(Corners);
        var min = parent.InverseTransformPoint(Corners[1]);
        var max = parent.InverseTransformPoint(Corners[2]);
        float width = max.x - min.x;
        if (width <= 1f) return false;
        // Scale is the grid's width in parent units over its own rect width. For example, a
        // 590-wide grid that appears 295 wide gives 0.5, so the panel shrinks like the grid.
        _panel.localScale = Vector3.one * (width / grid.rect.width);
        // The top-left corner goes right of the grid's top-right corner, with a gap of 0.2 × 295 ≈
        // 59 units, aligned to the grid's top.
        _panel.anchoredPosition = new Vector2(max.x + width * GapRatio, max.y);
        return true;
    }
    private static int SlotFor(ItemDrop.ItemData item) => CosmeticInventory.SlotFor(item);
    /// <summary>
    /// True only for an item in the local player's inventory when that player owns the cosmetic
    /// state.
    /// </summary>
    private static bool Owned(ItemDrop.ItemData item)
    {
        var local = Player.m_localPlayer;
        return item != null && local != null && ReferenceEquals(local, Plugin.StateOwner) &&
            local.GetInventory() is { } inventory && inventory.ContainsItem(item);
    }
    private static bool Stored(ItemDrop.ItemData item) => IsReservedLocal(item);
    /// <summary>
    /// Moves an item into a slot through the state's Inventory.Transfer, then syncs hashes,
    /// requests and runs a visual refresh, and redraws. It returns false, changing nothing, when
    /// cosmetics are not ready, the player cannot act, there is no local visual, or Transfer fails.
    /// </summary>
    internal static bool Change(InventoryGui gui, int slot, ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (!Plugin.CosmeticsReady || player == null || player.IsDead() || player.IsTeleporting() ||
            player.InCutscene() || !ReferenceEquals(player, Plugin.StateOwner)) return false;
        if (!VisualRefresh.TryGetLocalVisual(out _)) return false;
        var state = Plugin.Cosmetics;
        if (!state.Inventory.Transfer(player, slot, item, out string error))
        {
            if (!string.IsNullOrEmpty(error))
                player.Message(MessageHud.MessageType.Center, error);
            return false;
        }
        state.SyncHashes();
        Plugin.RequestRefresh();
        // A failing refresh is only reported. The transfer stands, and Change still returns true.
        try
        {
            VisualRefresh.Refresh();
        }
        catch (System.Exception ex)
        {
            Plugin.Report("Visual refresh: " + ex);
        }
        if (gui != null) gui.m_moveItemEffects?.Create(gui.transform.position, Quaternion.identity);
        // Redraws only while a panel is built; otherwise the next Sync draws it.
        if (_owner != null && Slots[slot] != null) Render(slot);
        return true;
    }
    /// <summary>
    /// Reads the game's private drag item by reflection. Null means no gui or no item being
    /// dragged.
    /// </summary>
    private static ItemDrop.ItemData NativeItem(InventoryGui gui) =>
        gui == null ? null : DragItemField?.GetValue(gui) as ItemDrop.ItemData;
    private static bool MouseMode() => !ZInput.IsTouchActive() && !ZInput.IsExclusiveGamepadActive();
    /// <summary>
    /// Handles the game's drag being released on a slot. Equipping from the player's own inventory
    /// takes priority over recovering from a grave container.
    /// </summary>
    private static void AcceptNative(int slot)
    {
        if (!MouseMode() || _dragSource >= 0 || _owner == null || _panel == null ||
            !_panel.gameObject.activeInHierarchy) return;
        var item = NativeItem(_owner);
        if (item == null) return;
        var source = DragInventoryField.GetValue(_owner) as Inventory;
        var player = Player.m_localPlayer;
        // Needs a drag from the player's own inventory, an owned item of this slot's category, and
        // an item the state does not report as functional.
        bool owned = player != null && ReferenceEquals(source, player.GetInventory()) &&
                     Owned(item) && SlotFor(item) == slot && !CosmeticState.IsFunctional(player, item);
        // The category must match this slot; GraveStorage decides whether the source allows
        // recovery.
        bool recoverable = player != null && SlotFor(item) == slot && GraveStorage.CanRecoverFrom(_owner, source, item);
        // Passes a null item and inventory to the game's SetupDragItem on every drop here,
        // accepted or not, before any equip or recovery starts.
        SetupDrag.Invoke(_owner, new[] { null, null, (object)1 });
        _armed = -1; _selected = slot;
        // Starts the equip through CosmeticEquipAction instead of calling Change directly.
        if (owned) CosmeticEquipAction.Begin(player, item);
        else if (recoverable)
        {
            if (GraveStorage.Recover(player, source, item, slot, out string recoverError))
            {
                _owner.m_moveItemEffects?.Create(_owner.transform.position, Quaternion.identity);
                Render(slot);
            }
            else if (!string.IsNullOrEmpty(recoverError))
            {
                player.Message(MessageHud.MessageType.Center, recoverError);
            }
        }
    }
    private static void LeftDown(int slot)
    {
        if (!MouseMode()) return;
        // While the game is dragging an item, pressing on a slot acts as a drop.
        if (NativeItem(_owner) is { }) { AcceptNative(slot); return; }
        if (_dragSource >= 0) return;
        _selected = slot;
        // Arms a ghost drag only when the slot holds a stored item.
        _armed = Stored(Plugin.Cosmetics.GetItem(slot)) ? slot : -1;
    }
    private static void RightDown(int slot)
    {
        if (!MouseMode() || _owner == null || NativeItem(_owner) != null || _dragSource >= 0) return;
        _selected = slot; _armed = -1;
        // Passes whatever the slot holds, possibly null, to CosmeticEquipAction.
        CosmeticEquipAction.BeginRemove(Player.m_localPlayer, Plugin.Cosmetics.GetItem(slot));
    }
    /// <summary>
    /// Starts a drag of the stored cosmetic using a copy of the game's drag visual. Only the slot
    /// under the pointer moves nothing until EndGhost decides.
    /// </summary>
    private static void BeginGhost(int slot)
    {
        if (!MouseMode() || _armed != slot || _dragSource >= 0 || _owner == null ||
            NativeItem(_owner) != null || _owner.m_dragItemPrefab == null) return;
        var item = Plugin.Cosmetics.GetItem(slot);
        if (!Stored(item)) return;
        _dragSource = slot; _cosmeticDragItem = item;
        // Cloned from the game's own drag prefab under the gui and moved to the last sibling, so
        // it draws over the inventory.
        _ghost = UnityEngine.Object.Instantiate(_owner.m_dragItemPrefab, _owner.transform);
        _ghost.name = "VCM_CosmeticDrag";
        _ghost.transform.SetAsLastSibling();
        // The ghost ignores raycasts, so the element under the pointer still receives events
        // during the drag.
        foreach (var graphic in _ghost.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        var group = _ghost.GetComponent<CanvasGroup>();
        if (group == null) group = _ghost.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        var icon = _ghost.transform.Find("icon");
        if (icon != null)
        {
            var image = icon.GetComponent<Image>();
            if (image != null) image.sprite = item.GetIcon();
        }
        var amount = _ghost.transform.Find("amount");
        if (amount != null) amount.gameObject.SetActive(false);
        var name = _ghost.transform.Find("name");
        if (name != null) name.gameObject.SetActive(false);
        _ghost.transform.position = ZInput.pointerPosition;
        _ghost.SetActive(true);
        UITooltip.HideTooltip();
    }
    /// <summary>
    /// A release outside both this panel and the armor panel starts removal of the cosmetic; a
    /// release inside only cancels the drag.
    /// </summary>
    private static void EndGhost(int slot)
    {
        if (_dragSource != slot) return;
        var item = _cosmeticDragItem;
        // The null camera treats the panel as being on an overlay canvas.
        bool outside = _panel != null && _panel.gameObject.activeInHierarchy &&
            !RectTransformUtility.RectangleContainsScreenPoint(_panel, ZInput.pointerPosition, null) &&
            !ArmorInventory.ContainsPointer();
        CancelGhost();
        if (outside && _owner != null && MouseMode() && Stored(item) &&
            Plugin.Cosmetics.GetItem(slot) is { } current && ReferenceEquals(current, item))
            CosmeticEquipAction.BeginRemove(Player.m_localPlayer, item);
    }
    /// <summary>
    /// Resets all drag indices and the item. With no drag in progress, it only resets them.
    /// </summary>
    private static void CancelGhost()
    {
        if (_ghost != null) { _ghost.SetActive(false); UnityEngine.Object.Destroy(_ghost); }
        _ghost = null; _dragSource = _armed = -1; _cosmeticDragItem = null;
    }
    private static void UpdateTooltip(int slot)
    {
        var e = Slots[slot];
        if (e == null || e.m_tooltip == null) return;
        var item = Plugin.Cosmetics.GetItem(slot);
        // A slot without a stored item shows no tooltip.
        if (!Stored(item)) { e.m_tooltip.m_topic = ""; e.m_tooltip.m_text = ""; return; }
        e.m_tooltip.Set(item.m_shared.m_name, "Cosmético — apenas aparência\n\n" + item.GetTooltip(),
            _owner.m_playerGrid.m_tooltipAnchor, Vector2.zero);
    }
    /// <summary>
    /// Syncs one slot's icon, equipped and queued markers, selection and drop highlight with the
    /// cosmetic state and the current drag.
    /// </summary>
    private static void Render(int slot)
    {
        var e = Slots[slot];
        if (e == null) return;
        var item = Plugin.Cosmetics.GetItem(slot);
        // The slot counts as filled only if the item is reserved and the slot's hash is non-zero;
        // otherwise it is drawn empty.
        bool present = Stored(item) && Plugin.Cosmetics.GetHash(slot) != 0;
        if (!present) item = null;
        // Icon and tooltip update only when the displayed reference changes; the flags below are
        // set on every frame.
        if (!ReferenceEquals(Displayed[slot], item))
        {
            Displayed[slot] = item;
            e.m_icon.sprite = present ? item.GetIcon() : null;
            UpdateTooltip(slot);
        }
        e.m_icon.enabled = present && e.m_icon.sprite != null;
        // The icon is greyed while a ghost drag from this slot is in progress.
        e.m_icon.color = _dragSource == slot ? Color.grey : Color.white;
        e.m_equiped.enabled = present;
        if (e.m_queued != null)
        {
            bool pending = CosmeticEquipAction.IsPending(Player.m_localPlayer, item);
            e.m_queued.enabled = pending;
            CosmeticEquipAction.Paint(e, pending);
        }
        e.m_selected.SetActive(_selected == slot);
        var native = NativeItem(_owner);
        // The drop highlight is considered only for the slot under the pointer while the game
        // drags an item.
        bool accepts = _hover == slot && native != null;
        // The same conditions as owned in AcceptNative.
        bool owned = accepts && SlotFor(native) == slot && Owned(native) &&
                     Player.m_localPlayer != null && ReferenceEquals(DragInventoryField.GetValue(_owner), Player.m_localPlayer.GetInventory()) &&
                     !CosmeticState.IsFunctional(Player.m_localPlayer, native);
        // A grave-recoverable item of this category also lights the slot, but only while the slot
        // is empty.
        if (accepts && SlotFor(native) == slot && Plugin.Cosmetics.GetItem(slot) == null &&
            GraveStorage.CanRecoverFrom(_owner, DragInventoryField.GetValue(_owner) as Inventory, native))
            owned = true;
        e.m_dropFocus.color = owned ? e.DropFocusOriginalColor : Color.clear;
    }
    /// <summary>
    /// Hides this panel and the two attached panels and drops the drag, selection and hover state,
    /// but keeps the objects for reuse.
    /// </summary>
    private static void Hide()
    {
        GravePanel.Hide();
        ArmorInventory.Hide();
        CancelGhost();
        _selected = _hover = -1;
        if (_panel != null && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Tears down the panel and every cached reference, so the next Sync builds everything again,
    /// including the eye sprites.
    /// </summary>
    internal static void Destroy()
    {
        Hide();
        ArmorInventory.Destroy();
        if (_panel != null) UnityEngine.Object.Destroy(_panel.gameObject);
        _owner = null; _panel = null;
        for (int i = 0; i < CosmeticInventory.SlotCount; i++)
        {
            Slots[i] = null; Displayed[i] = null; EyeImages[i] = null;
        }
        if (_eyeOpen != null) UnityEngine.Object.Destroy(_eyeOpen);
        if (_eyeClosed != null) UnityEngine.Object.Destroy(_eyeClosed);
        if (_eyeOpenTexture != null) UnityEngine.Object.Destroy(_eyeOpenTexture);
        if (_eyeClosedTexture != null) UnityEngine.Object.Destroy(_eyeClosedTexture);
        _eyeClosed = _eyeOpen = null; _eyeClosedTexture = _eyeOpenTexture = null;
    }
    /// <summary>
    /// Used only to name the slot objects.
    /// </summary>
    private static readonly string[] Categories = { "Cabeça", "Peitoral", "Pernas", "Capa" };
    /// <summary>
    /// A reusable buffer for GetWorldCorners, so Position allocates nothing on each frame.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
    /// <summary>
    /// Private members of InventoryGui reached by reflection; Build refuses to run if any of the
    /// three is missing.
    /// </summary>
    private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
    /// <summary>
    /// Slots holds the cloned elements, and Displayed holds the item each one last showed. Render
    /// compares against Displayed.
    /// </summary>
    private static readonly InventoryElement[] Slots = new InventoryElement[CosmeticInventory.SlotCount];
    private static readonly ItemDrop.ItemData[] Displayed = new ItemDrop.ItemData[CosmeticInventory.SlotCount];
    /// <summary>
    /// -1 means none. LeftDown sets _armed and BeginGhost reads it; _dragSource is the slot of the
    /// running ghost drag.
    /// </summary>
    private static int _selected = -1, _hover = -1, _armed = -1, _dragSource = -1;

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    private static class UpdatePatch
    {
        /// <summary>
        /// A postfix, so the stock update runs first; ___m_animator is the gui's private animator,
        /// injected by Harmony.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Animator ___m_animator) => Sync(__instance, ___m_animator);
    }
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    private static class HidePatch
    {
        /// <summary>
        /// Only the gui that owns the panel hides it.
        /// </summary>
        private static void Postfix(InventoryGui __instance) { if (ReferenceEquals(_owner, __instance)) Hide(); }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
    private static class DestroyPatch
    {
        /// <summary>
        /// A prefix, so the panel is torn down before the gui's own destruction runs.
        /// </summary>
        private static void Prefix(InventoryGui __instance) { if (ReferenceEquals(_owner, __instance)) Destroy(); }
    }
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    private static class RightClickPatch
    {
        /// <summary>
        /// Ctrl+right-click on a player-grid item starts a cosmetic equip for items with a cosmetic
        /// slot. It blocks items whose only slot is a functional armor slot of index 4 or higher,
        /// and leaves all other clicks to the game. Returning false skips the original method.
        /// </summary>
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive()) return true;
            if (!ReferenceEquals(grid, __instance.m_playerGrid) || item == null) return true;
            bool shortcut = ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true);
            if (!shortcut) return true;
            if (CosmeticPanel.SlotFor(item) < 0)
            {
                if (ArmorInventory.SlotFor(item) >= 4)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Este acessório possui apenas slot funcional.");
                    return false;
                }
                return true;
            }

            // Swallowed without any action while either kind of drag runs.
            if (CosmeticPanel.NativeItem(__instance) != null || CosmeticPanel._dragSource >= 0) return false;
            CosmeticEquipAction.Begin(Player.m_localPlayer, item);
            return false;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem), new[] { typeof(ItemDrop.ItemData), typeof(bool) })]
    private static class ReservedEquipPatch
    {
        // A reserved cosmetic can never be equipped by the local player. The call is skipped and
        // reported as failed through __result.
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !CosmeticPanel.IsReservedLocal(__0)) return true;
            __result = false; return false;
        }
    }
}
