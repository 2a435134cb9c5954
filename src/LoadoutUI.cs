/*
 * Keeps a selection of catalogue item ids and counts, prices it with the client multiplier against
 * the budget, and hands a copy to LoadoutClient.Buy. Draw runs the window on each IMGUI event: it
 * drops any pending keyboard focus, places and clamps the window, draws the body through
 * DrawWindow, then anchors PresetPanel and RulesLibrary to the clamped rect. Selected is the
 * shared state: Add and LoadSelection cap it, RefreshFilter prunes ids the catalogue no longer
 * has, and the footer hands out copies of it. Hover is double-buffered: rows write _hoveredNext
 * and each Repaint promotes it to _hovered for the description line. RangeTick is a separate check
 * that raises a one-shot range alert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CasPrepared
{
	internal static class LoadoutUI
	{
		/// <summary>
		/// GUI.Window identifies the window by this id across events, so it has to stay distinct
		/// from other windows' ids.
		/// </summary>
		private const int WindowId = 13261289;
		/// <summary>
		/// Name given to the search TextField and compared with GetNameOfFocusedControl to tell
		/// whether typing is going into search.
		/// </summary>
		private const string SearchControl = "casprep_search";
		/// <summary>
		/// Pseudo-group prepended to the tabs that means no group filter; RefreshFilter and
		/// RuleEditor.EntriesOf both compare against it.
		/// </summary>
		private const string AllGroup = "All";

		/// <summary>
		/// Item id to count, holding only positive counts, since Add removes entries at zero and
		/// LoadSelection skips non-positive ones; their sum is kept within MaxTotalItems.
		/// </summary>
		private static readonly Dictionary<string, int> Selected = new Dictionary<string, int>();

		public static bool IsOpen { get; private set; }

		/// <summary>
		/// True only while the window is open and one of its four text fields holds focus;
		/// BlocksGameInput then blocks input wherever the mouse is.
		/// </summary>
		public static bool IsSearchFocused
		{
			get { return IsOpen && (_searchFocused || PresetPanel.NameFocused || RuleEditor.PriceFocused || RulesLibrary.NameFocused); }
		}

		public static bool BlocksGameInput
		{
			get
			{
				if (!IsOpen) return false;
				if (IsSearchFocused) return true;

				Vector3 mouse = Input.mousePosition;
				// Input has its origin at the bottom left and GUI at the top left, so y is
				// flipped: on a 1080-high screen, mouse y 100 becomes GUI y 980.
				Vector2 inGui = new Vector2(mouse.x, Screen.height - mouse.y);
				return _window.Contains(inGui) || PresetPanel.ContainsMouse(inGui) || RulesLibrary.ContainsMouse(inGui);
			}
		}

		public static void Open()
		{
			IsOpen = true;
			_message = null;
			// A null key never equals a built one, so RefreshFilter rebuilds the list on the next
			// draw.
			_filterKey = null;
		}

		public static void OpenEditor()
		{
			Open();
			// The check keeps an already active editor from being toggled by reopening.
			if (!RuleEditor.Active) RuleEditor.Toggle();
		}

		public static void Close()
		{
			// Set only when closing an open window; Draw handles it before its IsOpen check, so
			// focus is released on the first pass after closing.
			if (IsOpen) _dropFocus = true;
			IsOpen = false;
			RuleEditor.Close();
			_searchFocused = false;
			_hoveredNext = null;
			_hovered = null;
		}

		public static void ClearSelection() { Selected.Clear(); }

		public static bool HasSelection { get { return Selected.Count > 0; } }

		public static Dictionary<string, int> SelectionSnapshot()
		{
			return new Dictionary<string, int>(Selected);
		}

		// Returns how many entries could not be taken over.
		public static int LoadSelection(IEnumerable<KeyValuePair<string, int>> items)
		{
			Selected.Clear();
			int rejected = 0;
			int total = 0;
			foreach (KeyValuePair<string, int> item in items)
			{
				if (item.Value <= 0) continue;

				CatalogEntry entry;
				if (!LoadoutCatalog.TryGet(item.Key, out entry)) { rejected++; continue; }

				int take = Mathf.Min(item.Value, LoadoutCatalog.MaxPerItem, LoadoutCatalog.MaxTotalItems - total);
				if (take < item.Value) rejected++;
				if (take <= 0) continue;

				Selected[item.Key] = take;
				total += take;
			}
			// Clears any earlier warning so it does not linger over the newly loaded selection.
			_message = null;
			return rejected;
		}

		// For toasts that outlive closing the window (preset saved / loaded).
		public static void SetMessage(string message) { _message = message; }

		public static void Draw()
		{
			// Runs before the IsOpen check because Close has already cleared IsOpen by the time
			// focus must be dropped.
			if (_dropFocus)
			{
				_dropFocus = false;
				_searchFocused = false;
				GUIUtility.keyboardControl = 0;
				GUI.UnfocusWindow();
			}
			if (!IsOpen) return;

			PixelSkin.Ensure();
			PlaceWindow();

			// The skin is restored in finally so an exception cannot leave this skin on GUI drawn
			// later in the same pass.
			GUISkin saved = GUI.skin;
			GUI.skin = PixelSkin.Skin;
			try
			{
				// GUI.Window returns the rect moved by dragging; clamping afterwards keeps it on
				// screen, and the panels take the clamped rect so they stay attached.
				_window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, PixelSkin.Window);
				_window = ClampToScreen(_window);
				PresetPanel.Draw(_window);
				RulesLibrary.Draw(_window);
			}
			finally
			{
				GUI.skin = saved;
			}
		}

		// Recentres only when its own size changes, so the player can drag it and keep the place.
		private static void PlaceWindow()
		{
			// Capped at 55 by 37 units, leaving one unit of margin per side on small screens: with
			// Unit 20 on a 1000-wide screen, width is min(1100, 960) = 960.
			float u = PixelSkin.Unit;
			float width = Mathf.Min(55f * u, Screen.width - 2f * u);
			float height = Mathf.Min(37f * u, Screen.height - 2f * u);
			if (!_placed || !Mathf.Approximately(_window.width, width) || !Mathf.Approximately(_window.height, height))
			{
				Vector2 center = _placed ? _window.center : new Vector2(Screen.width / 2f, Screen.height / 2f);
				_window = new Rect(center.x - width / 2f, center.y - height / 2f, width, height);
				_placed = true;
			}
		}

		private static Rect ClampToScreen(Rect r)
		{
			// When the window is wider than the screen, Max(0, ...) pins x to 0 instead of giving
			// Clamp an inverted range.
			r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
			r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
			return r;
		}

		private static void DrawWindow(int id)
		{
			GUI.skin = PixelSkin.Skin;
			float u = PixelSkin.Unit;

			int budget = LoadoutClient.Budget;
			float mult = LoadoutClient.Multiplier;
			// Summed as long and compared with the int budget; entries missing from the catalogue
			// add nothing.
			long cost = TotalCost(mult);
			int count = Selected.Values.Sum();
			bool overBudget = cost > budget;

			// Rows write _hoveredNext during every event; promoting it only on Repaint and then
			// clearing it means a pointer over no row yields null and a blank description.
			if (Event.current.type == EventType.Repaint)
			{
				_hovered = _hoveredNext;
				_hoveredNext = null;
			}

			GUILayout.BeginVertical();

			DrawTitleBar(u);
			DrawStatusStrip(u, mult);

			GUILayout.BeginHorizontal(GUILayout.ExpandHeight(true));
			DrawCatalog(u, mult);
			GUILayout.Space(u * 0.4f);
			if (RuleEditor.Active) RuleEditor.DrawPanel(u, RightPanelWidth(u));
			else DrawSelection(u, mult, count);
			GUILayout.EndHorizontal();

			DrawDescription(u);
			if (RuleEditor.Active) RuleEditor.DrawFooter(u);
			else DrawFooter(u, budget, cost, count, overBudget);

			GUILayout.EndVertical();

			// Read after all controls are drawn, so it reflects focus as of this event.
			_searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;

			// Only the title strip drags the window; dragging a row should not move it.
			GUI.DragWindow(new Rect(0f, 0f, 10000f, u * 2.2f));
		}

		private static float InnerWidth
		{
			get { return _window.width - PixelSkin.Window.padding.horizontal; }
		}

		private static float RightPanelWidth(float u)
		{
			// Inner width minus the catalogue's 56 percent, the gap and both panels' margins,
			// floored at 6 units: window 1100, u 20, padding 20, zero margins gives 1080 - 616 - 8
			// - 2 = 454.
			return Mathf.Max(u * 6f, InnerWidth - _window.width * 0.56f - u * 0.4f - PixelSkin.Panel.margin.horizontal * 2f - 2f);
		}

		private static void DrawTitleBar(float u)
		{
			bool edit = RuleEditor.CanEdit;
			// Widths of the right-hand buttons, their spacing and 24 pixels of slack; each
			// FitLabel's returned width is subtracted from room, and later labels are shown only
			// while more than a unit remains.
			float fixedWidth = (edit ? u * 6f + u * 0.3f : 0f) + u * 6.5f + u * 0.3f + u * 1.6f + 24f;
			float room = Mathf.Max(u * 4f, InnerWidth - fixedWidth);

			GUILayout.BeginHorizontal(GUILayout.Height(u * 1.8f));
			room -= PixelSkin.FitLabel(RuleEditor.Active ? Text.TitleItemList : Text.TitleSupplyDrop, PixelSkin.Title, room, GUILayout.ExpandHeight(true));
			if (!RuleEditor.Active && LoadoutClient.IsRepeat && room > u)
			{
				room -= PixelSkin.FitLabel(Text.TagRepeat, PixelSkin.Accent, room, GUILayout.ExpandHeight(true));
			}
			if (room > u)
			{
				PixelSkin.FitLabel(Text.F(Text.ToggleHint, ModConfig.MenuKey.Value), PixelSkin.Muted, room, GUILayout.ExpandHeight(true));
			}
			GUILayout.FlexibleSpace();

			if (edit)
			{
				if (PixelSkin.FitButton(RuleEditor.Active ? Text.EditClose : Text.EditOpen, RuleEditor.Active ? PixelSkin.TabActive : PixelSkin.SmallButton, GUILayout.Width(u * 6f), GUILayout.Height(u * 1.6f)))
				{
					RuleEditor.Toggle();
					// The list source switches between catalogue and editor entries, so the filter
					// is forced to rebuild and the scroll resets.
					_filterKey = null;
					_catalogScroll = Vector2.zero;
				}
				GUILayout.Space(u * 0.3f);
			}
			if (PixelSkin.FitButton(PresetPanel.IsOpen ? Text.PresetsClose : Text.PresetsOpen, PresetPanel.IsOpen ? PixelSkin.TabActive : PixelSkin.SmallButton, GUILayout.Width(u * 6.5f), GUILayout.Height(u * 1.6f)))
			{
				PresetPanel.Toggle();
			}
			GUILayout.Space(u * 0.3f);
			if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f))) Close();
			GUILayout.EndHorizontal();
		}

		private static void DrawStatusStrip(float u, float mult)
		{
			GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Height(u * 1.7f));
			GUILayoutOption width = GUILayout.ExpandWidth(false);

			GUILayout.Label(Text.Prices, PixelSkin.Muted, width);
			// Invariant, up to two decimals: 1.25 gives "x1.25", 1.5 gives "x1.5"; any value other
			// than 1 uses the accent style.
			GUILayout.Label("x" + mult.ToString("0.##", CultureInfo.InvariantCulture), Mathf.Approximately(mult, 1f) ? PixelSkin.Label : PixelSkin.Accent, width);

			GUILayout.Space(u);
			GUILayout.Label(Text.Time, PixelSkin.Muted, width);
			if (LoadoutClient.HasTimeLimit)
			{
				float left = LoadoutClient.RemainingSeconds;
				TimeSpan span = TimeSpan.FromSeconds(left);
				// Minutes come from TotalMinutes, so 75 minutes shows 75:00 rather than wrapping;
				// 90.5 seconds shows 01:30. Under 60 seconds it turns to warning, under 20 to
				// danger.
				GUILayout.Label(string.Format("{0:00}:{1:00}", (int)span.TotalMinutes, span.Seconds), left < 20f ? PixelSkin.Danger : left < 60f ? PixelSkin.Warning : PixelSkin.Label, width);
			}
			else
			{
				GUILayout.Label(Text.NoLimit, PixelSkin.Label, width);
			}

			GUILayout.Space(u);
			// Above 0.85 the reading is danger and above 0.5 warning; the banner also appears past
			// half range.
			float fraction = RangeFraction;
			GUILayout.Label(Text.Range, PixelSkin.Muted, width);
			GUILayout.Label(string.Format("{0:0.0}/{1:0}", LoadoutClient.Distance, LoadoutClient.MaxDistance),
				fraction > 0.85f ? PixelSkin.Danger : fraction > 0.5f ? PixelSkin.Warning : PixelSkin.Label, width);

			GUILayout.Space(u);
			if (fraction > 0.5f) PixelSkin.FitLabel(Text.RangeWarning, PixelSkin.Danger, GUILayout.ExpandWidth(true));
			else GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
		}

		private const float RangeWarnFraction = 0.5f;
		// Hysteresis: must come back inside this before it can warn again, so sitting
		// right on the half-way line does not fire on every step.
		private const float RangeRearmFraction = 0.4f;
		private static bool _rangeWarned;

		private static float RangeFraction
		{
			get
			{
				float max = LoadoutClient.MaxDistance;
				// A non-positive maximum gives 0, avoiding a division by zero and suppressing all
				// range warnings.
				return max > 0f ? LoadoutClient.Distance / max : 0f;
			}
		}

		// Alerts once as the player passes the half-way point. Skipped while the window is open.
		public static void RangeTick()
		{
			if (!LoadoutClient.IsAvailable) { _rangeWarned = false; return; }

			float fraction = RangeFraction;
			if (fraction < RangeRearmFraction) { _rangeWarned = false; return; }
			if (fraction <= RangeWarnFraction || _rangeWarned) return;

			_rangeWarned = true;
			if (!IsOpen && PlayerCamera.main != null)
			{
				PlayerCamera.main.DoAlert(Text.F(Text.RangeAlert, LoadoutClient.MaxDistance.ToString("0", System.Globalization.CultureInfo.InvariantCulture)), false);
			}
		}

		private static void DrawCatalog(float u, float mult)
		{
			GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.Width(_window.width * 0.56f), GUILayout.ExpandHeight(true));

			GUILayout.BeginHorizontal();
			PixelSkin.FitLabel(Text.Search, PixelSkin.Muted, _window.width * 0.2f, GUILayout.Height(u * 1.6f));
			GUI.SetNextControlName(SearchControl);
			// Input is capped at 40 characters, and a null field is drawn as empty.
			_search = GUILayout.TextField(_search ?? string.Empty, 40, PixelSkin.Field, GUILayout.Height(u * 1.6f), GUILayout.ExpandWidth(true));
			if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f)))
			{
				_search = string.Empty;
				// Focus is dropped so the cleared field does not keep taking keystrokes.
				GUI.FocusControl(null);
			}
			GUILayout.EndHorizontal();

			DrawGroupTabs(u);
			// Called after the tabs so a tab clicked in this event filters the list at once.
			RefreshFilter();

			// A fixed row height lets the list be clipped rather than laid out row by row.
			float rowHeight = Mathf.Round(u * 1.7f);

			// Vertical bar always shown, no horizontal bar, no background styles.
			_catalogScroll = GUILayout.BeginScrollView(_catalogScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
			if (_filtered.Count == 0)
			{
				GUILayout.Label(!LoadoutCatalog.IsLoaded ? Text.Loading : (!RuleEditor.Active && LoadoutCatalog.Entries.Count == 0 ? Text.NothingToChoose : Text.NoItemsFound),
					RuleEditor.Wrap(PixelSkin.Muted));
			}
			else
			{
				// One rect is reserved for all rows, and rows are then placed by hand inside it.
				Rect area = GUILayoutUtility.GetRect(10f, _filtered.Count * rowHeight, GUILayout.ExpandWidth(true));
				for (int i = 0; i < _filtered.Count; i++)
				{
					Rect row = new Rect(area.x, area.y + i * rowHeight, area.width, rowHeight - 1f);
					// Rows wholly outside the visible band are skipped; the view height comes from
					// the last Repaint and starts at 2000 so the first frames draw generously.
					if (row.yMax < _catalogScroll.y || row.y > _catalogScroll.y + _catalogViewHeight) continue;

					if (row.Contains(Event.current.mousePosition)) _hoveredNext = _filtered[i];
					if (RuleEditor.Active) RuleEditor.DrawCatalogRow(row, _filtered[i], mult, u);
					else DrawCatalogRow(row, _filtered[i], mult, u);
				}
			}
			GUILayout.EndScrollView();
			if (Event.current.type == EventType.Repaint)
			{
				// After EndScrollView, GetLastRect is the scroll view itself, and its size is only
				// valid on Repaint.
				_catalogViewHeight = GUILayoutUtility.GetLastRect().height;
			}

			GUILayout.Label(RuleEditor.Active ? Text.EditHint : Text.BuyHint, PixelSkin.Small);
			GUILayout.EndVertical();
		}

		private static void DrawGroupTabs(float u)
		{
			List<string> core = RuleEditor.Active ? RuleEditor.Groups.ToList() : LoadoutCatalog.Groups.ToList();
			if (core.Count == 0) return;
			List<string> groups = new List<string> { AllGroup };
			groups.AddRange(core);
			// Falls back to All when the chosen group has vanished from the list.
			if (!groups.Contains(_group)) _group = AllGroup;

			// How many 5.2-unit tabs fit across the catalogue, at least 3: window 1100, u 20 gives
			// floor(616 / 104) = 5, so eight tabs make rows of 5 and 3.
			int perRow = Mathf.Clamp(Mathf.FloorToInt(_window.width * 0.56f / (u * 5.2f)), 3, groups.Count);
			for (int start = 0; start < groups.Count; start += perRow)
			{
				GUILayout.BeginHorizontal();
				for (int i = start; i < start + perRow; i++)
				{
					if (i >= groups.Count)
					{
						// Fillers pad the last row so its tabs keep the width of those above.
						GUILayout.Label(GUIContent.none, PixelSkin.TabFiller, GUILayout.Height(u * 1.3f));
						continue;
					}
					bool active = groups[i] == _group;
					// Clicking the active tab changes nothing, so its scroll position survives.
					if (PixelSkin.FitButton(GroupLabel(groups[i]), active ? PixelSkin.TabActive : PixelSkin.Tab, GUILayout.Height(u * 1.3f)) && !active)
					{
						_group = groups[i];
						_catalogScroll = Vector2.zero;
					}
				}
				GUILayout.EndHorizontal();
			}
		}

		private static string GroupLabel(string group)
		{
			if (group == AllGroup) return Text.GroupAll;
			// This one literal group name has its own label; every other group goes through
			// Text.Group.
			if (group == "Not sold") return Text.GroupNotSold;
			return Text.Group(group);
		}

		private static void DrawCatalogRow(Rect row, CatalogEntry entry, float mult, float u)
		{
			int held;
			// held stays 0 for items not selected.
			Selected.TryGetValue(entry.Id, out held);

			// A background button makes the whole wide row clickable the way the
			// widgets are, instead of only the icon and the name.
			if (GUI.Button(row, GUIContent.none, PixelSkin.Row)) Add(entry.Id, Event.current.shift ? 5 : 1);
			if (row.Contains(Event.current.mousePosition)) _hoveredNext = entry;

			float gap = u * 0.3f;
			Rect icon = new Rect(row.x + gap, row.y + 2f, row.height - 4f, row.height - 4f);
			PixelSkin.DrawSprite(icon, entry.Icon);

			float priceWidth = u * 4.5f;
			Rect nameArea = new Rect(icon.xMax + gap, row.y, row.width - icon.width - priceWidth - gap * 4f, row.height);
			// The "c:" and "s:" key prefixes keep an item's catalogue and selection labels tracked
			// apart.
			PixelSkin.MarqueeLabel(nameArea, entry.Name, held > 0 ? PixelSkin.ItemNameAccent : PixelSkin.ItemName, "c:" + entry.Id, row.Contains(Event.current.mousePosition));

			GUI.Label(new Rect(row.xMax - priceWidth - gap, row.y, priceWidth, row.height), UnitPrice(entry, mult), PixelSkin.ItemPrice);
		}

		private static void DrawSelection(float u, float mult, int count)
		{
			GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));

			GUILayout.BeginHorizontal();
			string countText = count + " / " + LoadoutCatalog.MaxTotalItems;
			// Room for the header is what remains after the Clear button, the measured count text
			// and 16 pixels of slack.
			float headerRoom = RightPanelWidth(u) - PixelSkin.Panel.padding.horizontal - u * 4.5f - PixelSkin.TextWidth(PixelSkin.Label, countText) - 16f;
			PixelSkin.FitLabel(Text.SelectedHeader, PixelSkin.Muted, headerRoom, GUILayout.Height(u * 1.6f));
			GUILayout.Label(countText, PixelSkin.Label, GUILayout.Height(u * 1.6f));
			GUILayout.FlexibleSpace();
			bool was = GUI.enabled;
			// Clear is disabled when nothing is picked; the previous enabled state is restored, so
			// an outer disabled state is not overridden.
			GUI.enabled = was && Selected.Count > 0;
			if (PixelSkin.FitButton(Text.Clear, PixelSkin.SmallButton, GUILayout.Width(u * 4.5f), GUILayout.Height(u * 1.6f))) Selected.Clear();
			GUI.enabled = was;
			GUILayout.EndHorizontal();

			// A fixed row height lets the list be clipped rather than laid out row by row.
			float rowHeight = Mathf.Round(u * 1.7f);

			_selectedScroll = GUILayout.BeginScrollView(_selectedScroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
			if (Selected.Count == 0)
			{
				GUILayout.Label(Text.NothingSelected, PixelSkin.Muted);
				GUILayout.Label(Text.PickHint, RuleEditor.Wrap(PixelSkin.Small));
			}
			else
			{
				// Snapshotted: a row's +/- buttons write Selected through Add.
				List<KeyValuePair<string, int>> picked = Selected.ToList();
				Rect area = GUILayoutUtility.GetRect(10f, picked.Count * rowHeight, GUILayout.ExpandWidth(true));
				for (int i = 0; i < picked.Count; i++)
				{
					CatalogEntry entry;
					if (!LoadoutCatalog.TryGet(picked[i].Key, out entry)) continue;

					Rect row = new Rect(area.x, area.y + i * rowHeight, area.width, rowHeight - 1f);
					// Same culling as the catalogue, using this list's own scroll and measured
					// height.
					if (row.yMax < _selectedScroll.y || row.y > _selectedScroll.y + _selectedViewHeight) continue;
					DrawSelectedRow(row, entry, picked[i].Value, mult, u);
				}
			}
			GUILayout.EndScrollView();
			if (Event.current.type == EventType.Repaint)
			{
				_selectedViewHeight = GUILayoutUtility.GetLastRect().height;
			}

			GUILayout.EndVertical();
		}

		private static void DrawSelectedRow(Rect row, CatalogEntry entry, int amount, float mult, float u)
		{
			bool mouseOver = row.Contains(Event.current.mousePosition);
			if (mouseOver) _hoveredNext = entry;

			float gap = u * 0.3f;
			float cell = row.height - 2f;
			// Square buttons of row height minus 2 at the right edge, with minus 2 pixels left of
			// plus.
			Rect plus = new Rect(row.xMax - cell, row.y + 1f, cell, cell);
			Rect minus = new Rect(plus.x - cell - 2f, row.y + 1f, cell, cell);
			if (GUI.Button(plus, "+", PixelSkin.SmallButton)) Add(entry.Id, Event.current.shift ? 5 : 1);
			// Removal has no floor in Add: held 3 with shift-minus gives -2 and the entry is
			// removed.
			if (GUI.Button(minus, "-", PixelSkin.SmallButton)) Add(entry.Id, Event.current.shift ? -5 : -1);

			EnsureCountStyle();

			// Price and count columns are measured from their widest glyphs; the count
			// is drawn in the accent colour.
			float pw = PixelSkin.ItemPrice.CalcSize(new GUIContent("9999")).x;
			Rect pr = new Rect(minus.x - pw - gap, row.y, pw, row.height);
			// Shows the price for the whole amount, not the unit price.
			GUI.Label(pr, LoadoutCatalog.PriceOf(entry, mult, amount).ToString(), PixelSkin.ItemPrice);

			// Column sized for the largest count; the label only appears above 1.
			float cw = _countStyle.CalcSize(new GUIContent("x" + LoadoutCatalog.MaxPerItem)).x;
			Rect cr = new Rect(pr.x - cw, row.y, cw, row.height);
			if (amount > 1) GUI.Label(cr, "x" + amount, _countStyle);

			Rect icon = new Rect(row.x + gap, row.y + 2f, row.height - 4f, row.height - 4f);
			PixelSkin.DrawSprite(icon, entry.Icon);
			PixelSkin.MarqueeLabel(new Rect(icon.xMax + gap, row.y, cr.x - icon.xMax - gap * 2f, row.height), entry.Name, PixelSkin.ItemName, "s:" + entry.Id, mouseOver);
		}

		private static GUIStyle _countStyle;
		private static GUIStyle _countSource;

		private static void EnsureCountStyle()
		{
			// The copy is rebuilt whenever PixelSkin.ItemNameAccent is a different instance,
			// keeping its look but aligning right.
			if (_countStyle != null && _countSource == PixelSkin.ItemNameAccent) return;
			_countSource = PixelSkin.ItemNameAccent;
			_countStyle = new GUIStyle(_countSource) { alignment = TextAnchor.MiddleRight };
		}

		private static void DrawDescription(float u)
		{
			// A space, not empty: GUILayout.Label collapses an empty line, so the
			// window would grow by one grid row every time the cursor entered it.
			string line = _hovered == null
				? " "
				: (string.IsNullOrEmpty(_hovered.Description) ? _hovered.Name : _hovered.Name + ": " + _hovered.Description);
			GUILayout.BeginVertical(GUILayout.Height(u * 3.6f));
			// Messages appear in the danger style above the hover line within the fixed 3.6-unit
			// block.
			if (!string.IsNullOrEmpty(_message)) GUILayout.Label(_message, PixelSkin.Danger);
			GUILayout.Label(line, PixelSkin.Small, GUILayout.ExpandHeight(true));
			GUILayout.EndVertical();
		}

		private static void DrawFooter(float u, int budget, long cost, int count, bool overBudget)
		{
			GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Height(u * 3.5f));
			GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
			GUILayout.BeginHorizontal();
			GUILayout.Label(Text.Budget, PixelSkin.Muted);
			GUILayout.Label(budget.ToString(), PixelSkin.Label);
			GUILayout.Space(u);
			GUILayout.Label(Text.Cost, PixelSkin.Muted);
			GUILayout.Label(cost.ToString(), overBudget ? PixelSkin.Danger : PixelSkin.Label);
			GUILayout.Space(u);
			GUILayout.Label(overBudget ? Text.OverBudget : Text.Left, overBudget ? PixelSkin.Danger : PixelSkin.Muted);
			if (!overBudget) GUILayout.Label((budget - cost).ToString(), PixelSkin.Success);
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			// Fill is cost over budget: 200 of 500 gives 0.4; a zero budget shows full if anything
			// costs and empty otherwise.
			PixelSkin.DrawBar(GUILayoutUtility.GetRect(10f, u * 0.9f, GUILayout.ExpandWidth(true)), budget > 0 ? (float)cost / budget : (cost > 0 ? 1f : 0f), overBudget);
			GUILayout.EndVertical();
			GUILayout.Space(u * 0.5f);

			// Ordering needs the client available, no order in flight, at least one item and cost
			// within budget.
			bool ok = LoadoutClient.IsAvailable && !LoadoutClient.BuyInFlight && count > 0 && !overBudget;
			bool was = GUI.enabled;
			GUI.enabled = was && ok;
			if (PixelSkin.FitButton(LoadoutClient.BuyInFlight ? Text.Spawning : Text.Spawn, PixelSkin.BigButton, GUILayout.Width(u * 8f), GUILayout.ExpandHeight(true)))
			{
				_message = null;
				// A copy goes out so later edits to Selected cannot change the order already sent.
				LoadoutClient.Buy(new Dictionary<string, int>(Selected));
			}
			GUI.enabled = was;
			GUILayout.EndHorizontal();
		}

		private static string _search = string.Empty;
		private static string _group = "All";
		private static string _filterKey;
		private static List<CatalogEntry> _filtered = new List<CatalogEntry>();
		/// <summary>
		/// -1 matches no catalogue version, so the first loaded catalogue always prunes the
		/// selection.
		/// </summary>
		private static int _prunedVersion = -1;

		private static Vector2 _catalogScroll;
		private static Vector2 _selectedScroll;
		/// <summary>
		/// Large until the first Repaint measures the real height.
		/// </summary>
		private static float _catalogViewHeight = 2000f;
		private static float _selectedViewHeight = 2000f;
		private static string _message;
		private static CatalogEntry _hovered;
		private static CatalogEntry _hoveredNext;

		/// <summary>
		/// Only increases are capped: with MaxPerItem 10, held 9 and 12 of 20 total, a delta of 5
		/// becomes min(5, 1, 8) = 1, and a capped delta of 0 leaves the selection untouched.
		/// </summary>
		private static void Add(string id, int delta)
		{
			int held;
			Selected.TryGetValue(id, out held);
			int total = Selected.Values.Sum();

			if (delta > 0)
			{
				delta = Mathf.Min(delta, LoadoutCatalog.MaxPerItem - held, LoadoutCatalog.MaxTotalItems - total);
				if (delta <= 0) return;
			}

			held += delta;
			if (held <= 0) Selected.Remove(id);
			else Selected[id] = held;
		}

		private static long TotalCost(float mult)
		{
			long total = 0;
			foreach (KeyValuePair<string, int> pair in Selected)
			{
				CatalogEntry entry;
				if (LoadoutCatalog.TryGet(pair.Key, out entry)) total += LoadoutCatalog.PriceOf(entry, mult, pair.Value);
			}
			return total;
		}

		internal static string UnitPrice(CatalogEntry entry, float mult)
		{
			// Negative multipliers count as 0; whole results print as integers, others up to two
			// decimals: base 3 at x1.5 gives "4.5", base 4 gives "6".
			float value = entry.BaseValue * Mathf.Max(0f, mult);
			if (!Mathf.Approximately(value, Mathf.Round(value))) return value.ToString("0.##", CultureInfo.InvariantCulture);
			return Mathf.RoundToInt(value).ToString();
		}

		// The filtered list is only rebuilt when something it depends on changed.
		private static void RefreshFilter()
		{
			IReadOnlyList<CatalogEntry> entries = LoadoutCatalog.Entries;

			// Once per catalogue version, and only after it has loaded, drops selected ids the
			// catalogue no longer holds.
			if (_prunedVersion != LoadoutCatalog.Version && LoadoutCatalog.IsLoaded)
			{
				_prunedVersion = LoadoutCatalog.Version;
				foreach (string id in Selected.Keys.ToList())
				{
					CatalogEntry entry;
					if (!LoadoutCatalog.TryGet(id, out entry)) Selected.Remove(id);
				}
			}

			bool edit = RuleEditor.Active;
			// The key joins every input the list depends on, so an unchanged key means the cached
			// list still matches.
			string key = _group + "\n" + _search + "\n" + entries.Count + "\n" + LoadoutCatalog.Version + "\n" + (edit ? "edit:" + RuleEditor.ListStamp : "buy");
			if (_filterKey == key) return;
			_filterKey = key;

			// The trimmed query matches case-insensitively as a substring of name, id or group; an
			// empty query keeps everything.
			string query = (_search ?? string.Empty).Trim();
			_filtered = (edit
					? RuleEditor.EntriesOf(_group, AllGroup)
					: LoadoutCatalog.Entries.Where(e => _group == AllGroup || e.Group == _group))
				.Where(e => query.Length == 0
					|| e.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
					|| e.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
					|| e.Group.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
				.ToList();
		}

		private static bool _searchFocused;

		// Escape can land while the search field still holds focus, and a TextField
		// that keeps its GUI focus never lets go of the keyboard again.
		private static bool _dropFocus;

		private static Rect _window;
		private static bool _placed;
	}
}
