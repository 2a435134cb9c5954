/*
 * Static IMGUI editor for the item rules, with all of its state held in static fields that persist
 * between frames. Tick closes the editor when editing stops being allowed and handles the sandbox
 * menu key. The list view draws from Groups, EntriesOf and DrawCatalogRow, and DrawPanel draws the
 * right panel for the entry whose id is in _targetId. Each change runs through Apply, which calls
 * the rule change on ItemRulesStore.Local, saves only when the change reports true, and shows the
 * outcome in the message line. Destructive buttons go through Confirm, which needs the same key
 * pressed twice within ConfirmSeconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// Editor for the item rules: every item in one list, in groups — the catalog's own
    /// groups plus Not sold (items no trader lists). Items can be priced, hidden, shown,
    /// added to the list and removed from it again.
    /// </summary>
    internal static class RuleEditor
    {
        /// <summary>
        /// Text of the price field. DrawTarget reloads it from the stored price whenever _priceFor
        /// differs from the target id, and ParsePrice reads it when Set or Add is pressed.
        /// </summary>
        private static string _priceText = string.Empty;

        /// <summary>Editing is allowed for the server of a networked game with cheats on, or
        /// alone in the sandbox — never while run rules are active.</summary>
        public static bool CanEdit =>
            !RunRules.Active && (Net.IsRunning
                ? Net.IsServer && Multiplayer.rules.sv_cheats
                : InSandbox);

        /// <summary>Why the editor is shut right now, for the screens that describe themselves.</summary>
        public static string LockedReason => RunRules.Active ? Text.SettingsLockedRules
            : Net.IsRunning && !Net.IsServer ? Text.EditorLockedClient : Text.EditorLockedHost;

        /// <summary>
        /// Set only by Toggle and cleared by Close; Tick also clears it once CanEdit turns false.
        /// </summary>
        public static bool Active { get; private set; }

        /// <summary>A text field has the focus right now — gameplay keys leave it alone
        /// (the caller that moves the player and runs the hotkeys consults this).</summary>
        public static bool PriceFocused { get; private set; }
        /// <summary>
        /// True only while a tutorial course is running and that course is a SandboxCourse.
        /// </summary>
        public static bool InSandbox =>
            TutorialHandler.main != null && TutorialHandler.main.activeCourse is SandboxCourse;

        /// <summary>
        /// Name given to the price TextField, so DrawPanel can compare it with
        /// GUI.GetNameOfFocusedControl to set PriceFocused.
        /// </summary>
        const string PriceControl = "casprep_rule_price";
        /// <summary>
        /// Measured against Time.unscaledTime, so the window keeps running while the time scale is
        /// zero.
        /// </summary>
        const float ConfirmSeconds = 3f;

        // ---------------- editing state ----------------

        static string _targetId;              // entry the right panel edits
        /// <summary>
        /// Setting this to null makes the next DrawTarget reload _priceText from the stored rules.
        /// </summary>
        static string _priceFor;              // id the price field currently mirrors
        /// <summary>
        /// Null draws a single space at the bottom of the panel.
        /// </summary>
        static string _message;
        static bool _messageIsError;

        /// <summary>
        /// Key of the armed action: "hideall", "showall" or "remove:" plus an id. Button highlights
        /// the button whose key matches.
        /// </summary>
        static string _confirmKey;            // destructive actions want a second press
        /// <summary>
        /// Unscaled time after which the armed action expires.
        /// </summary>
        static float _confirmUntil;

        public static void Toggle()
        {
            // A second call closes the editor. Opening needs CanEdit, and it clears the old
            // message and any armed confirmation.
            if (Active) { Close(); return; }
            if (!CanEdit) return;
            Active = true;
            _message = null;
            _confirmKey = null;
        }

        public static void Close()
        {
            // PriceFocused is otherwise refreshed only at the end of DrawPanel, so it is cleared
            // here to hand keys back to the game at once.
            Active = false;
            PriceFocused = false;
            _confirmKey = null;
            // Closing the editor also closes the import/export pane.
            RulesLibrary.Close();
        }

        // ---------------- frame ----------------

        public static void Tick()
        {
            // Permission is checked again on every call. If cheats are switched off on the server,
            // or run rules start while the editor is open, it shuts.
            if (Active && !CanEdit) Close();

            // In the sandbox the menu key closes the open pane or opens the editor.
            if (!InSandbox || !MenuKey.Consume()) return;
            // The && short-circuits, so MenuKey.Consume runs only in the sandbox; outside it the
            // key is left for others.
            if (LoadoutUI.IsOpen) LoadoutUI.Close();
            else LoadoutUI.OpenEditor();
        }

        /// <summary>Changes whenever the catalog or the unlisted items change, so the list
        /// rebuilds exactly then.</summary>
        public static string ListStamp
            => LoadoutCatalog.Version + ":" + RefreshUnlisted();

        // ---------------- groups & lists ----------------

        public static IEnumerable<string> Groups
            => LoadoutCatalog.AllGroups.Concat(new[] { NotSoldGroup });

        /// <summary>
        /// When group equals the caller's allGroup name, every catalog entry is returned. That set
        /// does not include the Not sold entries, which come only from NotSoldGroup.
        /// </summary>
        public static IEnumerable<CatalogEntry> EntriesOf(string group, string allGroup)
        {
            if (group == NotSoldGroup)
            {
                // Refreshing first means the list reflects the current item count and rules
                // revision.
                RefreshUnlisted();
                return _unlisted;
            }
            var all = LoadoutCatalog.AllEntries;
            return group == allGroup ? all : all.Where(e => e.Group == group);
        }

        /// <summary>Rebuilds the Not sold group — spawnable items the catalog does not list and
        /// the rules have not added — whenever the item count or the rules revision changes.
        /// "-" before the catalog is loaded.</summary>
        static string RefreshUnlisted()
        {
            // The same "-" keeps ListStamp stable until the catalog is loaded.
            if (!LoadoutCatalog.IsLoaded) return "-";
            // For example, "812:5" means 812 global items at rules revision 5. A change in either
            // value rebuilds the list and changes ListStamp.
            string key = (Item.GlobalItems?.Count ?? 0) + ":" + ItemRulesStore.Local.Revision;
            if (_unlistedStamp == key) return key;
            _unlistedStamp = key;

            // A set of catalog ids, so each item id is checked in constant time.
            var listed = new HashSet<string>(LoadoutCatalog.AllEntries.Select(e => e.Id));
            // Keeps ids the catalog does not list, the rules have not added, and that can be
            // spawned. Each becomes an entry flagged both Hidden and NotListed, with base and
            // vanilla value both taken from the trader value, sorted by name without regard to
            // case.
            _unlisted = LoadoutCatalog.AllItemIds
                .Where(id => !listed.Contains(id)
                    && !ItemRulesStore.Local.IsAdded(id)
                    && LoadoutCatalog.IsSpawnable(id))
                .Select(id => new CatalogEntry
                {
                    Id = id, Name = LoadoutCatalog.NameOf(id), Group = NotSoldGroup,
                    Description = Item.GlobalItems[id]?.description ?? string.Empty,
                    BaseValue = LoadoutCatalog.TraderValueOf(id),
                    VanillaValue = LoadoutCatalog.TraderValueOf(id),
                    Hidden = true, NotListed = true
                })
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            return key;
        }
        static string _unlistedStamp;
        static List<CatalogEntry> _unlisted = new List<CatalogEntry>();
        /// <summary>
        /// Looks the entry up again on every access instead of holding an object, so it picks up
        /// catalog and rules changes. It falls back to the unlisted list, and returns null when the
        /// id is found in neither.
        /// </summary>
        static CatalogEntry Target
        {
            get
            {
                if (_targetId == null) return null;
                if (LoadoutCatalog.TryGetAny(_targetId, out var e)) return e;
                RefreshUnlisted();
                return _unlisted.FirstOrDefault(x => x.Id == _targetId);
            }
        }

        // ---------------- drawing ----------------

        /// <summary>One catalog row: icon and name on the left, the price at the right, and a
        /// small button at the far right that hides or shows the item — or adds it, when it is
        /// not listed. Hidden items stay listed, drawn faded, so they can be switched back on.</summary>
        public static void DrawCatalogRow(Rect row, CatalogEntry entry, float mult, float u)
        {
            // For a 24-pixel row, the toggle button is a 22×22 square at the right edge, and the
            // clickable body is width − 24 wide, leaving a 2-pixel gap.
            bool editing = entry.Id == _targetId;
            float eye = row.height - 2f;
            Rect eyeRect = new Rect(row.xMax - eye, row.y + 1f, eye, eye);
            Rect body = new Rect(row.x, row.y, row.width - eye - 2f, row.height);
            // Clicking the body selects the entry for the right panel.
            if (GUI.Button(body, GUIContent.none, PixelSkin.Row))
                Select(entry);
            // The selection shows even when the mouse takes the row over — hover must not
            // erase what is being edited.
            if (editing && Event.current.type == EventType.Repaint)
                PixelSkin.TabActive.Draw(body, false, false, false, false);
            // Unlisted entries show Add even though they are also flagged Hidden; otherwise the
            // icon shows a closed eye for Hidden and an open eye for shown.
            var eyeIcon = entry.NotListed ? PixelIcons.Icon.Plus : entry.Hidden ? PixelIcons.Icon.EyeOff : PixelIcons.Icon.Eye;
            if (GUI.Button(eyeRect, GUIContent.none, PixelSkin.SmallButton))
            {
                // Unlisted entries are added to the list; listed ones flip their hidden flag.
                if (entry.NotListed) Add(entry); else SetHidden(entry, !entry.Hidden);
            }
            // Only hidden listed items get the danger tint; unlisted ones keep the normal text
            // colour.
            PixelIcons.Draw(eyeRect, eyeIcon, entry.Hidden && !entry.NotListed ? PixelSkin.DangerColor : PixelSkin.TextColor);

            // Restored at the end of the row, so the faded alpha does not spill into the next
            // rows.
            Color saved = GUI.color;
            if (entry.Hidden) GUI.color = new Color(1f, 1f, 1f, 0.45f);   // the art too, not just the words
            float pad = u * 0.3f;
            Rect icon = new Rect(body.x + pad, body.y + 2f, body.height - 4f, body.height - 4f);
            PixelSkin.DrawSprite(icon, entry.Icon);
            float priceWidth = u * 4.5f;
            const string hoverKey = "e:";      // prefix + id, so only this row's label hovers
            // Name width is the body width minus the icon, the price column and four paddings.
            // Entries with a custom price or added by the rules use the accent style.
            PixelSkin.MarqueeLabel(new Rect(icon.xMax + pad, body.y, body.width - icon.width - priceWidth - pad * 4f, body.height), entry.Name,
                entry.CustomPrice || entry.Extra ? PixelSkin.ItemNameAccent : PixelSkin.ItemName,
                hoverKey + entry.Id, row.Contains(Event.current.mousePosition));
            // Unlisted items without a trader value show "-", because they have no price to work
            // from.
            GUI.Label(new Rect(body.xMax - priceWidth - pad, body.y, priceWidth, body.height),
                entry.NotListed && entry.BaseValue <= 0f ? "-" : LoadoutUI.UnitPrice(entry, mult), PixelSkin.ItemPrice);
            GUI.color = saved;
        }

        public static void DrawPanel(float u, float maxWidth)
        {
            // Drops an expired confirmation at the start of each draw, so the button highlight
            // goes off without another press.
            if (_confirmKey != null && Time.unscaledTime > _confirmUntil) _confirmKey = null;
            var rules = ItemRulesStore.Local;

            GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.Width(maxWidth), GUILayout.ExpandHeight(true));
            var boxWidth = maxWidth - PixelSkin.Panel.padding.horizontal;
            GUILayout.BeginHorizontal(GUILayout.Width(boxWidth));
            // Counts visible entries against all catalog entries. The count may take up to half
            // the width, and the header gets what remains.
            var countW = PixelSkin.FitLabel(Text.F(Text.ShownCount, LoadoutCatalog.Entries.Count, LoadoutCatalog.AllEntries.Count), PixelSkin.Label, boxWidth * 0.5f, GUILayout.Height(u * 1.6f));
            PixelSkin.FitLabel(Text.RulesHeader, PixelSkin.Muted, boxWidth - countW - 4f, GUILayout.Height(u * 1.6f));
            GUILayout.FlexibleSpace();

            GUILayout.EndHorizontal();
            // A warning is shown while the hide-all mode is on.
            if (rules.HideAll)
                GUILayout.Label(Text.HideAllMode, Wrap(SmallColored(PixelSkin.WarningColor)));

            // Read once here, so the whole panel draws from a single lookup.
            var target = Target;
            if (target == null)
            {
                GUILayout.Label(Text.ClickToPrice, Wrap(PixelSkin.Muted));
                GUILayout.Label(Text.F(Text.EyeHint, Text.GroupNotSold), Wrap(PixelSkin.Small));
            }
            else DrawTarget(u, boxWidth, target, rules);
            GUILayout.FlexibleSpace();

            float h = u * 1.7f;
            GUILayout.BeginHorizontal(GUILayout.Width(boxWidth));
            // The keys passed to Button must match those in HideAll and ShowAll, or the armed
            // button will not be highlighted.
            if (Button(Text.HideAll, "hideall", h)) HideAll();
            GUILayout.Space(u * 0.2f);
            if (Button(Text.ShowAll, "showall", h)) ShowAll();
            GUILayout.EndHorizontal();
            GUILayout.Space(u * 0.2f);
            if (PixelSkin.FitButton(RulesLibrary.IsOpen ? Text.ImportExportClose : Text.ImportExportOpen,
                RulesLibrary.IsOpen ? PixelSkin.TabActive : PixelSkin.SmallButton,
                GUILayout.Width(boxWidth), GUILayout.Height(h)))
                RulesLibrary.Toggle();
            // The fixed height keeps the layout steady whether or not a message is shown.
            GUILayout.Label(_message ?? " ", SmallColored(_messageIsError ? PixelSkin.DangerColor : PixelSkin.SuccessColor), GUILayout.Height(u * 2.2f));

            GUILayout.EndVertical();

            // Runs after the text field is drawn, so the focus state is current for this frame.
            PriceFocused = GUI.GetNameOfFocusedControl() == PriceControl;
        }

        static void DrawTarget(float u, float inner, CatalogEntry target, ItemRules rules)
        {
            GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Width(inner - PixelSkin.Inset.margin.horizontal));
            PixelSkin.DrawSprite(GUILayoutUtility.GetRect(u * 2.2f, u * 2.2f, GUILayout.Width(u * 2.2f), GUILayout.Height(u * 2.2f)),
                target.Icon);
            GUILayout.BeginVertical();
            GUILayout.Label(target.Name, Wrap(PixelSkin.Label));
            GUILayout.Label(target.Id, Wrap(PixelSkin.Small));
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            // Order matters: unlisted entries are also flagged Hidden, so NotListed must be tested
            // first, then Hidden, then Extra.
            GUILayout.Label(target.NotListed ? Text.StateNotListed
                : target.Hidden ? Text.StateHidden : target.Extra ? Text.StateAdded : Text.StateListed,
                Wrap(target.Hidden ? PixelSkin.Warning : PixelSkin.Muted));

            GUILayout.Label(target.VanillaValue > 0f ? Text.F(Text.TraderPrice, Num(target.VanillaValue)) : Text.NotSoldByTraders, Wrap(PixelSkin.Small));

            // Mirror the persisted price whenever the target changes, so the field never
            // carries a number that was never applied.
            if (_priceFor != target.Id)
            {
                _priceFor = target.Id;
                // Shows the stored price through Num, or an empty field when no price is set.
                _priceText = rules.TryGetPrice(target.Id, out var p) ? Num(p) : string.Empty;
            }

            float h = u * 1.6f;
            GUILayout.BeginHorizontal(GUILayout.Width(inner));
            float priceLabel = PixelSkin.FitLabel(Text.Price, PixelSkin.Muted, inner * 0.3f, GUILayout.Height(h));
            float fieldArea = inner - priceLabel;
            GUI.SetNextControlName(PriceControl);
            // Input is limited to 10 characters. The field is at least 3u wide, or 40% of the
            // space beside the label when that is wider.
            _priceText = GUILayout.TextField(_priceText ?? string.Empty, 10, PixelSkin.Field,
                GUILayout.Height(h), GUILayout.Width(Mathf.Max(u * 3f, fieldArea * 0.4f)));
            if (PixelSkin.FitButton(Text.Set, PixelSkin.SmallButton, GUILayout.Height(h), GUILayout.ExpandWidth(true))) SetPrice(target);
            // The Reset button is enabled only when a stored price exists and the entry is listed.
            // Taking the AND with the previous state keeps an outer disabled state, and the old
            // value is restored afterwards.
            bool was = GUI.enabled;
            GUI.enabled = was && rules.TryGetPrice(target.Id, out _) && !target.NotListed;
            if (PixelSkin.FitButton(Text.Reset, PixelSkin.SmallButton, GUILayout.Height(h), GUILayout.ExpandWidth(true))) ResetPrice(target);
            GUI.enabled = was;
            GUILayout.EndHorizontal();

            GUILayout.Label(Text.F(Text.PriceNote, Num(ModConfig.PriceMultiplier.Value)), Wrap(PixelSkin.Small));

            // Unlisted entries offer Add. Entries added by the rules offer Remove, with a confirm
            // key that matches the one Remove checks.
            if (target.NotListed)
            {
                if (PixelSkin.FitButton(Text.AddToList, PixelSkin.SmallButton, GUILayout.Width(inner), GUILayout.Height(h))) Add(target);
            }
            else if (target.Extra && Button(Text.RemoveFromList, "remove:" + target.Id, h, GUILayout.Width(inner)))
                Remove(target);
        }

        public static void DrawFooter(float u)
        {
            GUILayout.BeginHorizontal(PixelSkin.Inset, GUILayout.Height(u * 3.5f));
            GUILayout.BeginVertical(GUILayout.ExpandWidth(true));
            PixelSkin.FitLabel(Text.EditorFooter, PixelSkin.Accent, GUILayout.ExpandWidth(true));
            GUILayout.Label(Text.SavedRightAwayHost, Wrap(PixelSkin.Small));
            GUILayout.EndVertical();
            GUILayout.Space(u * 0.5f);
            // Done closes the editor through Close, which also resets focus and the armed state.
            if (PixelSkin.FitButton(Text.Done, PixelSkin.BigButton, GUILayout.Width(u * 8f), GUILayout.ExpandHeight(true))) Close();
            GUILayout.EndHorizontal();
        }

        // ---------------- editing ----------------

        public const string NotSoldGroup = "Not sold";

        /// <summary>Choosing an entry edits it and drops the keyboard focus, so the price field
        /// does not keep catching keys meant for the game.</summary>
        static void Select(CatalogEntry entry)
        {
            // Clearing _priceFor reloads the field for the new entry. Clearing _confirmKey disarms
            // any pending destructive action. Dropping focus keeps keys from going to the field.
            _targetId = entry.Id;
            _priceFor = null;
            _confirmKey = null;
            GUI.FocusControl(null);
        }

        static void SetHidden(CatalogEntry entry, bool hidden)
        {
            // The store's return value decides whether Apply saves and reports.
            Apply(() => ItemRulesStore.Local.SetHidden(entry.Id, hidden), Text.F(hidden ? Text.MsgHidden : Text.MsgShown, entry.Name));
        }

        static void Add(CatalogEntry entry)
        {
            // The field still holds another entry's price when the add icon of a list row is
            // clicked, so that add starts from an empty field.
            if (_priceFor != entry.Id) _priceText = string.Empty;
            // Selecting first keeps the entry in the right panel after it is added.
            Select(entry);
            // An empty price is accepted only when a trader sells the item. With VanillaValue 0
            // and an empty field, MsgTypePrice is shown and nothing is added.
            if (!ParsePrice(out var price, allowEmpty: entry.VanillaValue > 0f)) return;
            // The price is written together with the add, in one change.
            Apply(() =>
            {
                var rules = ItemRulesStore.Local;
                // Whether Add reports a change decides whether Apply saves and shows MsgAdded.
                bool added = rules.Add(entry.Id);
                if (price != null) rules.SetPrice(entry.Id, price.Value);
                return added;
            }, Text.F(Text.MsgAdded, entry.Name));
        }

        static void SetPrice(CatalogEntry entry)
        {
            // Unlisted entries are routed through Add, so the price is written together with the
            // add.
            if (entry.NotListed) { Add(entry); return; }
            if (!ParsePrice(out var price, allowEmpty: false)) return;
            Apply(() => { ItemRulesStore.Local.SetPrice(entry.Id, price.Value); return true; }, Text.F(Text.MsgPrice, entry.Name, Num(price.Value)));
            // Dropping focus hands keys back to the game after a successful or failed set.
            GUI.FocusControl(null);
        }

        static void ResetPrice(CatalogEntry entry)
        {
            _priceFor = null;   // refresh the field from the real state
            Apply(() => ItemRulesStore.Local.ResetPrice(entry.Id), Text.F(Text.MsgPriceReset, entry.Name));
        }

        static void Remove(CatalogEntry entry)
        {
            // The first press arms the action and shows the prompt in error colour. A second press
            // within the window performs the removal.
            if (!Confirm("remove:" + entry.Id)) { Say(Text.MsgRemoveConfirm, error: true); return; }
            Apply(() => ItemRulesStore.Local.Remove(entry.Id), Text.F(Text.MsgRemoved, entry.Name));
        }

        static void HideAll()
        {
            // Same two-press pattern as Remove, using the "hideall" key.
            if (!Confirm("hideall")) { Say(Text.MsgHideAllConfirm, error: true); return; }
            Apply(() => { ItemRulesStore.Local.HideEverything(); return true; }, Text.MsgHiddenAll);
        }

        static void ShowAll()
        {
            // Same two-press pattern, using the "showall" key.
            if (!Confirm("showall")) { Say(Text.MsgShowAllConfirm, error: true); return; }
            Apply(() => { ItemRulesStore.Local.ShowEverything(); return true; }, Text.MsgShownAll);
        }

        // ---------------- helpers ----------------

        static void Apply(Func<bool> change, string done)
        {
            try
            {
                // A false result skips saving and leaves the previous message in place.
                if (!change()) return;
                // An exception from either the change or Save ends up as an error message, and the
                // success text is shown only after Save returns.
                ItemRulesStore.Save();
                Say(done, error: false);
            }
            catch (Exception ex) { Say(ex.Message, error: true); }
        }

        /// <summary>
        /// Leaves price null both on failure and on an allowed empty input.
        /// </summary>
        static bool ParsePrice(out float? price, bool allowEmpty)
        {
            price = null;
            string text = (_priceText ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                if (allowEmpty) return true;
                Say(Text.MsgTypePrice, error: true);
                return false;
            }
            var culture = CultureInfo.InvariantCulture;
            // The comma becomes a dot, so "12,5" parses as 12.5. Under the invariant culture with
            // NumberStyles.Float there are no thousands separators, so "1,000" becomes 1.
            if (!float.TryParse(text.Replace(',', '.'), NumberStyles.Float, culture, out float value) || !ItemRules.IsValidPrice(value))
            {
                // The message quotes the upper bound as 1000000.
                Say(Text.F(Text.MsgPriceRange, ItemRules.MaxPrice.ToString("0", culture)), error: true);
                return false;
            }
            price = value;
            return true;
        }

        /// <summary>
        /// The armed button is drawn with TabActive. Without a width, the button expands to fill
        /// the row.
        /// </summary>
        static bool Button(string text, string confirmKey, float height, GUILayoutOption width = null)
        {
            var style = _confirmKey == confirmKey ? PixelSkin.TabActive : PixelSkin.SmallButton;
            return width != null
                ? PixelSkin.FitButton(text, style, width, GUILayout.Height(height))
                : PixelSkin.FitButton(text, style, GUILayout.Height(height), GUILayout.ExpandWidth(true));
        }

        /// <summary>
        /// Example: a press at t=10 arms the key until 13, and a press at 12 returns true and
        /// disarms it. A press at 14 arms it again until 17. Pressing a different key arms that key
        /// and drops the old one.
        /// </summary>
        static bool Confirm(string key)
        {
            if (_confirmKey == key && Time.unscaledTime <= _confirmUntil)
            {
                _confirmKey = null;
                return true;
            }
            _confirmKey = key;
            _confirmUntil = Time.unscaledTime + ConfirmSeconds;
            return false;
        }

        /// <summary>
        /// Internal, so other classes can write to the same message line.
        /// </summary>
        internal static void Say(string text, bool error)
        {
            _message = text;
            _messageIsError = error;
        }

        /// <summary>
        /// Invariant culture with up to two decimals: 12.5 gives "12.5", 3 gives "3", 1.234 gives
        /// "1.23".
        /// </summary>
        static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>The small style, wrapping and recoloured. Cached per colour; the cache is
        /// dropped when the small style itself is replaced.</summary>
        static UnityEngine.GUIStyle _smallSource;
        /// <summary>
        /// Keyed by colour. The check at the top of SmallColored clears it whenever PixelSkin.Small
        /// is a different object.
        /// </summary>
        static readonly Dictionary<Color, GUIStyle> SmallByColor = new Dictionary<Color, GUIStyle>();
        static GUIStyle SmallColored(Color color)
        {
            if (!ReferenceEquals(_smallSource, PixelSkin.Small))
            {
                _smallSource = PixelSkin.Small;
                SmallByColor.Clear();
            }
            if (SmallByColor.TryGetValue(color, out var cached)) return cached;
            // A copy of the small style with word wrap on, recoloured in every state so hover and
            // focus keep the same colour.
            var style = new GUIStyle(PixelSkin.Small) { wordWrap = true };
            style.normal.textColor = style.hover.textColor
                = style.active.textColor = style.focused.textColor = color;
            SmallByColor[color] = style;
            return style;
        }

        internal static GUIStyle Wrap(GUIStyle style)
        {
            // Keyed by style reference. The cache is cleared once it holds more than 64 entries,
            // so replaced styles do not pile up.
            if (Wrapped.TryGetValue(style, out var wrapped)) return wrapped;
            if (Wrapped.Count > 64) Wrapped.Clear();   // styles can be replaced
            wrapped = new GUIStyle(style) { wordWrap = true };
            Wrapped[style] = wrapped;
            return wrapped;
        }
        static readonly Dictionary<GUIStyle, GUIStyle> Wrapped = new Dictionary<GUIStyle, GUIStyle>();
    }
}
