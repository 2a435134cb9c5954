/*
 * Draws the preset window next to the rules-window rect it is given and turns clicks in it into
 * PresetStore and LoadoutUI calls. Draw places the window, and DrawWindow lays out the title, the
 * name field with its save button, a scrolled list with a price for each row, load/save/delete
 * buttons, and an info and status area. State persists in static fields across frames: the typed
 * name, the scroll offset, the selected and hovered preset, one status message, and a pending
 * confirmation key that makes overwrite and delete need a second click within three seconds. Hover
 * found while drawing is promoted at the next Layout event, so each event of a frame sees the same
 * hovered row.
 */
using System;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// Loadout presets in their own drawer: a window beside the rules window,
    /// the same height, drawn with the same pixel skin and icons.
    /// </summary>
    internal static class PresetPanel
    {
        /// <summary>
        /// A fixed id, so IMGUI keeps treating this as the same window from frame to frame.
        /// </summary>
        private const int WindowId = 13261290;

        /// <summary>
        /// Kept across close and reopen; it is cleared only by a successful save.
        /// </summary>
        private static string _name = string.Empty;
        private static Vector2 _scroll;
        // The list area's height, measured the frame it is drawn: 2000 here is
        // only the FIRST frame's cull window, never a real screen coordinate.
        private static float _viewHeight = 2000f;

        // One status line. Errors and successes are different colours, and a
        // line stays until the next action.
        private static string _message;
        /// <summary>
        /// When true, the line draws in the Danger style. Confirmation prompts are also reported
        /// this way, as a warning.
        /// </summary>
        private static bool _messageIsError;

        // Delete and overwrite take two clicks: the second click within
        // ConfirmSeconds turns them into real ones.
        private const float ConfirmSeconds = 3f;
        /// <summary>
        /// Holds "save:" or "del:" plus the lowercased preset name: a first click on delete for
        /// "Alpha" stores "del:alpha", and only a matching second click goes through.
        /// </summary>
        private static string _confirmKey;
        /// <summary>
        /// Set from unscaled time, so the three-second window ignores game time scaling.
        /// </summary>
        private static float _confirmUntil;

        public static bool IsOpen { get; private set; }
        /// <summary>
        /// Recomputed at the end of each DrawWindow, and cleared whenever the panel is closed or
        /// skipped.
        /// </summary>
        public static bool NameFocused { get; private set; }
        /// <summary>
        /// Set on each Draw; while the panel is closed, ContainsMouse ignores it.
        /// </summary>
        public static Rect Rect { get; private set; }

        /// <summary>
        /// Opening clears the status line and any pending confirmation; the selection and the typed
        /// name survive.
        /// </summary>
        public static void Toggle()
        {
            if (IsOpen) { Close(); return; }
            IsOpen = true;
            _message = null;
            _confirmKey = null;
        }

        /// <summary>
        /// Hover is cleared so that the info line cannot show a stale row after reopening.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            NameFocused = false;
            _confirmKey = null;
            _hoveredNext = null;
            _hovered = null;
        }

        public static bool ContainsMouse(Vector2 guiPoint) => IsOpen && Rect.Contains(guiPoint);

        public static void Draw(Rect main)
        {
            // Clearing focus here means a closed panel never reports a focused name field.
            if (!IsOpen) { NameFocused = false; return; }

            float u = PixelSkin.Unit;
            // The width is the smaller of 20.7 units and 45% of the screen: with a unit of 20 on a
            // 1920-wide screen, min(414, 864) gives 414.
            float width = Mathf.Min(u * 20.7f, Screen.width * 0.45f);
            float gap = u * 0.3f;
            float x = main.xMax + gap;
            // No room to the right of the rules window on this resolution: go
            // to its left rather than off screen.
            if (x + width > Screen.width) x = main.x - gap - width;
            // If the left side does not fit either, the window is pinned to the right edge and may
            // overlap the rules window. For example, on an 800-wide screen with main from 100 to
            // 500, a width of 360 and a gap of 6: 506 + 360 exceeds 800, the left side gives -266,
            // so x becomes 440.
            if (x < 0f) x = Screen.width - width;
            // The panel shares main's top and height, so it lines up with the rules window.
            Rect = new Rect(x, main.y, width, main.height);

            GUI.Window(WindowId, Rect, DrawWindow, GUIContent.none, PixelSkin.Window);
        }

        private static void DrawWindow(int id)
        {
            GUI.skin = PixelSkin.Skin;
            float u = PixelSkin.Unit;
            // Styles must exist before the rows draw prices with them.
            EnsureStyles();

            // OUR Layout events: hover state for the frame's other events.
            if (Event.current.type == EventType.Layout)
            {
                // Hover collected during the previous frame's events becomes this frame's value,
                // and collection starts fresh.
                _hovered = _hoveredNext;
                _hoveredNext = null;
            }
            // An expired confirmation is cleared even without a click, which also drops the armed
            // colour from its button.
            if (_confirmKey != null && Time.unscaledTime > _confirmUntil) _confirmKey = null;
            // A selection that has left the store is cleared by reference, including one whose
            // delete hit a write error.
            if (_selected != null && !PresetStore.All.Contains(_selected)) _selected = null;

            GUILayout.BeginVertical();

            // Title row, with a fixed-size close button.
            GUILayout.BeginHorizontal(GUILayout.Height(u * 1.8f));
            PixelSkin.FitLabel(Text.PresetsTitle, PixelSkin.Title, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)))
                Close();
            GUILayout.EndHorizontal();

            DrawNameRow(u);
            DrawList(u);
            DrawActions(u);
            DrawInfo(u);

            GUILayout.EndVertical();

            // Focus is read after the field has been drawn this pass.
            NameFocused = GUI.GetNameOfFocusedControl() == NameControl;
        }

        private const string NameControl = "casprep_preset_name";

        // The field caps at the store's limit - a field that let you type what
        // SAVE then refuses reads as broken.
        private static void DrawNameRow(float u)
        {
            GUILayout.BeginHorizontal(PixelSkin.Inset);
            GUI.SetNextControlName(NameControl);
            // The cap applies to raw text, and CleanName can shorten it further, for example by
            // collapsing spaces.
            _name = GUILayout.TextField(_name ?? string.Empty, PresetStore.MaxNameLength, PixelSkin.Field,
                GUILayout.Height(u * 1.6f), GUILayout.ExpandWidth(true));

            string clean = PresetStore.CleanName(_name);
            var existing = clean.Length > 0 ? PresetStore.Find(clean) : null;
            // When a stored match exists, the stored name is used, so the key equals the one Save
            // arms. Typing "ALPHA" with "Alpha" stored gives "save:alpha", the same key as the
            // bottom save button for that preset, so arming either one lights both.
            string saveKey = $"save:{(existing?.Name ?? clean).ToLowerInvariant()}";
            // Saving needs both a usable name and a non-empty item selection in LoadoutUI.
            bool canSave = clean.Length > 0 && LoadoutUI.HasSelection;

            var saveRect = GUILayoutUtility.GetRect(u * 1.6f, u * 1.6f, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f));
            // The cleaned name goes to Save, so the stored name and the success message match what
            // is kept.
            if (IconButton(saveRect, PixelIcons.Icon.Save, canSave, saveKey))
                Save(clean, existing);

            GUILayout.EndHorizontal();
        }

        // A plain verticalScrollbar; rows outside the visible height are
        // culled by hand.
        private static void DrawList(float u)
        {
            var presets = PresetStore.All;
            // The row height is rounded to a whole number.
            float rowH = Mathf.Round(u * 1.7f);
            int budget = LoadoutClient.Budget;
            float mult = LoadoutClient.Multiplier;

            GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.ExpandHeight(true));
            // The vertical bar is always shown, and no horizontal bar is drawn.
            _scroll = GUILayout.BeginScrollView(_scroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);

            if (presets.Count == 0)
            {
                GUILayout.Label(Text.NoPresets, PixelSkin.Muted);
                GUILayout.Label(Text.NoPresetsHint, RuleEditor.Wrap(PixelSkin.Small));
            }
            else
            {
                // The full height of all rows is reserved, so the scroll length is right even
                // though only the visible rows draw.
                var rowsRect = GUILayoutUtility.GetRect(10f, presets.Count * rowH, GUILayout.ExpandWidth(true));
                for (int i = 0; i < presets.Count; i++)
                {
                    // Taking 1 off the height leaves a one-pixel gap between rows.
                    var rect = new Rect(rowsRect.x, rowsRect.y + i * rowH, rowsRect.width, rowH - 1f);
                    // Rows are in scroll-content coordinates. With a row height of 34, a scroll of
                    // 100 and a view of 300 (and rows starting at 0), row 2 spans 68 to 101 and
                    // draws, while row 12 starts at 408, past 400, and is skipped.
                    if (rect.yMax < _scroll.y || rect.y > _scroll.y + _viewHeight) continue;
                    DrawRow(rect, presets[i], budget, mult, u);
                }
            }

            GUILayout.EndScrollView();
            // GetLastRect gives real sizes only outside the Layout pass, so the height is measured
            // on Repaint.
            if (Event.current.type == EventType.Repaint)
                _viewHeight = GUILayoutUtility.GetLastRect().height;
            GUILayout.EndVertical();
        }

        private static void DrawRow(Rect row, LoadoutPreset preset, int budget, float mult, float u)
        {
            bool hover = row.Contains(Event.current.mousePosition);
            // Only rows that pass the cull can register hover.
            if (hover) _hoveredNext = preset;
            bool selected = ReferenceEquals(preset, _selected);

            // The row itself is the click target; the selection is what the
            // action buttons below act on.
            if (GUI.Button(row, GUIContent.none, PixelSkin.Row) && !selected)
            {
                // Clicking the row that is already selected does nothing. Picking another row
                // clears any pending confirmation, so a delete armed on one preset cannot be
                // completed on another.
                _selected = preset;
                _confirmKey = null;
            }
            // The highlight is drawn over the row button and only on Repaint.
            if (selected && Event.current.type == EventType.Repaint)
                PixelSkin.TabActive.Draw(row, false, false, false, false);

            float pad = u * 0.3f;
            long cost = CostOf(preset, mult, out int missing);
            float priceW = u * 3.4f;
            var priceRect = new Rect(row.xMax - priceW - pad, row.y, priceW, row.height);
            // Over budget wins over missing items: a cost of 1200 against a budget of 1000 with
            // one missing item shows red.
            var priceStyle = cost > budget ? _priceDanger : missing > 0 ? _priceWarn : _priceOk;
            // The asterisk marks a price that leaves out items the catalog does not know.
            GUI.Label(priceRect, cost + (missing > 0 ? "*" : string.Empty), priceStyle);

            PixelSkin.MarqueeLabel(
                new Rect(row.x + pad, row.y, priceRect.x - row.x - pad * 2f, row.height),
                preset.Name,
                selected ? PixelSkin.ItemNameAccent : PixelSkin.ItemName,
                $"p:{preset.Name}", hover);
        }

        // Load / save / delete act on the selected row.
        private static void DrawActions(float u)
        {
            var sel = _selected;
            // Lowercasing here makes the keys match those Save and Delete build.
            string selKey = sel?.Name.ToLowerInvariant();
            float row = u * 1.8f;
            GUILayout.BeginHorizontal();
            // Load has no confirmation key, so it acts on the first click.
            if (IconButton(GUILayoutUtility.GetRect(u, row, GUILayout.ExpandWidth(true), GUILayout.Height(row)),
                PixelIcons.Icon.Load, sel != null, null))
                Load(sel);
            GUILayout.Space(u * 0.2f);
            // Saving onto the selected preset overwrites it with the current selection, so it goes
            // through the overwrite confirmation.
            if (IconButton(GUILayoutUtility.GetRect(u, row, GUILayout.ExpandWidth(true), GUILayout.Height(row)),
                PixelIcons.Icon.Save, sel != null && LoadoutUI.HasSelection, sel == null ? null : $"save:{selKey}"))
                Save(sel.Name, sel);
            GUILayout.Space(u * 0.2f);
            // Delete carries a confirmation key and needs a second click within the window.
            if (IconButton(GUILayoutUtility.GetRect(u, row, GUILayout.ExpandWidth(true), GUILayout.Height(row)),
                PixelIcons.Icon.Delete, sel != null, sel == null ? null : $"del:{selKey}"))
                Delete(sel);
            GUILayout.EndHorizontal();
        }

        private static void DrawInfo(float u)
        {
            // A hovered row takes precedence over the selection in the info area.
            var preset = _hovered ?? _selected;
            string info;
            if (preset != null)
            {
                long cost = CostOf(preset, LoadoutClient.Multiplier, out int missing);
                info = Text.F(Text.PresetInfo, preset.Name, preset.Count, cost, LoadoutClient.Budget);
                if (missing > 0) info += "\n" + Text.F(Text.PresetMissing, missing);
            }
            else info = Text.PresetSelectHost;
            GUILayout.Label(info, PixelSkin.Small, GUILayout.Height(u * 2.1f));
            // A single space keeps the status line at its height when there is no message.
            GUILayout.Label(_message ?? " ", _messageIsError ? PixelSkin.Danger : PixelSkin.Success,
                GUILayout.Height(u * 1.4f));
        }

        // ----- Actions -----

        private static void Save(string name, LoadoutPreset existing)
        {
            // Only an overwrite needs confirming; a new name saves on the first click, and the
            // first click on an existing name shows the prompt.
            if (existing != null && !Confirm($"save:{existing.Name.ToLowerInvariant()}"))
            {
                Say(Text.F(Text.PresetOverwrite, existing.Name), true);
                return;
            }
            string error = PresetStore.Save(name, LoadoutUI.SelectionSnapshot());
            if (error != null)
            {
                Say(error, true);
                return;
            }
            // The field is cleared and loses focus only after a successful save.
            _name = string.Empty;
            GUI.FocusControl(null);
            // The preset is looked up again, so the stored object becomes selected whether it was
            // new or replaced.
            _selected = PresetStore.Find(name);
            Say(Text.F(Text.PresetSaved, name), false);
        }

        private static void Delete(LoadoutPreset preset)
        {
            if (!Confirm($"del:{preset.Name.ToLowerInvariant()}"))
            {
                Say(Text.F(Text.PresetDelete, preset.Name), true);
                return;
            }
            string error = PresetStore.Delete(preset);
            // If the write fails, the preset has already left the list, and DrawWindow clears the
            // selection on its next pass.
            if (error == null && ReferenceEquals(preset, _selected)) _selected = null;
            Say(error ?? Text.F(Text.PresetDeleted, preset.Name), error != null);
        }

        private static void Load(LoadoutPreset preset)
        {
            // Loading cancels any armed save or delete.
            _confirmKey = null;
            // A result above zero means LoadoutUI skipped some items, and the message is shown in
            // the warning style.
            int skipped = LoadoutUI.LoadSelection(preset.Items);
            Say(skipped > 0 ? Text.F(Text.PresetLoadedSkipped, preset.Name, skipped)
                            : Text.F(Text.PresetLoaded, preset.Name), skipped > 0);
        }

        private static bool Confirm(string key)
        {
            // A second call with the same key inside the window returns true and disarms. A
            // different key re-arms with the new key instead: arming "del:a" and then clicking
            // "del:b" confirms neither.
            if (_confirmKey == key && Time.unscaledTime <= _confirmUntil)
            {
                _confirmKey = null;
                return true;
            }
            _confirmKey = key;
            _confirmUntil = Time.unscaledTime + ConfirmSeconds;
            return false;
        }

        private static void Say(string text, bool error)
        {
            _message = text;
            _messageIsError = error;
        }

        private static long CostOf(LoadoutPreset preset, float mult, out int missing)
        {
            long cost = 0;
            missing = 0;
            foreach (var kv in preset.Items)
            {
                // Items the catalog does not know add to missing and add nothing to the cost.
                if (!LoadoutCatalog.TryGet(kv.Key, out var entry)) { missing++; continue; }
                // Quantities above LoadoutCatalog.MaxPerItem are priced at that cap.
                cost += LoadoutCatalog.PriceOf(entry, mult, Mathf.Min(kv.Value, LoadoutCatalog.MaxPerItem));
            }
            return cost;
        }

        // ----- Chrome: one-action row button -----

        /// <summary>
        /// One flat pixel button carrying an icon, in an EXPLICIT rect: these
        /// buttons have to fill the row, and GUILayout.Button widths are
        /// content-sized under the skin.
        /// </summary>
        private static bool IconButton(Rect rect, PixelIcons.Icon icon, bool enabled, string confirmKey)
        {
            bool prev = GUI.enabled;
            // The button is disabled if either the surrounding GUI state or this call disables it,
            // and the prior state is restored right after.
            GUI.enabled = prev && enabled;
            bool clicked = GUI.Button(rect, GUIContent.none, PixelSkin.SmallButton);
            GUI.enabled = prev;
            // The button shows as armed while its key is the pending confirmation.
            bool armed = confirmKey != null && confirmKey == _confirmKey;
            var color = !enabled ? new Color(1f, 1f, 1f, 0.35f)
                : armed ? PixelSkin.DangerColor : PixelSkin.TextColor;
            // The icon is drawn over the button in the chosen colour: faded when disabled, danger
            // when armed.
            PixelIcons.Draw(rect, icon, color);
            // A disabled button never reports a click.
            return clicked && enabled;
        }

        // ----- Styles -----

        // Rebuilt whenever the skin hands out a different price style instance.
        private static GUIStyle _priceSource;
        /// <summary>
        /// Built from the skin's ItemPrice style: ok keeps its colour, warn and danger recolour it.
        /// </summary>
        private static GUIStyle _priceOk, _priceWarn, _priceDanger;
        // What the pointer covered at the END of the last Layout pass - hover
        // is acted on from the frame's OTHER events.
        private static LoadoutPreset _hovered, _selected;
        /// <summary>
        /// Filled by the rows drawn during this frame's events, and promoted to _hovered at the
        /// next Layout.
        /// </summary>
        private static LoadoutPreset _hoveredNext;

        private static void EnsureStyles()
        {
            var src = PixelSkin.ItemPrice;
            // Styles are rebuilt only on the first call or when the skin hands out a different
            // ItemPrice instance.
            if (ReferenceEquals(src, _priceSource) && _priceOk != null) return;
            _priceSource = src;
            // A copy, so that the skin's shared style is never changed.
            _priceOk = new GUIStyle(src);
            _priceWarn = Colored(src, PixelSkin.WarningColor);
            _priceDanger = Colored(src, PixelSkin.DangerColor);
        }

        private static GUIStyle Colored(GUIStyle from, Color color)
        {
            var st = new GUIStyle(from);
            // All four states are set, so hovering or pressing a price does not bring back the
            // original colour.
            st.normal.textColor = st.hover.textColor = st.active.textColor = st.focused.textColor = color;
            return st;
        }
    }
}
