/*
 * Draws the loadout shop window and keeps the static pick list (item id to amount, at most 50 per
 * item and 200 in all) that the SPAWN button sends to LoadoutClient.Buy. Draw has to run during
 * OnGUI because it calls GUI.Window. It sizes the window and keeps it on screen, and its callback
 * then lays out the title bar, status strip, catalogue list, selection list, description and
 * footer in that order. Hover targets and scroll-view heights are measured in one pass and used in
 * the next, through static fields that are refreshed on Repaint. RangeTick is a separate call that
 * latches a single distance alert. A Harmony prefix skips PlayerCamera.HandleInput while
 * BlocksGameInput is true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// The loadout shop. A borderless, pixel-art window built from the game's own panel tiles. It drives purely off
    /// the server catalogue and the CasualtiesMP budget.
    /// </summary>
    internal static class LoadoutUI
    {
        /// <summary>
        /// Fixed id passed to GUI.Window so Unity can tell which window is which across frames.
        /// </summary>
        private const int WindowId = 13261289;
        /// <summary>
        /// Name given to the search TextField with SetNextControlName, and compared with
        /// GetNameOfFocusedControl to detect typing.
        /// </summary>
        private const string SearchControl = "casprep_search";
        /// <summary>
        /// Pseudo-group that turns group filtering off. It is always the first tab.
        /// </summary>
        private const string AllGroup = "All";

        /// <summary>
        /// Set by Open and cleared by Close. Draw and BlocksGameInput do nothing while it is false.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>True while a text field owns the keyboard. Read by the input patch.</summary>
        public static bool IsSearchFocused { get { return _searchFocused || PresetPanel.NameFocused; } }

        /// <summary>
        /// Recomputed at the end of every DrawWindow pass. Close clears it so a closed window
        /// cannot keep swallowing input.
        /// </summary>
        private static bool _searchFocused;
        /// <summary>
        /// Screen rectangle of the window. GUI.Window returns it moved by dragging, ClampToScreen
        /// then keeps it on screen, and PlaceWindow resizes it around its centre.
        /// </summary>
        private static Rect _window;
        /// <summary>
        /// False until the first PlaceWindow, which centres the window on the screen.
        /// </summary>
        private static bool _placed;
        /// <summary>
        /// Cache key for _filtered. A null value, set by Open, forces a rebuild on the next draw.
        /// </summary>
        private static string _filterKey;
        private static Vector2 _catalogScroll;
        private static Vector2 _selectedScroll;

        /// <summary>What to spawn: item id to amount.</summary>
        private static readonly Dictionary<string, int> Selected = new Dictionary<string, int>();
        /// <summary>
        /// Catalogue version Selected was last pruned against. The starting -1 makes the first
        /// loaded catalogue trigger a prune.
        /// </summary>
        private static int _prunedVersion = -1;

        private static string _search = string.Empty;
        private static string _group = AllGroup;
        private static string _message;
        /// <summary>
        /// Catalogue rows the current group and search let through, rebuilt only when
        /// RefreshFilter's key changes.
        /// </summary>
        private static List<CatalogEntry> _filtered = new List<CatalogEntry>();
        /// <summary>
        /// _hoveredNext collects the row under the mouse during this pass. On Repaint it becomes
        /// _hovered, which DrawDescription shows.
        /// </summary>
        private static CatalogEntry _hovered, _hoveredNext;

        /// <summary>
        /// These start large, so the first frames draw every row until a Repaint has measured the
        /// real scroll-view heights.
        /// </summary>
        private static float _catalogViewHeight = 2000f, _selectedViewHeight = 2000f;

        /// <summary>
        /// Right-aligned copy of ItemNameAccent used for the "xN" counts. _countSource records the
        /// style it was copied from, so a replaced style causes a rebuild.
        /// </summary>
        private static GUIStyle _countStyle;
        private static GUIStyle _countSource;

        // --- range warning -----------------------------------------------------------------------------

        /// <summary>The warning fires crossing UP through this; re-arms only back DOWN through the lower.</summary>
        private const float RangeWarnFraction = 0.5f, RangeRearmFraction = 0.4f;
        /// <summary>
        /// The strip shows this whenever the fraction is above RangeWarnFraction, whether or not
        /// the alert latch is set.
        /// </summary>
        private const string RangeWarning = "STAY NEAR YOUR SPAWN";

        /// <summary>Set when the warning has fired, cleared when the player is back in. A level latch, not an event
        /// stream: the server keeps re-sending its snapshot while someone else buys, and none of those can raise a
        /// player's distance, so an event would sit armed and announce itself later on a drift of its own.</summary>
        private static bool _rangeWarned;

        /// <summary>
        /// Returns true only while the shop is open and either a text field has focus or the mouse
        /// is over the window or the preset drawer.
        /// </summary>
        public static bool BlocksGameInput
        {
            get
            {
                if (!IsOpen) return false;
                if (IsSearchFocused) return true;
                // Gameplay input (mouse aim, zoom) reads the *window*; only lose it over the real rectangles,
                // which include the docked preset drawer.
                var m = Input.mousePosition;
                // Input.mousePosition counts y from the bottom and GUI rectangles count from the
                // top, so y is flipped before the hit test.
                var mouse = new Vector2(m.x, Screen.height - m.y);
                return _window.Contains(mouse) || PresetPanel.ContainsMouse(mouse);
            }
        }

        /// <summary>
        /// Clearing the filter key makes the catalogue list rebuild on the first draw after
        /// opening.
        /// </summary>
        public static void Open() { IsOpen = true; _message = null; _filterKey = null; }
        /// <summary>
        /// Hover state is dropped so a reopened window does not describe an item from the last
        /// session.
        /// </summary>
        public static void Close() { IsOpen = false; _searchFocused = false; _hoveredNext = null; _hovered = null; }

        /// <summary>Picks cleared. Called when the session ends, so a selection never outlives the bunker.</summary>
        public static void ClearSelection() { Selected.Clear(); }

        public static bool HasSelection { get { return Selected.Count > 0; } }

        /// <summary>
        /// Returns a copy, so the caller can change it without touching the live selection.
        /// </summary>
        public static Dictionary<string, int> SelectionSnapshot() { return new Dictionary<string, int>(Selected); }

        /// <summary>
        /// Takes a saved loadout, clamped to what's still purchasable and to the item cap. Returns how many stacks
        /// were trimmed (unknown item or over a limit), so the caller can say the shopping list is no longer the
        /// one that was saved.
        /// </summary>
        public static int LoadSelection(IEnumerable<KeyValuePair<string, int>> items)
        {
            // Replaces the current picks rather than merging into them.
            Selected.Clear();
            var dropped = 0;
            var total = 0;
            foreach (var kv in items)
            {
                // Zero or negative amounts are skipped and are not counted as trimmed.
                if (kv.Value <= 0) continue;
                CatalogEntry e;
                // Ids the catalogue does not know count as one trimmed stack.
                if (!LoadoutCatalog.TryGet(kv.Key, out e)) { dropped++; continue; }
                // Caps the amount at 50 per item and at what is left of the 200 total. For
                // example, with 190 already taken, a saved 20 becomes min(20, 50, 10) = 10 and
                // counts as trimmed. Once the total reaches 200, later stacks come out as 0, are
                // counted and are skipped.
                var amount = Mathf.Min(kv.Value, 50, 200 - total);
                if (amount < kv.Value) dropped++;
                if (amount <= 0) continue;
                Selected[kv.Key] = amount;
                total += amount;
            }
            // Any earlier error text is cleared so it does not sit under a freshly loaded list.
            _message = null;
            return dropped;
        }

        public static void SetMessage(string message) { _message = message; }

        public static void Draw()
        {
            if (!IsOpen) { return; }

            // Ensure runs first because PlaceWindow reads PixelSkin.Unit.
            PixelSkin.Ensure();
            PlaceWindow();
            // The previous skin is restored in the finally block, so it comes back even if drawing
            // throws.
            var previous = GUI.skin;
            GUI.skin = PixelSkin.Skin;
            try
            {
                // GUI.Window runs DrawWindow as its callback and returns the rectangle, moved if
                // the title strip was dragged.
                _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, PixelSkin.Window);
                _window = ClampToScreen(_window);
                // The preset drawer gets the clamped rectangle so it lines up with where the
                // window actually ends up.
                PresetPanel.Draw(_window);
            }
            finally { GUI.skin = previous; }
        }

        /// <summary>Size follows the panel's unit but never exceeds the screen.</summary>
        private static void PlaceWindow()
        {
            var u = PixelSkin.Unit;
            // The size is 48 by 37 units, capped at the screen size minus a two-unit margin. For
            // example, with u = 20 on an 800x600 screen, w = min(960, 760) = 760 and h = min(740,
            // 560) = 560.
            float w = Mathf.Min(48f * u, Screen.width - 2f * u), h = Mathf.Min(37f * u, Screen.height - 2f * u);
            // The window is re-placed on first use and whenever the target size changes, such as
            // on a resolution or unit change. After the first time it keeps its current centre.
            if (!_placed || !Mathf.Approximately(_window.width, w) || !Mathf.Approximately(_window.height, h))
            {
                var center = _placed ? _window.center : new Vector2(Screen.width / 2f, Screen.height / 2f);
                _window = new Rect(center.x - w / 2f, center.y - h / 2f, w, h);
                _placed = true;
            }
        }

        private static Rect ClampToScreen(Rect r)
        {
            // Keep the whole window on screen so the title bar can always be grabbed.
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            // Max(0, ...) handles a window larger than the screen: it is pinned to 0 instead of
            // Clamp receiving a negative upper bound.
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }

        private static void DrawWindow(int id)
        {
            GUI.skin = PixelSkin.Skin;
            var u = PixelSkin.Unit;
            var budget = LoadoutClient.Budget;
            var mult = LoadoutClient.Multiplier;
            // Cost and count are taken once, before the lists are drawn, so a click later in the
            // same pass shows up in the totals on the next pass.
            var cost = TotalCost(mult);
            var count = Selected.Values.Sum();
            var overBudget = cost > budget;

            // OnGUI is constant where the UI is transient, so the row under the mouse is remembered last frame and
            // the frame it was drawn in is the one that uses it.
            if (Event.current.type == EventType.Repaint) { _hovered = _hoveredNext; _hoveredNext = null; }

            // Title bar, status strip, the two lists side by side, the description and the footer
            // are stacked vertically in this order.
            GUILayout.BeginVertical();
            DrawTitleBar(u);
            DrawStatusStrip(u, mult);
            GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
            DrawCatalog(u, mult);
            GUILayout.Space(u * 0.4f);
            DrawSelection(u, mult, count);
            GUILayout.EndHorizontal();
            DrawDescription(u);
            DrawFooter(u, budget, cost, count, overBudget);
            GUILayout.EndVertical();

            // Checked after the search field has been laid out. BlocksGameInput uses it to keep
            // keys from the game while the user types.
            _searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
            // The drag strip covers the top 2.2 units at any window width. It is called last so
            // the title-bar buttons get mouse events before the drag does.
            GUI.DragWindow(new Rect(0, 0, 10000, u * 2.2f));
        }

        // --- header bars -------------------------------------------------------------------------------

        private static void DrawTitleBar(float u)
        {
            GUILayout.BeginHorizontal(GUILayout.Height(u * 1.8f));
            GUILayout.Label("SUPPLY DROP", PixelSkin.Title, GUILayout.ExpandHeight(true));
            // Shows the currently configured menu key.
            GUILayout.Label("[" + ModConfig.MenuKey.Value + "] toggle menu", PixelSkin.Muted, GUILayout.ExpandHeight(true));
            GUILayout.FlexibleSpace();
            // The arrow and the style show whether the preset drawer is open. Clicking toggles it.
            if (GUILayout.Button((PresetPanel.IsOpen ? "PRESETS <" : "PRESETS >"), PresetPanel.IsOpen ? PixelSkin.TabActive : PixelSkin.SmallButton, GUILayout.Width(u * 6.5f), GUILayout.Height(u * 1.6f)))
                PresetPanel.Toggle();
            GUILayout.Space(u * 0.3f);
            if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)))
                Close();
            GUILayout.EndHorizontal();
        }

        private static void DrawStatusStrip(float u, float mult)
        {
            GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Height(u * 1.7f));
            GUILayout.Label("PRICES", PixelSkin.Muted);
            // The multiplier is shown with up to two decimals in the invariant culture. It is
            // highlighted whenever it differs from 1.
            GUILayout.Label("x" + mult.ToString("0.##", CultureInfo.InvariantCulture),
                Mathf.Approximately(mult, 1f) ? PixelSkin.Label : PixelSkin.Accent);
            GUILayout.Space(u * 1.0f);
            GUILayout.Label("TIME", PixelSkin.Muted);
            if (LoadoutClient.HasTimeLimit)
            {
                var remaining = LoadoutClient.RemainingSeconds;
                var t = TimeSpan.FromSeconds(remaining);
                // Using (int)TotalMinutes lets times over an hour show as minutes, such as 75:00,
                // instead of wrapping. For example, 125 s shows as 02:05. The text turns to the
                // warning style below 60 s and the danger style below 20 s.
                GUILayout.Label(string.Format("{0:00}:{1:00}", (int)t.TotalMinutes, t.Seconds),
                    remaining < 20f ? PixelSkin.Danger : remaining < 60f ? PixelSkin.Warning : PixelSkin.Label);
            }
            else GUILayout.Label("NO LIMIT", PixelSkin.Label);

            GUILayout.Space(u * 1.0f);
            var range = RangeFraction;
            GUILayout.Label("RANGE", PixelSkin.Muted);
            // Distance with one decimal over the maximum. The text is in the warning style above
            // half the range and the danger style above 85%.
            GUILayout.Label(string.Format("{0:0.0}/{1:0}", LoadoutClient.Distance, LoadoutClient.MaxDistance),
                range > 0.85f ? PixelSkin.Danger : range > 0.5f ? PixelSkin.Warning : PixelSkin.Label);
            // Right-aligned so the words show up isolated against the bunker rather than lost among the grey.
            GUILayout.FlexibleSpace();
            if (range > RangeWarnFraction)
                GUILayout.Label(RangeWarning, PixelSkin.Danger);
            GUILayout.EndHorizontal();
        }

        /// <summary>Distance from the spawn as a fraction of the allowed range; 0 when there is no range.</summary>
        private static float RangeFraction
        {
            get
            {
                var max = LoadoutClient.MaxDistance;
                // A maximum of 0 or less means no range, and returning 0 avoids dividing by it.
                return max > 0f ? LoadoutClient.Distance / max : 0f;
            }
        }

        /// <summary>Re-armed only below the lower fraction, so jittering across the line cannot re-fire it.</summary>
        public static void RangeTick()
        {
            // The latch resets while the loadout is unavailable, so the next session can warn
            // again.
            if (!LoadoutClient.IsAvailable) { _rangeWarned = false; return; }
            var range = RangeFraction;
            // Hysteresis, for example with a maximum of 10: the alert fires once on passing 5,
            // stays silent while the distance wanders between 4 and 5.5, and re-arms only below 4.
            if (range < RangeRearmFraction) { _rangeWarned = false; return; }
            if (range <= RangeWarnFraction || _rangeWarned) return;

            _rangeWarned = true;
            // The latch is set even while the menu is open, where the strip already shows the
            // warning, so closing the menu later does not bring up a stale alert.
            if (!IsOpen && PlayerCamera.main != null)
                PlayerCamera.main.DoAlert(string.Format("Stay near your spawn: the loadout menu closes {0:0} tiles away.", LoadoutClient.MaxDistance), false);
        }

        // --- catalogue ---------------------------------------------------------------------------------

        private static void DrawCatalog(float u, float mult)
        {
            // The catalogue takes 56% of the window width. DrawGroupTabs uses the same fraction to
            // decide how many tabs fit in a row.
            GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.Width(_window.width * 0.56f), GUILayout.ExpandHeight(true));

            GUILayout.BeginHorizontal();
            GUILayout.Label("SEARCH", PixelSkin.Muted, GUILayout.Height(u * 1.6f));
            GUI.SetNextControlName(SearchControl);
            // Input is limited to 40 characters. The ?? guards against a null search string.
            _search = GUILayout.TextField(_search ?? string.Empty, 40, PixelSkin.Field, GUILayout.Height(u * 1.6f), GUILayout.ExpandWidth(true));
            if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)))
            {
                _search = string.Empty;
                // Removing focus lets game input through again once the mouse leaves the window.
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();

            DrawGroupTabs(u);
            // Runs after the tabs so a tab clicked in this pass filters the list straight away.
            RefreshFilter();

            // Row height is rounded to whole pixels so row positions do not drift as the index
            // grows.
            var rowHeight = Mathf.Round(u * 1.7f);
            // The vertical scrollbar is always shown and the horizontal one never is.
            _catalogScroll = GUILayout.BeginScrollView(_catalogScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            if (_filtered.Count == 0)
                GUILayout.Label(LoadoutCatalog.Entries.Count == 0 ? "Item list is still loading..." : "No items found.", PixelSkin.Muted);
            else
            {
                // One reserved slab for every row, so off-screen ones can be skipped rather than laid out.
                var slab = GUILayoutUtility.GetRect(10f, _filtered.Count * rowHeight, GUILayout.ExpandWidth(true));
                for (var i = 0; i < _filtered.Count; i++)
                {
                    var row = new Rect(slab.x, slab.y + i * rowHeight, slab.width, rowHeight - 1f);
                    // A row is skipped when it lies outside the visible band. For example, with
                    // rows 34 tall, a scroll of 340, a view 400 high and the slab starting at 0,
                    // rows 10 to 21 are drawn.
                    if (row.yMax < _catalogScroll.y || row.y > _catalogScroll.y + _catalogViewHeight) continue;
                    DrawCatalogRow(row, _filtered[i], mult, u);
                }
            }
            GUILayout.EndScrollView();
            // Measured only on Repaint, because GetLastRect does not give a real rectangle during
            // the Layout event.
            if (Event.current.type == EventType.Repaint)
                _catalogViewHeight = GUILayoutUtility.GetLastRect().height;
            GUILayout.Label("click: +1   shift+click: +5", PixelSkin.Small);

            GUILayout.EndVertical();
        }

        private static void DrawGroupTabs(float u)
        {
            var groups = LoadoutCatalog.Groups;
            // With no groups, no tab bar is drawn and the list is not filtered by group.
            if (groups.Count == 0) return;
            var all = new List<string> { AllGroup };
            all.AddRange(groups);
            // Falls back to All when the chosen group has disappeared from an updated catalogue.
            if (!all.Contains(_group)) _group = AllGroup;

            // Tabs wrap onto as many rows as they need, in the panel's own width: the mod can ship any number of
            // groups, and clipping them would make the rest unreachable.
            var perRow = Mathf.Clamp(Mathf.FloorToInt(_window.width * 0.56f / (u * 5.2f)), 3, all.Count);
            for (var start = 0; start < all.Count; start += perRow)
            {
                GUILayout.BeginHorizontal();
                for (var i = start; i < start + perRow; i++)
                {
                    // Blank fillers pad the last row so its tabs keep the same width as the rows
                    // above.
                    if (i >= all.Count) { GUILayout.Label(GUIContent.none, PixelSkin.TabFiller, GUILayout.Height(u * 1.3f)); continue; }
                    var group = all[i];
                    var active = group == _group;
                    // Clicking the active tab does nothing. Choosing another group resets the
                    // scroll to the top.
                    if (GUILayout.Button(group, active ? PixelSkin.TabActive : PixelSkin.Tab, GUILayout.Height(u * 1.3f)) && !active)
                    { _group = group; _catalogScroll = Vector2.zero; }
                }
                GUILayout.EndHorizontal();
            }
        }

        private static void DrawCatalogRow(Rect row, CatalogEntry entry, float mult, float u)
        {
            int picked;
            // A missing id leaves picked at 0.
            Selected.TryGetValue(entry.Id, out picked);

            // The whole row is one invisible button, drawn first so the icon and text are drawn
            // over it. Shift-click adds 5.
            if (GUI.Button(row, GUIContent.none, PixelSkin.Row))
                Add(entry.Id, Event.current.shift ? 5 : 1);

            // Recorded for the next pass's description. See the hover note in DrawWindow.
            if (row.Contains(Event.current.mousePosition)) _hoveredNext = entry;

            var pad = u * 0.3f;
            var icon = new Rect(row.x + pad, row.y + 2f, row.height - 4f, row.height - 4f);
            PixelSkin.DrawSprite(icon, entry.Icon);

            var priceWidth = u * 4.5f;
            // Name width is what remains after the icon, the price column and the padding. The
            // "c:" and "s:" prefixes keep the same item's keys apart between the two lists.
            PixelSkin.MarqueeLabel(new Rect(icon.xMax + pad, row.y, row.width - icon.width - priceWidth - pad * 4f, row.height),
                entry.Name, picked > 0 ? PixelSkin.ItemNameAccent : PixelSkin.ItemName,
                "c:" + entry.Id, row.Contains(Event.current.mousePosition));

            var price = new Rect(row.xMax - priceWidth - pad, row.y, priceWidth, row.height);
            // Shows the base value times the multiplier for a single item.
            GUI.Label(price, UnitPrice(entry, mult), PixelSkin.ItemPrice);
        }

        // --- selection ---------------------------------------------------------------------------------

        private static void DrawSelection(float u, float mult, int count)
        {
            GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

            GUILayout.BeginHorizontal();
            GUILayout.Label("SELECTED", PixelSkin.Muted, GUILayout.Height(u * 1.6f));
            // Current total of items against the fixed cap of 200.
            GUILayout.Label(count + " / " + 200, PixelSkin.Label, GUILayout.Height(u * 1.6f));
            GUILayout.FlexibleSpace();
            var was = GUI.enabled;
            // CLEAR is disabled when there is nothing to clear. The previous enabled state is put
            // back afterwards.
            GUI.enabled = was && Selected.Count > 0;
            if (GUILayout.Button("CLEAR", PixelSkin.SmallButton, GUILayout.Width(u * 4.5f), GUILayout.Height(u * 1.6f)))
                Selected.Clear();
            GUI.enabled = was;
            GUILayout.EndHorizontal();

            var rowHeight = Mathf.Round(u * 1.7f);
            _selectedScroll = GUILayout.BeginScrollView(_selectedScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            if (Selected.Count == 0)
            {
                GUILayout.Label("Nothing selected yet.", PixelSkin.Muted);
                GUILayout.Label("Pick items on the left. They arrive in a supply crate at your feet.", PixelSkin.Small);
            }
            else
            {
                // Copied to a list because the +/- buttons call Add, which changes Selected while
                // the rows are being walked.
                var rows = Selected.ToList();
                var slab = GUILayoutUtility.GetRect(10f, rows.Count * rowHeight, GUILayout.ExpandWidth(true));
                for (var i = 0; i < rows.Count; i++)
                {
                    CatalogEntry entry;
                    // Ids missing from the catalogue are not drawn, but their slot still takes up
                    // space in the slab.
                    if (!LoadoutCatalog.TryGet(rows[i].Key, out entry)) continue;
                    var row = new Rect(slab.x, slab.y + i * rowHeight, slab.width, rowHeight - 1f);
                    if (row.yMax < _selectedScroll.y || row.y > _selectedScroll.y + _selectedViewHeight) continue;
                    DrawSelectedRow(row, entry, rows[i].Value, mult, u);
                }
            }
            GUILayout.EndScrollView();
            if (Event.current.type == EventType.Repaint)
                _selectedViewHeight = GUILayoutUtility.GetLastRect().height;

            GUILayout.EndVertical();
        }

        private static void DrawSelectedRow(Rect row, CatalogEntry entry, int amount, float mult, float u)
        {
            var hover = row.Contains(Event.current.mousePosition);
            if (hover) _hoveredNext = entry;

            var pad = u * 0.3f;
            // The buttons are square, two pixels shorter than the row.
            var buttonSize = row.height - 2f;
            var plus = new Rect(row.xMax - buttonSize, row.y + 1f, buttonSize, buttonSize);
            var minus = new Rect(plus.x - buttonSize - 2f, row.y + 1f, buttonSize, buttonSize);
            if (GUI.Button(plus, "+", PixelSkin.SmallButton)) Add(entry.Id, Event.current.shift ? 5 : 1);
            if (GUI.Button(minus, "-", PixelSkin.SmallButton)) Add(entry.Id, Event.current.shift ? -5 : -1);

            EnsureCountStyle();
            // The price column is as wide as the text "9999" in the price style.
            var unitWidth = PixelSkin.ItemPrice.CalcSize(new GUIContent("9999")).x;
            var unitPrice = new Rect(minus.x - unitWidth - pad, row.y, unitWidth, row.height);
            // Shows LoadoutCatalog.PriceOf for the picked amount, the same call that TotalCost
            // sums.
            GUI.Label(unitPrice, LoadoutCatalog.PriceOf(entry, mult, amount).ToString(), PixelSkin.ItemPrice);

            // The count column is sized for "x50", the per-item cap, so the largest possible count
            // fits.
            var countWidth = _countStyle.CalcSize(new GUIContent("x" + 50)).x;
            var count = new Rect(unitPrice.x - countWidth, row.y, countWidth, row.height);
            // No count is shown for a single item.
            if (amount > 1) GUI.Label(count, "x" + amount, _countStyle);

            var icon = new Rect(row.x + pad, row.y + 2f, row.height - 4f, row.height - 4f);
            PixelSkin.DrawSprite(icon, entry.Icon);
            // The name fills the space between the icon and the count column.
            PixelSkin.MarqueeLabel(new Rect(icon.xMax + pad, row.y, count.x - icon.xMax - pad * 2f, row.height),
                entry.Name, PixelSkin.ItemName, "s:" + entry.Id, hover);
        }

        /// <summary>
        /// The multiplier is right-aligned against the price, and the price column is sized to `9999`: it must never
        /// be the wider of the two, or the border's fixed margins — which are wider than normal text — overrun it.
        /// </summary>
        private static void EnsureCountStyle()
        {
            // Rebuilt only when missing or when ItemNameAccent has been replaced by a different
            // style object.
            if (_countStyle != null && _countSource == PixelSkin.ItemNameAccent) return;
            _countSource = PixelSkin.ItemNameAccent;
            _countStyle = new GUIStyle(_countSource) { alignment = TextAnchor.MiddleRight };
        }

        // --- info / footer -----------------------------------------------------------------------------

        private static void DrawDescription(float u)
        {
            // Shows the hovered item's name, with ": " and its description appended when it has
            // one.
            var text = _hovered == null ? " "
                : string.IsNullOrEmpty(_hovered.Description) ? _hovered.Name
                : _hovered.Name + ": " + _hovered.Description;

            // A fixed height keeps the footer from jumping as messages and descriptions come and
            // go.
            GUILayout.BeginVertical(GUILayout.Height(u * 3.6f));
            if (!string.IsNullOrEmpty(_message))
                GUILayout.Label(_message, PixelSkin.Danger);
            GUILayout.Label(text, PixelSkin.Small, GUILayout.ExpandHeight(true));
            GUILayout.EndVertical();
        }

        private static void DrawFooter(float u, int budget, long cost, int count, bool overBudget)
        {
            GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Height(u * 3.5f));

            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal();
            GUILayout.Label("BUDGET", PixelSkin.Muted);
            GUILayout.Label(budget.ToString(), PixelSkin.Label);
            GUILayout.Space(u);
            GUILayout.Label("COST", PixelSkin.Muted);
            GUILayout.Label(cost.ToString(), overBudget ? PixelSkin.Danger : PixelSkin.Label);
            GUILayout.Space(u);
            GUILayout.Label(overBudget ? "OVER BUDGET" : "LEFT", overBudget ? PixelSkin.Danger : PixelSkin.Muted);
            // The remaining budget is shown only when the cost fits.
            if (!overBudget) GUILayout.Label((budget - cost).ToString(), PixelSkin.Success);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            PixelSkin.DrawBar(GUILayoutUtility.GetRect(10f, u * 0.9f, GUILayout.ExpandWidth(true)),
                budget > 0 ? (float)cost / budget : cost > 0 ? 1f : 0f, overBudget);
            GUILayout.EndVertical();

            GUILayout.Space(u * 0.5f);

            // SPAWN needs the loadout available, no purchase already pending, at least one item
            // and a cost within budget.
            var canBuy = LoadoutClient.IsAvailable && !LoadoutClient.BuyInFlight && count > 0 && !overBudget;
            var was = GUI.enabled;
            GUI.enabled = was && canBuy;
            if (GUILayout.Button(LoadoutClient.BuyInFlight ? "SPAWNING..." : "SPAWN", PixelSkin.BigButton,
                GUILayout.Width(u * 8f), GUILayout.ExpandHeight(true)))
            {
                _message = null;
                // Sends a copy so later edits do not change the request. The selection itself
                // stays as it is.
                LoadoutClient.Buy(new Dictionary<string, int>(Selected));
            }
            GUI.enabled = was;

            GUILayout.EndHorizontal();
        }

        // --- selection model ---------------------------------------------------------------------------

        private static void Add(string id, int delta)
        {
            int current;
            Selected.TryGetValue(id, out current);
            var total = Selected.Values.Sum();

            if (delta > 0)
            {
                // Only additions are capped, at 50 per item and at what is left of the 200 total.
                // For example, with 48 of this item and 198 in all, shift-click adds min(5, 2, 2)
                // = 2. A result of 0 or less changes nothing.
                delta = Mathf.Min(delta, 50 - current, 200 - total);
                if (delta <= 0) return;
            }

            current += delta;
            // Entries that drop to 0 or below are removed, so Selected never keeps an empty stack
            // and Count means the number of items picked.
            if (current <= 0) Selected.Remove(id);
            else Selected[id] = current;
        }

        private static long TotalCost(float mult)
        {
            // Summed as a long. Ids the catalogue no longer has add nothing.
            var total = 0L;
            foreach (var kv in Selected)
            {
                CatalogEntry entry;
                if (LoadoutCatalog.TryGet(kv.Key, out entry))
                    total += LoadoutCatalog.PriceOf(entry, mult, kv.Value);
            }
            return total;
        }

        /// <summary>Whole points shed cleanly; anything else keeps its decimals rather than losing them.</summary>
        private static string UnitPrice(CatalogEntry entry, float mult)
        {
            // A negative multiplier counts as 0. For example, base 3 at x1.5 gives "4.5", while
            // base 2 at x1.5 gives "3".
            var value = entry.BaseValue * Mathf.Max(0f, mult);
            return Mathf.Approximately(value, Mathf.Round(value))
                ? Mathf.RoundToInt(value).ToString()
                : value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void RefreshFilter()
        {
            var all = LoadoutCatalog.Entries;
            // When the catalogue version changes, picks it no longer offers are removed. This
            // waits for IsLoaded so a half-loaded catalogue does not wipe the selection.
            if (_prunedVersion != LoadoutCatalog.Version && LoadoutCatalog.IsLoaded)
            {
                _prunedVersion = LoadoutCatalog.Version;
                foreach (var id in Selected.Keys.ToList())
                    if (!LoadoutCatalog.TryGet(id, out _)) Selected.Remove(id);
            }

            // The key joins the group, the raw search text, the entry count and the version. A
            // change to any of them rebuilds the list once.
            var key = _group + "\n" + _search + "\n" + all.Count + "\n" + LoadoutCatalog.Version;
            if (_filterKey == key) return;
            _filterKey = key;

            var query = (_search ?? string.Empty).Trim();
            // Filters by group first, then keeps entries whose name, id or group contains the
            // trimmed query, ignoring case.
            _filtered = LoadoutCatalog.Entries
                .Where(e => _group == AllGroup || e.Group == _group)
                .Where(e => query.Length == 0
                            || e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                            || e.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                            || e.Group.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }
    }

    /// <summary>
    /// `PlayerCamera` reads gameplay input every frame, so a window drawn over the top of the game does not stop
    /// it. Gameplay input is simply skipped while the menu owns the cursor.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    internal static class PlayerCamera_HandleInput_LoadoutPatch
    {
        /// <summary>
        /// Returning false skips the original HandleInput for that frame. True lets it run as
        /// usual.
        /// </summary>
        private static bool Prefix() { return !LoadoutUI.BlocksGameInput; }
    }
}
