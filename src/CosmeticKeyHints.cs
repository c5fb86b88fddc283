/*
 * Draws an extra "Ctrl + Mouse-2" hint row above the game's own inventory key hints, borrowing the
 * native hint font and key background. A Harmony postfix on KeyHints.UpdateHints calls Refresh on
 * every hint update. Refresh picks the native group for the plain inventory or the container view,
 * builds one HintRow per group when it is first needed, and shows at most one of the two rows. All
 * state is static and tied to one KeyHints owner, so a new owner or that owner's OnDestroy tears
 * the rows down. Initialize must run first, because Refresh keeps everything hidden while _enabled
 * is null, and any exception switches the feature off until Initialize runs again.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VikingCosmeticMod
{
    internal static class CosmeticKeyHints
    {
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<string> _english;
        private static ConfigEntry<string> _portuguese;
        private static ConfigEntry<string> _override;
        private static KeyHints _owner;
        private static HintRow _inventory, _container;
        private static bool _failed;
        /// <summary>
        /// Looked up once by reflection; when it is not found, Caption sees an empty language name
        /// and uses the English text unless an override is set.
        /// </summary>
        private static readonly MethodInfo Language = AccessTools.Method(typeof(Localization), "GetSelectedLanguage", Type.EmptyTypes);

        internal static void Initialize(ConfigFile config)
        {
            _enabled = config.Bind("Interface", "ShowKeyHints", true, "Show VCM keyboard hints when native inventory hints are active.");
            _english = config.Bind("Localization", "KeyHintEnglish", "Equip cosmetic", "English fallback; supports native localization tokens.");
            _portuguese = config.Bind("Localization", "KeyHintPortuguese", "Equipar cosmético", "Portuguese translation; supports native localization tokens.");
            _override = config.Bind("Localization", "KeyHintOverride", "", "Optional translated text for any language; overrides automatic English/Portuguese selection.");
            // Rewrites the stored text only when it exactly equals this longer string, which
            // spells out keys that HintRow already draws as separate tokens; any other user text
            // is kept as is.
            if (_english.Value == "Equip cosmetic (own inventory)  Ctrl + RMB") _english.Value = "Equip cosmetic";
            if (_portuguese.Value == "Equipar cosmético (inventário próprio)  Ctrl + botão direito") _portuguese.Value = "Equipar cosmético";
            // Clearing the flag lets a new Initialize retry hints that an earlier exception
            // switched off.
            _failed = false;
        }

        /// <summary>
        /// A non-blank override wins; otherwise Portuguese is chosen when the language name
        /// contains "Portugu" or "Brazil" or starts with "pt", else English. The chosen text goes
        /// through Localization.Localize, so config values may hold native tokens. Example: a
        /// language name of "Portuguese_Brazilian" matches the first test and returns the
        /// Portuguese text.
        /// </summary>
        private static string Caption()
        {
            Localization localization = Localization.instance;
            // A static method is invoked with no target, and a null or non-string result becomes
            // an empty string, which none of the Portuguese tests match.
            string language = Language != null && localization != null ? Language.Invoke(Language.IsStatic ? null : localization, null) as string ?? "" : "";
            bool portuguese = language.IndexOf("Portugu", StringComparison.OrdinalIgnoreCase) >= 0 ||
                language.IndexOf("Brazil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                language.StartsWith("pt", StringComparison.OrdinalIgnoreCase);
            string value = !string.IsNullOrWhiteSpace(_override.Value) ? _override.Value : portuguese ? _portuguese.Value : _english.Value;
            return localization == null ? value : localization.Localize(value);
        }

        private static void Hide() { _inventory?.Hide(); _container?.Hide(); }
        /// <summary>
        /// Clearing _owner lets the next Refresh adopt whichever KeyHints instance calls it.
        /// </summary>
        internal static void Destroy() { _inventory?.Destroy(); _container?.Destroy(); _container = null; _inventory = null; _owner = null; }

        private static void Refresh(KeyHints hints)
        {
            if (_failed) return;
            // Any exception marks the feature failed for this run and destroys both rows, so a
            // broken UI does not throw on every update.
            try
            {
                // Rows built under a previous KeyHints belong to its UI, so they are destroyed
                // before the new owner is recorded.
                if (_owner != hints) { Destroy(); _owner = hints; }
                Player player = Player.m_localPlayer;
                InventoryGui inventory = InventoryGui.instance;
                // Both rows are hidden if the feature is off, cosmetics are not ready, or the
                // player is missing, dead, in a cutscene or teleporting. They are also hidden if
                // the inventory is closed, a menu or the console is open, gamepad-only or touch
                // input is active, or the player grid is inactive.
                if (_enabled == null || !_enabled.Value || !Plugin.CosmeticsReady || player == null || player.IsDead() || player.InCutscene() || player.IsTeleporting() ||
                    inventory == null || !InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible() || ZInput.IsExclusiveGamepadActive() || ZInput.IsTouchActive() ||
                    inventory.m_playerGrid == null || !inventory.m_playerGrid.gameObject.activeInHierarchy) { Hide(); return; }
                bool container = inventory.IsContainerOpen();
                GameObject native = container ? hints.m_inventoryWithContainerHints : hints.m_inventoryHints;
                // The row follows the native group it sits over: if the game has hidden its own
                // hints, this row stays hidden too.
                if (native == null || !native.activeInHierarchy) { Hide(); return; }
                if (container)
                {
                    _inventory?.Hide();
                    // Rebuilt when the row does not exist yet or its Root was destroyed along with
                    // the UI; Unity's null check treats a destroyed object as null.
                    if (_container == null || _container.Root == null) _container = new HintRow(native);
                    _container.Show(Caption());
                }
                else
                {
                    _container?.Hide();
                    if (_inventory == null || _inventory.Root == null) _inventory = new HintRow(native);
                    _inventory.Show(Caption());
                }
            }
            catch (Exception ex) { _failed = true; Destroy(); Plugin.Warning("KEYHINTS", "Dicas VCM desativadas nesta execução: " + ex.Message); }
        }

        /// <summary>
        /// One overlay row under a native hint group, made of a caption, a Ctrl key box, a plus
        /// sign, a Mouse-2 key box and a gold separator line. The constructor builds everything
        /// once; Show measures and places it on each call.
        /// </summary>
        private sealed class HintRow
        {
            internal readonly RectTransform Root;
            internal readonly TextMeshProUGUI Text;
            private readonly RectTransform _group, _content, _line, _ctrlBox, _mouseBox;
            private readonly TextMeshProUGUI _ctrl, _plus, _mouse;
            private readonly float _fontSize;
            private readonly Image _nativeKey;
            private readonly TextMeshProUGUI[] _native;
            private readonly Vector3[] _corners = new Vector3[4];

            /// <summary>
            /// Returns early, leaving Root null, when the group has no RectTransform or no active
            /// text to copy styling from; Refresh then rebuilds on a later call and Show does
            /// nothing.
            /// </summary>
            internal HintRow(GameObject group)
            {
                _group = group.transform as RectTransform;
                if (_group == null) return;
                _native = group.GetComponentsInChildren<TextMeshProUGUI>(true);
                TextMeshProUGUI source = null;
                foreach (TextMeshProUGUI text in _native)
                    if (text != null && text.gameObject.activeInHierarchy) { source = text; break; }
                if (source == null) return;

                // The image that renders the native key token is the native key background.
                foreach (TextMeshProUGUI native in _native)
                {
                    // Finds a native text showing the "Mouse-2" token and walks up its parents,
                    // stopping at the group, to the first Image that has a sprite.
                    if (native == null || string.IsNullOrEmpty(native.text) || native.text.IndexOf("Mouse-2", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    for (Transform t = native.transform; t != null && t != _group; t = t.parent)
                    {
                        Image candidate = t.GetComponent<Image>();
                        if (candidate != null && candidate.sprite != null) { _nativeKey = candidate; break; }
                    }
                    if (_nativeKey != null) break;
                }
                // If that fails, it takes the first sprite Image whose object name contains "key",
                // "button" or "binding"; with none found, backgrounds use a plain dark colour.
                if (_nativeKey == null)
                {
                    foreach (Image image in group.GetComponentsInChildren<Image>(true))
                    {
                        if (image == null || image.sprite == null) continue;
                        string n = image.gameObject.name.ToLowerInvariant();
                        if (n.Contains("key") || n.Contains("button") || n.Contains("binding")) { _nativeKey = image; break; }
                    }
                }

                GameObject rootObject = new GameObject("VCM_CosmeticKeyHint", typeof(RectTransform), typeof(LayoutElement));
                // Created inactive so nothing shows until Show has laid it out.
                rootObject.SetActive(false);
                Root = rootObject.transform as RectTransform;
                Root.SetParent(_group, false);
                // Keeps any layout component on the group from moving this row or reserving space
                // for it, since Show positions the row by hand.
                rootObject.GetComponent<LayoutElement>().ignoreLayout = true;
                // Anchoring at the parent's pivot makes anchoredPosition a point in the group's
                // local space, matching the InverseTransformPoint values Show computes. The
                // bottom-centre pivot puts the row's base at that point.
                Root.anchorMin = Root.anchorMax = _group.pivot;
                Root.pivot = new Vector2(.5f, 0f);
                // Kept so Show can restore the base size on every layout.
                _fontSize = source.fontSize;

                _content = Child(Root, "Content");
                Text = MakeText(_content, "Caption", source, "");
                _ctrlBox = Child(_content, "CtrlKey");
                _mouseBox = Child(_content, "MouseKey");
                MakeBackground(_ctrlBox);
                MakeBackground(_mouseBox);
                _ctrl = MakeText(_ctrlBox, "Key", source, "Ctrl");
                _mouse = MakeText(_mouseBox, "Key", source, "Mouse-2");
                _plus = MakeText(_content, "Plus", source, "+");
                _ctrl.fontStyle = _mouse.fontStyle = FontStyles.Bold;
                _ctrl.color = _mouse.color = Color.white;

                _line = Child(Root, "GoldSeparator");
                Image line = _line.gameObject.AddComponent<Image>();
                if (_nativeKey != null) line.sprite = _nativeKey.sprite;
                line.color = new Color(1f, .78f, .23f, .48f);
                line.raycastTarget = false;
            }

            /// <summary>
            /// Centred anchors and pivot make each Place position an offset from the parent's
            /// centre.
            /// </summary>
            private static RectTransform Child(RectTransform parent, string name)
            {
                RectTransform child = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
                child.SetParent(parent, false);
                child.anchorMax = child.anchorMin = new Vector2(.5f, .5f);
                child.pivot = new Vector2(.5f, .5f);
                return child;
            }

            private void MakeBackground(RectTransform rt)
            {
                Image image = rt.gameObject.AddComponent<Image>();
                if (_nativeKey != null)
                {
                    image.sprite = _nativeKey.sprite; // Native key token/key-style background.
                    // Nine-slice is used only when the sprite defines borders, so corner art is
                    // not stretched; a borderless sprite is simply stretched.
                    image.type = _nativeKey.sprite.border.sqrMagnitude > 0 ? Image.Type.Sliced : Image.Type.Simple;
                    image.color = _nativeKey.color;
                }
                else image.color = new Color(.035f, .035f, .035f, .9f);
                image.raycastTarget = false;
            }

            /// <summary>
            /// Copies the sample's font, material, size, style and colour, then centres the text
            /// without wrapping and turns off raycasts so clicks pass through.
            /// </summary>
            private static TextMeshProUGUI MakeText(RectTransform parent, string name, TextMeshProUGUI sample, string value)
            {
                TextMeshProUGUI text = Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
                text.font = sample.font; text.fontSharedMaterial = sample.fontSharedMaterial; text.fontSize = sample.fontSize;
                text.fontStyle = sample.fontStyle; text.color = sample.color; text.alignment = TextAlignmentOptions.Center;
                text.raycastTarget = false; text.enableWordWrapping = false; text.text = value;
                return text;
            }
            private static void Place(RectTransform rt, float x, float y, float width, float height) { rt.anchoredPosition = new Vector2(x,y); rt.sizeDelta = new Vector2(width,height); }
            internal void Hide() { if (Root != null) Root.gameObject.SetActive(false); }
            /// <summary>
            /// Hides first because UnityEngine.Object.Destroy only removes the object at the end of
            /// the frame.
            /// </summary>
            internal void Destroy() { if (Root != null) { Hide(); UnityEngine.Object.Destroy(Root.gameObject); } }

            /// <summary>
            /// Finds the left, right and top edges of all active, non-empty native texts in group
            /// space. It centres the row over that span, 5 units above the top and as wide as the
            /// span. The tokens are laid out left to right at their natural width and scaled down
            /// together when they do not fit.
            /// </summary>
            internal void Show(string caption)
            {
                if (Root == null || Text == null) return;
                float left = float.PositiveInfinity, right = float.NegativeInfinity, top = float.NegativeInfinity;
                foreach (TextMeshProUGUI native in _native)
                {
                    if (native == null || !native.gameObject.activeInHierarchy || !native.enabled || string.IsNullOrEmpty(native.text)) continue;
                    native.rectTransform.GetWorldCorners(_corners);
                    foreach (Vector3 world in _corners)
                    {
                        Vector3 local = _group.InverseTransformPoint(world);
                        left = Mathf.Min(left, local.x); right = Mathf.Max(right, local.x); top = Mathf.Max(top, local.y);
                    }
                }
                // No visible native text leaves the bounds infinite, so there is nothing to anchor
                // to.
                if (float.IsInfinity(top)) { Hide(); return; }
                // Assigned only on change so the same caption is not set again on every update.
                if (Text.text != caption) Text.text = caption;
                // The floor of 1 keeps the scale division positive when the span is empty.
                float width = Mathf.Max(1f, right - left);
                float fontSize = _fontSize;
                Text.fontSize = _ctrl.fontSize = _plus.fontSize = _mouse.fontSize = fontSize;
                float captionWidth = Text.GetPreferredValues(caption).x + 4f;
                float ctrlWidth = _ctrl.GetPreferredValues("Ctrl").x + 12f;
                float plusWidth = _plus.GetPreferredValues("+").x + 6f;
                float mouseWidth = _mouse.GetPreferredValues("Mouse-2").x + 12f;
                const float gap = 5f;
                // Four tokens have three gaps of 5 between them.
                float tokenWidth = captionWidth + ctrlWidth + plusWidth + mouseWidth + gap * 3f;
                float tokenHeight = Mathf.Max(22f, fontSize * 1.55f);
                // Shrinks but never enlarges. Example: a span of 200 with tokenWidth 250 gives a
                // scale of 0.8, and token sizes stay in unscaled units inside the scaled content.
                float scale = Mathf.Min(1f, width / tokenWidth);
                Root.anchoredPosition = new Vector2((left + right) * .5f, top + 5f);
                // Example: fontSize 16 gives tokenHeight 24.8, which at scale 0.8 becomes 19.84
                // plus 10 of padding, a height of 29.84.
                Root.sizeDelta = new Vector2(width, tokenHeight * scale + 10f);
                Place(_line, 0f, -Root.sizeDelta.y * .5f + 2f, width, 2f);
                Place(_content, 0f, 3f, tokenWidth, tokenHeight);
                _content.localScale = new Vector3(scale, scale, 1f);
                // x starts at the content's left edge; each centred token goes at x plus half its
                // width, then x moves past it and one gap.
                float x = -tokenWidth * .5f;
                Place(Text.rectTransform, x + captionWidth * .5f, 0f, captionWidth, tokenHeight); x += captionWidth + gap;
                Place(_ctrlBox, x + ctrlWidth * .5f, 0f, ctrlWidth, tokenHeight);
                // The key label fills its box, centred on it.
                Place(_ctrl.rectTransform, 0f, 0f, ctrlWidth, tokenHeight); x += ctrlWidth + gap;
                Place(_plus.rectTransform, x + plusWidth * .5f, 0f, plusWidth, tokenHeight); x += plusWidth + gap;
                Place(_mouseBox, x + mouseWidth * .5f, 0f, mouseWidth, tokenHeight);
                Place(_mouse.rectTransform, 0f, 0f, mouseWidth, tokenHeight);
                if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Runs after the native update so the native groups' active state is already current.
        /// </summary>
        [HarmonyPatch(typeof(KeyHints), "UpdateHints")]
        private static class UpdatePatch { private static void Postfix(KeyHints __instance) => Refresh(__instance); }
        /// <summary>
        /// Runs before the native teardown and destroys the rows only for the KeyHints that owns
        /// them.
        /// </summary>
        [HarmonyPatch(typeof(KeyHints), "OnDestroy")]
        private static class DestroyPatch { private static void Prefix(KeyHints __instance) { if (_owner == __instance) Destroy(); } }
    }
}
