using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static CasPrepared.PixelSkin;

namespace CasPrepared
{
    /// <summary>
    /// The preset button's panel, opened beside the preparation window: a
    /// text field and a save button over the list of saved presets. Each row shows
    /// the preset's name and its cost against the current budget; the action row
    /// loads, overwrites and deletes the selected preset.
    /// Hovering a preset also explains it below the list (count, cost, missing items).
    /// </summary>
    internal static class PresetPanel
    {
        /// <summary>
        /// Must differ from every other GUI.Window id drawn in the same OnGUI, or IMGUI mixes the
        /// two windows' state.
        /// </summary>
        private const int WindowId = 13261290;
        private const string NameControl = "casprep_preset_name";
        /// <summary>
        /// The second click has to land within this many seconds of the first. It is measured in
        /// unscaled time, so pausing or slowing the game does not stretch it.
        /// </summary>
        private const float ConfirmSeconds = 3f;

        private static Vector2 _scroll;
        private static string _name = string.Empty, _message;
        private static bool _messageIsError;
        /// <summary>
        /// Starts large so that rows are drawn in the passes before the first repaint has measured
        /// the real view. After that, every repaint overwrites it.
        /// </summary>
        private static float _viewHeight = 2000f;

        // Destructive clicks ask twice, same as the defaults buttons.
        private static string _confirmKey;
        private static float _confirmUntil;

        private static LoadoutPreset _hovered;       // the preset under the cursor, read by the info line
        private static LoadoutPreset _selected;      // the one single-click pinned for the action buttons
        private static LoadoutPreset _hoveredNext;   // found during the next pass, swapped in when it ends

        private static GUIStyle _priceSource, _priceOk, _priceWarn, _priceDanger;

        public static bool IsOpen { get; private set; }

        /// <summary>True while its name field has keyboard focus, so the window swallows typing.</summary>
        public static bool NameFocused { get; private set; }

        public static Rect Rect { get; private set; }

        public static void Toggle()
        {
            if (IsOpen) { Close(); return; }
            IsOpen = true;
            // Opening starts without a stale message or an armed confirm left from the last time.
            _message = null;
            _confirmKey = null;
        }

        public static void Close()
        {
            IsOpen = false;
            NameFocused = false;
            _confirmKey = null;
            _hoveredNext = null;
            _hovered = null;
        }

        /// <summary>True while the cursor is over the panel; the window swallows scrolling then.</summary>
        public static bool ContainsMouse(Vector2 guiPoint)
        {
            return IsOpen && Rect.Contains(guiPoint);
        }

        /// <summary>
        /// Draws the panel from OnGUI, always after the preparation window so it never
        /// takes focus from it. Closed, it draws nothing at all, not even an area.
        /// </summary>
        public static void Draw(Rect main)
        {
            if (!IsOpen)
            {
                // Cleared here because DrawWindow, which normally sets it, no longer runs;
                // otherwise the window would keep swallowing typing.
                NameFocused = false;
                return;
            }

            var u = Unit;

            // To the right of the preparation window, or the left when that side is full.
            var width = Mathf.Min(18f * u, Screen.width * 0.45f);
            const float Gap = 0.3f;

            var x = main.xMax + Gap * u;
            // Right side first; if that overflows the screen, the left side. For example, with u =
            // 20 the width is min(360, 45% of the screen), so 360 on a 1920-wide screen.
            if (x + width > Screen.width) x = main.x - Gap * u - width;
            // If neither side fits, it is pinned to the right screen edge, even though it then
            // overlaps the preparation window.
            if (x < 0f) x = Screen.width - width;

            Rect = new Rect(x, main.y, width, main.height);

            GUI.Window(WindowId, Rect, DrawWindow, GUIContent.none, Window);
        }

