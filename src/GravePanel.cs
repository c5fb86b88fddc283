/*
 * While the local player owns and uses a marked tombstone container with mouse and keyboard, Sync
 * moves the container grid's existing elements for marked cosmetic items and armour items into two
 * panels built next to the player panel. These are a four-slot cosmetics column and, below it, a
 * six-slot armour column. Each Sync rebuilds the panels if the container changed, positions them,
 * works out which element belongs in each of ten display slots, restores elements no longer wanted
 * and moves new ones. Wanted and Placed are shared static arrays: indices 0–3 are cosmetic slots
 * and 4–9 are armour. Only RectTransforms are moved, and Hide puts every element back before
 * destroying both panels.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCosmeticMod
{
    // Display wrapper only. Never remove, reorder, clone, or persist this player's grave slots.
    internal static class GravePanel
    {
        /// <summary>
        /// Both columns share Width, and Height is passed to each.
        /// </summary>
        private const float Width = 424f, Height = 112f;
        private static readonly string[] Labels = { "Cabeça", "Peitoral", "Pernas", "Capa" };
        /// <summary>
        /// The grid's private element list is read through reflection; if the field is missing,
        /// Sync simply hides.
        /// </summary>
        private static readonly FieldInfo ElementsField = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Reused buffer; index 1 is the top-left corner in Unity's GetWorldCorners order.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Entry i keeps the original layout of the element moved into display slot i; null means
        /// slot i holds no moved element.
        /// </summary>
        private static readonly Placement[] Placed = new Placement[10];
        private static readonly InventoryElement[] Wanted = new InventoryElement[10];
        private static RectTransform _panel, _armorPanel;
        private static Container _container;

        /// <summary>
        /// Any failed precondition restores everything and returns, so the panels exist only while
        /// the conditions hold.
        /// </summary>
        internal static void Sync(InventoryGui gui, RectTransform playerPanel)
        {
            Container c = GraveStorage.Current(gui);
            if (gui == null || playerPanel == null || c == null || !c.IsOwner() || !c.IsInUse() || gui.m_container == null || !gui.m_container.gameObject.activeInHierarchy || ZInput.IsTouchActive() || ZInput.IsExclusiveGamepadActive() || c.GetComponent<TombStone>() == null || !GraveStorage.HasMarked(c.GetInventory()) || gui.ContainerGrid == null || gui.ContainerGrid.GetInventory() != c.GetInventory()) { Hide(); return; }
            InventoryGrid grid = gui.ContainerGrid;
            List<InventoryElement> elements = ElementsField?.GetValue(grid) as List<InventoryElement>;
            RectTransform parent = playerPanel.parent as RectTransform;
            if (elements == null || parent == null) { Hide(); return; }
            // Hide runs before Build so previously moved elements return to their own parents
            // before the old panels are destroyed; if Build fails, everything stays hidden.
            if (_container != c || _panel == null || _armorPanel == null || _panel.parent != parent || _armorPanel.parent != parent) { Hide(); if (!Build(gui, playerPanel, c)) return; }
            gui.m_container.GetWorldCorners(Corners);
            Vector3 local = parent.InverseTransformPoint(Corners[1]);
            _panel.localScale = playerPanel.localScale;
            // Takes the lower of the container's top edge and a point 126 units plus the panel
            // height below the player panel, scaled. For example, y 0, height 300 and scale 1 give
            // -426.
            float y = Mathf.Min(local.y, playerPanel.anchoredPosition.y - (playerPanel.sizeDelta.y + 110f + 16f) * playerPanel.localScale.y);
            _panel.anchoredPosition = new Vector2(playerPanel.anchoredPosition.x, y);
            // The armour column sits 120 scaled units lower: the 112-unit height plus an 8-unit
            // gap.
            _armorPanel.localScale = playerPanel.localScale; _armorPanel.anchoredPosition = _panel.anchoredPosition - new Vector2(0f, 120f * playerPanel.localScale.y);
            for (int i = 0; i < Wanted.Length; i++) Wanted[i] = null;
            foreach (ItemDrop.ItemData item in c.GetInventory().GetAllItems())
            {
                // A marked cosmetic slot 0–3 comes first; otherwise armour slot n maps to 4+n, so
                // armour slot 2 goes to 6. The first item to claim a slot keeps it.
                int i = GraveStorage.MarkedSlot(item); if (i < 0 && GraveStorage.ArmorSlot(item) >= 0) i = 4 + GraveStorage.ArmorSlot(item); if (i < 0 || i >= 10 || Wanted[i] != null) continue;
                // Elements are stored row-major, so width 8 at (3,1) gives index 11; the candidate
                // is used only if its Position matches the item.
                int idx = item.m_gridPos.y * c.GetInventory().GetWidth() + item.m_gridPos.x; if (idx < 0 || idx >= elements.Count) continue;
                InventoryElement candidate = elements[idx]; if (candidate != null && candidate.Position.x == item.m_gridPos.x && candidate.Position.y == item.m_gridPos.y) Wanted[i] = candidate;
            }
            // Stale placements are undone first, so an element changing slots returns to its
            // parent before Move records its layout again.
            for (int i = 0; i < Wanted.Length; i++) if (Placed[i] != null && (Placed[i].Element != Wanted[i] || !elements.Contains(Placed[i].Element))) Restore(i);
            for (int i = 0; i < Wanted.Length; i++)
            {
                InventoryElement e = Wanted[i]; if (e == null) continue;
                // Move runs only for an empty Placed slot, so a column position is never recorded
                // as an element's original layout.
                if (Placed[i] == null) Move(i, e);
                // The equipped marker is turned on for every shown element; Restore turns it off
                // again.
                e.m_equiped.enabled = true;
            }
        }

        private static bool Build(InventoryGui gui, RectTransform playerPanel, Container c)
        {
            Image wood = playerPanel.GetComponent<Image>(), cell = gui.m_playerGrid.m_elementPrefab.GetComponent<Image>(); TMP_Text src = gui.m_containerName, label = gui.m_armor;
            // All borrowed styles must exist; otherwise nothing is built and false is returned.
            if (wood == null || cell == null || src == null || src.font == null || label == null || label.font == null) return false;
            _panel = BuildColumn(playerPanel, wood, cell, src, "Cosméticos", "VCM_GraveCosmetics", 4, Height);
            _armorPanel = BuildColumn(playerPanel, wood, cell, src, "Equipamentos", "VCM_GraveArmor", 6, Height);
            _container = c;
            return true;
        }

        private static RectTransform BuildColumn(RectTransform playerPanel, Image wood, Image cell, TMP_Text title, string heading, string name, int count, float height)
        {
            // The object stays inactive until the background, title and cells are added.
            GameObject go = new GameObject(name, typeof(RectTransform)); go.SetActive(false);
            RectTransform panel = (RectTransform)go.transform;
            panel.SetParent(playerPanel.parent, false); panel.anchorMin = panel.anchorMax = playerPanel.anchorMin; panel.pivot = new Vector2(0f, 1f); panel.sizeDelta = new Vector2(Width, height);
            // Placing the panel after the player panel in sibling order draws it above that panel,
            // and ignoreLayout stops a parent layout group from moving it.
            panel.SetSiblingIndex(playerPanel.GetSiblingIndex() + 1); go.AddComponent<LayoutElement>().ignoreLayout = true; CopyImage(wood, go.AddComponent<Image>(), true);
            Text(panel, "Title", heading, title, 21f, new Vector2(212f, -18f), new Vector2(408f, 28f));
            // The empty cells use the same positions as moved elements, so each moved element
            // covers its cell.
            for (int i = 0; i < count; i++) { RectTransform r = Child(panel, "Empty_" + i, Position(i), new Vector2(CosmeticPanel.SlotSize, CosmeticPanel.SlotSize)); CopyImage(cell, r.gameObject.AddComponent<Image>(), false); }
            go.SetActive(true); return panel;
        }
        /// <summary>
        /// Both columns use the cosmetic panel's slot layout; armour slots 4–9 are passed in as
        /// 0–5.
        /// </summary>
        private static Vector2 Position(int slot) { return CosmeticPanel.SlotPosition(slot); }

        private static RectTransform Child(RectTransform panel, string name, Vector2 pos, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform)); RectTransform r = (RectTransform)go.transform;
            r.SetParent(panel, false); Vector2 top = new Vector2(0f, 1f); r.anchorMax = top; r.anchorMin = top; r.pivot = new Vector2(.5f, .5f); r.anchoredPosition = pos; r.sizeDelta = size; return r;
        }
        private static void Text(RectTransform panel, string name, string value, TMP_Text source, float size, Vector2 pos, Vector2 dimensions)
        {
            RectTransform r = Child(panel, name, pos, dimensions); r.gameObject.SetActive(false); TextMeshProUGUI t = r.gameObject.AddComponent<TextMeshProUGUI>();
            t.font = source.font; t.fontSharedMaterial = source.fontSharedMaterial; t.color = source.color; t.fontSize = size; t.alignment = TextAlignmentOptions.Center; t.textWrappingMode = TextWrappingModes.NoWrap; t.raycastTarget = false; t.text = value; r.gameObject.SetActive(true);
        }
        private static void CopyImage(Image src, Image dst, bool raycast)
        {
            dst.sprite = src.sprite; dst.overrideSprite = src.overrideSprite; dst.type = src.type; dst.material = src.material; dst.color = src.color; dst.raycastTarget = raycast;
        }

        private static void Move(int i, InventoryElement element)
        {
            RectTransform rt = element.transform as RectTransform; if (rt == null || rt.parent == null) return;
            // Every property that Move changes is recorded, including the sibling index, so
            // Restore can undo it exactly.
            Placed[i] = new Placement { Element = element, Rect = rt, Parent = rt.parent, AnchorMin = rt.anchorMin, AnchorMax = rt.anchorMax, Pivot = rt.pivot, Size = rt.sizeDelta, Position = rt.anchoredPosition3D, Scale = rt.localScale, Rotation = rt.localRotation, Sibling = rt.GetSiblingIndex() };
            // SetAsLastSibling draws the element above that column's empty cells.
            rt.SetParent(i < 4 ? _panel : _armorPanel, false); Vector2 left = new Vector2(0f, 1f); rt.anchorMax = left; rt.anchorMin = left; rt.pivot = new Vector2(.5f, .5f); rt.localScale = Vector3.one; rt.localRotation = Quaternion.identity; rt.sizeDelta = new Vector2(CosmeticPanel.SlotSize, CosmeticPanel.SlotSize); rt.anchoredPosition = Position(i < 4 ? i : i - 4); rt.SetAsLastSibling();
        }

        private static void Restore(int i)
        {
            // The slot is cleared before the checks, so it counts as free even if the element has
            // been destroyed.
            Placement p = Placed[i]; Placed[i] = null; if (p == null || p.Rect == null || p.Parent == null) return;
            p.Rect.SetParent(p.Parent, false); p.Rect.anchorMin = p.AnchorMin; p.Rect.anchorMax = p.AnchorMax; p.Rect.pivot = p.Pivot; p.Rect.sizeDelta = p.Size; p.Rect.anchoredPosition3D = p.Position; p.Rect.localScale = p.Scale; p.Rect.localRotation = p.Rotation; p.Rect.SetSiblingIndex(p.Sibling);
            if (p.Element != null && p.Element.m_equiped != null) p.Element.m_equiped.enabled = false;
        }

        internal static void Hide()
        {
            for (int i = 0; i < Wanted.Length; i++) { Restore(i); Wanted[i] = null; }
            // Panels are deactivated before Destroy, which only takes effect at the end of the
            // frame, so they vanish at once.
            if (_panel != null) { _panel.gameObject.SetActive(false); Object.Destroy(_panel.gameObject); } if (_armorPanel != null) { _armorPanel.gameObject.SetActive(false); Object.Destroy(_armorPanel.gameObject); }
            // Clearing _container forces Build on the next Sync.
            _panel = null; _armorPanel = null; _container = null;
        }

        private sealed class Placement
        {
            internal InventoryElement Element; internal RectTransform Rect; internal Transform Parent; internal Vector2 AnchorMin, AnchorMax, Pivot, Size; internal Vector3 Position, Scale; internal Quaternion Rotation; internal int Sibling;
        }
    }
}