        private static void DrawWindow(int id)
        {
            // Set inside the window function as well, so the styles used here are taken from this
            // skin.
            GUI.skin = Skin;
            var u = Unit;
            EnsureStyles();

            // The hover found during the previous pass is the current one: the layout
            // pass always runs first, and only counts the cursor against its own height.
            if (Event.current.type == EventType.Layout)
            {
                _hovered = _hoveredNext;
                _hoveredNext = null;
            }

            // Lets an armed button lose its red tint once time runs out, even if nobody clicks.
            if (_confirmKey != null && Time.unscaledTime > _confirmUntil) _confirmKey = null;

            // Drop a pinned preset the list no longer has, so its actions never act on a ghost.
            if (_selected != null && !PresetStore.All.Contains(_selected)) _selected = null;

            // Vertical only: a horizontal group here would stretch the scroll view with
            // the wrapping pixel text and squeeze the list into a sliver.
            GUILayout.BeginVertical();

            GUILayout.BeginHorizontal(GUILayout.Height(u * 1.8f));
            GUILayout.Label("PRESETS", Title, GUILayout.ExpandHeight(true));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)))
                Close();
            GUILayout.EndHorizontal();

            DrawNameRow(u);
            DrawList(u);
            DrawActions(u);
            DrawInfo(u);

            GUILayout.EndVertical();

            // Read after the name field has handled this event, so it reflects the focus that
            // event left.
            NameFocused = GUI.GetNameOfFocusedControl() == NameControl;
        }

        // -------------------------------------------------------------------- Name row

        private static void DrawNameRow(float u)
        {
            GUILayout.BeginHorizontal(Inset);

            GUI.SetNextControlName(NameControl);
            // The text field's length cap limits typing; CleanName applies the same cap again to
            // whatever gets through.
            _name = GUILayout.TextField(_name ?? string.Empty, PresetStore.MaxNameLength, Field,
                GUILayout.Height(u * 1.6f), GUILayout.ExpandWidth(true));

            var typed = PresetStore.CleanName(_name);
            var exists = typed.Length > 0 ? PresetStore.Find(typed) : null;
            // Must equal the key Save passes to Confirm, which is the stored name in lower case.
            // Typing "foo" while "Foo" exists gives "save:foo" in both places, so the button turns
            // red when armed.
            var confirm = "save:" + ((exists?.Name) ?? typed).ToLowerInvariant();

            // Needs a name that is non-empty after cleaning, and a loadout selected in the
            // preparation window.
            var enabled = typed.Length > 0 && LoadoutUI.HasSelection;
            if (IconButton(GUILayoutUtility.GetRect(u * 1.6f, u * 1.6f, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)),
                PixelIcons.Icon.Save, enabled, confirm))
                Save(typed, exists);

            GUILayout.EndHorizontal();
        }

        // -------------------------------------------------------------------- List

        private static void DrawList(float u)
        {
            var presets = PresetStore.All;
            // Whole pixels keep every row edge sharp. For example, u = 20 gives 34.
            var rowHeight = Mathf.Round(u * 1.7f);
            var budget = LoadoutClient.Budget;
            var mult = LoadoutClient.Multiplier;

            GUILayout.BeginVertical(Panel, GUILayout.ExpandHeight(true));
            _scroll = GUILayout.BeginScrollView(_scroll, false, true,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);

            if (presets.Count == 0)
            {
                // Vertical groups: a horizontal one would stretch each line across the
                // panel, its default alignment being to centre vertically.
                GUILayout.Label("No presets yet.", Muted);
                GUILayout.Label("Pick items, type a name above and press save.", Small);
            }
            else
            {
                // Rows are laid out and painted directly, so the window stays cheap to
                // draw however many presets the panel holds; rows outside the view are skipped.
                var body = GUILayoutUtility.GetRect(10f, presets.Count * rowHeight,
                    GUILayout.ExpandWidth(true));

                for (var i = 0; i < presets.Count; i++)
                {
                    // One pixel shorter than the pitch, which leaves a gap between rows.
                    var row = new Rect(body.x, body.y + i * rowHeight, body.width, rowHeight - 1f);

                    // Scroll-content coordinates: a row is skipped when it ends above the view or
                    // starts below it.
                    if (row.yMax < _scroll.y || row.y > _scroll.y + _viewHeight) continue;

                    DrawRow(row, presets[i], budget, mult, u);
                }
            }

            GUILayout.EndScrollView();
            // Only the repaint pass reports the real laid-out size; the layout pass gives a
            // placeholder rect.
            if (Event.current.type == EventType.Repaint)
                _viewHeight = GUILayoutUtility.GetLastRect().height;
            GUILayout.EndVertical();
        }

        /// <summary>
        /// One preset: name on the left, its cost against the budget on the right,
        /// scrolling marquee when the name does not fit. Single click selects
        /// it for the action buttons, hovering it explains it below; load, save and
        /// delete sit in the action row so there is only one way to do each.
        /// </summary>
        private static void DrawRow(Rect row, LoadoutPreset preset, int budget, float mult, float u)
        {
            // The mouse position is in the same scroll-content coordinates as the row.
            var hover = row.Contains(Event.current.mousePosition);

            if (hover) _hoveredNext = preset;

            var selected = preset == _selected;

            // The button behind the row only ever sees the full row, so selecting a
            // name that scrolls away under the cursor still cannot miss its clicks.
            if (GUI.Button(row, GUIContent.none, Row) && !selected)
            {
                _selected = preset;
                // Picking another preset disarms any pending confirm.
                _confirmKey = null;
            }

            if (selected && Event.current.type == EventType.Repaint)
                TabActive.Draw(row, false, false, false, false);

            var pad = u * 0.3f;

            // The price keeps the same place whatever the name does.
            var priceWidth = u * 3.4f;
            var price = CostOf(preset, mult, out var missing);
            var priceRect = new Rect(row.xMax - priceWidth - pad, row.y, priceWidth, row.height);

            // Over budget wins over missing items. The asterisk marks item types this host lacks,
            // which matches the note in the info line.
            GUI.Label(priceRect, price + (missing > 0 ? "*" : string.Empty),
                price > budget ? _priceDanger : missing > 0 ? _priceWarn : _priceOk);

            // The name scrolls inside whatever is left of the row.
            var nameRect = new Rect(row.x + pad, row.y, priceRect.x - row.x - pad * 2f, row.height);
            MarqueeLabel(nameRect, preset.Name, selected ? ItemNameAccent : ItemName,
                "p:" + preset.Name, hover);
        }

        // -------------------------------------------------------------------- Actions

        /// <summary>
        /// Load, overwrite and delete, side by side, acting on the pinned preset.
        /// They stay greyed until one is picked; overwrite also needs a loadout
        /// selected in the preparation window, like the save button does.
        /// </summary>
        private static void DrawActions(float u)
        {
            var preset = _selected;
            // Lower case, the same form Save and Delete build their confirm keys from.
            var key = preset?.Name.ToLowerInvariant();
            var h = u * 1.8f;

            GUILayout.BeginHorizontal();

            if (IconButton(GUILayoutUtility.GetRect(u, h, GUILayout.ExpandWidth(true), GUILayout.Height(h)),
                PixelIcons.Icon.Load, preset != null, null))
                Load(preset);

            GUILayout.Space(u * 0.2f);

            if (IconButton(GUILayoutUtility.GetRect(u, h, GUILayout.ExpandWidth(true), GUILayout.Height(h)),
                PixelIcons.Icon.Save, preset != null && LoadoutUI.HasSelection,
                preset == null ? null : "save:" + key))
                Save(preset.Name, preset);

            GUILayout.Space(u * 0.2f);

            if (IconButton(GUILayoutUtility.GetRect(u, h, GUILayout.ExpandWidth(true), GUILayout.Height(h)),
                PixelIcons.Icon.Delete, preset != null, preset == null ? null : "del:" + key))
                Delete(preset);

            GUILayout.EndHorizontal();
        }

        /// <summary>Hovered preset wins, otherwise the pinned one: its size and what its items cost.</summary>
        private static void DrawInfo(float u)
        {
            var preset = _hovered ?? _selected;

            string info;
            if (preset != null)
            {
                // Priceless items in a shared preset stay out of the calculation, but
                // they are named instead of silently going missing at load.
                var cost = CostOf(preset, LoadoutClient.Multiplier, out var missing);

                info = $"{preset.Name}: {preset.Count} items, cost {cost} / {LoadoutClient.Budget}";
                if (missing > 0) info += $"\n* {missing} item type(s) not available here, skipped on load";
            }
            else
            {
                info = "Select a preset. Costs use this host's prices.";
            }

            // Fixed heights keep the panel from jumping when the text goes from one line to two.
            GUILayout.Label(info, Small, GUILayout.Height(u * 2.1f));
            // A single space keeps the line's height when there is no message.
            GUILayout.Label(_message ?? " ", _messageIsError ? Danger : Success,
                GUILayout.Height(u * 1.4f));
        }

        // -------------------------------------------------------------------- Actions

        /// <summary>
        /// Saves under the typed name. With an existing preset of that name the save
        /// button becomes overwrite and asks once first, so it never replaces one by accident.
        /// </summary>
        private static void Save(string name, LoadoutPreset existing)
        {
            // Only overwriting an existing preset asks twice; a new name saves on the first click.
            if (existing != null && !Confirm("save:" + existing.Name.ToLowerInvariant()))
            {
                // Shown in the error colour while the click waits to be repeated.
                Say("Click again to overwrite '" + existing.Name + "'.", true);
                return;
            }

            var error = PresetStore.Save(name, LoadoutUI.SelectionSnapshot());
            if (error != null) { Say(error, true); return; }

            _name = string.Empty;
            // Dropping focus turns NameFocused off, so typing goes back to the game.
            GUI.FocusControl(null);
            // Pins the saved preset. Find cleans the name and matches regardless of case, so the
            // lookup follows the stored spelling.
            _selected = PresetStore.Find(name);
            Say("Saved '" + name + "'.", false);
        }

        private static void Delete(LoadoutPreset preset)
        {
            if (!Confirm("del:" + preset.Name.ToLowerInvariant()))
            {
                Say("Click again to delete '" + preset.Name + "'.", true);
                return;
            }

            var error = PresetStore.Delete(preset);
            // Delete also returns null for a preset that was not in the list; the selection is
            // cleared either way.
            if (error == null && preset == _selected) _selected = null;
            // The removed preset object is still held here, so its name can be reported.
            Say(error ?? "Deleted '" + preset.Name + "'.", error != null);
        }

        /// <summary>
        /// Folds the preset into the loadout next to the current selection, never
        /// over it, and reports the items that could not be taken.
        /// </summary>
        private static void Load(LoadoutPreset preset)
        {
            // Loading disarms any pending overwrite or delete.
            _confirmKey = null;

            var skipped = LoadoutUI.LoadSelection(preset.Items);
            Say(skipped > 0
                ? $"Loaded '{preset.Name}', {skipped} item(s) skipped."
                : "Loaded '" + preset.Name + "'.", skipped > 0);
        }

        /// <summary>First call for a key arms it and asks to click again, the second confirms.</summary>
        private static bool Confirm(string key)
        {
            if (_confirmKey == key && Time.unscaledTime <= _confirmUntil)
            {
                _confirmKey = null;
                return true;
            }

            // Arming a different key replaces the previous one, so at most one action waits at a
            // time.
            _confirmKey = key;
            _confirmUntil = Time.unscaledTime + ConfirmSeconds;
            return false;
        }

        private static void Say(string text, bool error)
        {
            _message = text;
            _messageIsError = error;
        }

        // -------------------------------------------------------------------- Helpers

        /// <summary>
        /// Cost of a preset's items at this host's prices, and how many of its item
        /// types the host does not have. Quantities sum like the loadout does, but
        /// the per-item cap holds too: a stack above it is inventory, not preset data.
        /// </summary>
        private static long CostOf(LoadoutPreset preset, float mult, out int missing)
        {
            long cost = 0;
            missing = 0;

            foreach (var pair in preset.Items)
            {
                if (LoadoutCatalog.TryGet(pair.Key, out var entry))
                    cost += LoadoutCatalog.PriceOf(entry, mult, Math.Min(pair.Value, 50));
                else
                    missing++;
            }

            return cost;
        }

        /// <summary>
        /// Picture button for a panel control, faded when disabled. Some carry an
        /// ask-twice state (save overwrites, delete removes): while one is armed its
        /// own key is drawn red until the click lands.
        /// </summary>
        private static bool IconButton(Rect rect, PixelIcons.Icon icon, bool enabled, string confirmKey)
        {
            var before = GUI.enabled;
            // Nested inside any outer disabled state, and restored afterwards so the following
            // controls are unaffected.
            GUI.enabled = before && enabled;
            var clicked = GUI.Button(rect, GUIContent.none, SmallButton);
            GUI.enabled = before;

            var armed = confirmKey != null && confirmKey == _confirmKey;
            var color = !enabled ? new Color(1f, 1f, 1f, 0.35f)
                : armed ? DangerColor
                : TextColor;

            PixelIcons.Draw(rect, icon, color);

            return clicked && enabled;
        }

        /// <summary>
        /// The item price style's tints for the prices, derived once per
        /// rebuild rather than allocating styles on every layout pass.
        /// </summary>
        private static void EnsureStyles()
        {
            // A reference check: the tints are rebuilt whenever the skin's ItemPrice style is
            // swapped for another object.
            if (_priceSource == ItemPrice && _priceOk != null) return;

            _priceSource = ItemPrice;
            // Copies, so tinting never changes the shared skin style.
            _priceOk = new GUIStyle(_priceSource);
            _priceWarn = Colored(_priceSource, WarningColor);
            _priceDanger = Colored(_priceSource, DangerColor);
        }

        private static GUIStyle Colored(GUIStyle from, Color color)
        {
            var style = new GUIStyle(from);
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = color;
            return style;
        }
    }
}
