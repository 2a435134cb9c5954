/*
 * Runs a modal-style IMGUI window that writes the current local item rules to JSON files in one
 * folder, lists the files it can parse with a short summary, and loads or deletes the selected
 * one. Opening the window rescans the folder, and every export or delete rescans it again so the
 * list and selection stay in step with the disk. Overwriting, loading and deleting go through a
 * shared two-click confirmation: the first click arms a key and shows a warning, and a second
 * click on the same action within three seconds carries it out. All state is static and is only
 * touched from the GUI calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasPrepared
{
    // Item lists: rule sets you can export to a file, import back, and share. A JSON
    // carrying {name, format, mod, rules} in BepInEx/config/CasPrepared/ItemLists.
    // Only rules travel, never presets, and importing replaces the rules rather than
    // adding to them.
    internal static class RulesLibrary
    {
        public static string Folder
        {
            get { return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "CasPrepared"), "ItemLists"); }
        }

        /// <summary>
        /// Rect holds the window area from the last Draw call, in GUI coordinates, so ContainsMouse
        /// answers for where the window was last placed.
        /// </summary>
        public static bool IsOpen { get; private set; }
        public static Rect Rect { get; private set; }
        /// <summary>
        /// True only while the export name field holds keyboard focus; it is refreshed at the end
        /// of each DrawWindow pass and forced false when the window is closed or not drawn.
        /// </summary>
        public static bool NameFocused { get; private set; }

        private static List<SavedItemList> _lists = new List<SavedItemList>();
        /// <summary>
        /// Points at an entry of _lists; Refresh swaps it for the fresh entry with the same path,
        /// or null if that file is gone.
        /// </summary>
        private static SavedItemList _selected;
        private static string _name = string.Empty;
        private static Vector2 _scroll;
        private static string _message;
        private static bool _messageIsError;
        /// <summary>
        /// The armed confirmation key, such as "del:" plus a path, and the unscaled time after
        /// which it no longer counts.
        /// </summary>
        private static string _confirmKey;
        private static float _confirmUntil;

        private const int WindowId = 13261291;
        private const string NameControl = "casprep_list_name";
        private const float ConfirmSeconds = 3f;
        private const int FormatVersion = 1;

        public static void Toggle()
        {
            // Opening clears the old message and any armed confirmation and rescans the folder;
            // the selection and typed name are kept.
            if (IsOpen) Close();
            else { IsOpen = true; _message = null; _confirmKey = null; Refresh(); }
        }

        public static void Close()
        {
            // Closing also disarms any pending confirmation, so reopening never finishes a
            // half-confirmed action.
            IsOpen = false;
            NameFocused = false;
            _confirmKey = null;
        }

        public static bool ContainsMouse(Vector2 guiPoint)
        {
            return IsOpen && Rect.Contains(guiPoint);
        }

        // ---- library ------------------------------------------------------
        private static void Refresh()
        {
            var found = new List<SavedItemList>();
            try
            {
                // A missing folder just gives an empty list; files that fail to parse are dropped
                // by ReadHeader, so one bad file does not hide the others.
                if (Directory.Exists(Folder))
                    foreach (string path in Directory.GetFiles(Folder, "*.json"))
                    {
                        SavedItemList list = ReadHeader(path);
                        if (list != null) found.Add(list);
                    }
            }
            catch (Exception ex) { Plugin.Logger.LogError("Could not list " + Folder + ": " + ex.Message); }
            // Sorted by display name ignoring case, so "alpha" and "Beta" list in that order even
            // though the file names may differ.
            _lists = found.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ToList();
            if (_selected != null)
                _selected = _lists.FirstOrDefault(l => l.Path == _selected.Path);
        }

        private static SavedItemList ReadHeader(string path)
        {
            try
            {
                var root = JToken.Parse(File.ReadAllText(path)) as JObject;
                var rules = root?["rules"] as JObject;
                if (rules == null) return null;
                var parsed = new ItemRules();
                // The whole rules object is parsed into a throwaway ItemRules so the summary
                // counts come from the same parsing Import uses; a file that fails here is skipped
                // rather than listed.
                parsed.ReplaceWith(rules, null);
                string name = PresetStore.CleanName(root.Value<string>("name"));
                // An empty cleaned name falls back to the file name without ".json".
                if (name.Length == 0) name = Path.GetFileNameWithoutExtension(path);
                return new SavedItemList
                {
                    Name = name,
                    Path = path,
                    Modified = File.GetLastWriteTime(path),
                    Summary = Describe(parsed)
                };
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Skipping item list " + path + ": " + ex.Message);
                return null;
            }
        }

        private static string Describe(ItemRules rules)
        {
            var parts = new List<string>();
            // With HideAll set the summary counts the items still shown, otherwise the hidden
            // ones, then the added and priced counts, joined as "hidden part, added part, prices
            // part".
            parts.Add(rules.HideAll
                ? Text.F(Text.ListSummaryHideAll, rules.Shown.Count())
                : Text.F(Text.ListSummaryHidden, rules.BannedCount));
            parts.Add(Text.F(Text.ListSummaryAdded, rules.AddedCount));
            parts.Add(Text.F(Text.ListSummaryPrices, rules.Prices.Count));
            return string.Join(", ", parts.ToArray());
        }

        private static string FileNameOf(string name)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each invalid file name character becomes '_', then spaces and trailing dots are
            // trimmed; for example "a/b." becomes "a_b" and then "a_b.json", and a name left empty
            // becomes "list.json". Different names can map to the same file.
            string cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            return (cleaned.Length == 0 ? "list" : cleaned) + ".json";
        }

        private static void Export(string name)
        {
            name = PresetStore.CleanName(name);
            if (name.Length == 0) { Say(Text.ListNeedName, true); return; }
            string path = Path.Combine(Folder, FileNameOf(name));
            // A new file is written at once; an existing one needs the armed confirm first. The
            // key uses the lowercased path so it matches the key DrawWindow passes to the Save
            // icon.
            if (File.Exists(path) && !Confirm("export:" + path.ToLowerInvariant()))
            {
                Say(Text.F(Text.ListOverwrite, name), true);
                return;
            }
            try
            {
                Directory.CreateDirectory(Folder);
                var file = new JObject
                {
                    ["name"] = name,
                    ["format"] = FormatVersion,
                    ["mod"] = "1.4.0",
                    ["rules"] = ItemRulesStore.Local.ToJson()
                };
                File.WriteAllText(path, file.ToString(Formatting.Indented));
                // After a successful write the name field is emptied and unfocused, and the new
                // file is selected once the rescan has built its entry.
                _name = string.Empty;
                GUI.FocusControl(null);
                Refresh();
                _selected = _lists.FirstOrDefault(l => l.Path == path);
                Say(Text.F(Text.ListExported, name), false);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not write " + path + ": " + ex.Message);
                Say(Text.ListWriteError, true);
            }
        }

        private static void Import(SavedItemList list)
        {
            // Loading always needs the second click, since it replaces the current rules.
            if (!Confirm("import:" + list.Path))
            {
                Say(Text.F(Text.ListImportConfirm, list.Name), true);
                return;
            }
            try
            {
                var root = JToken.Parse(File.ReadAllText(list.Path)) as JObject;
                var rules = root?["rules"] as JObject;
                if (rules == null) throw new Exception("no rules in the file");
                // Rules only, never presets.
                ItemRulesStore.Local.ReplaceWith(rules, null);
                // The replaced rules are saved at once, and the rule editor gets its own message
                // so the change shows there as well.
                ItemRulesStore.Save();
                Say(Text.F(Text.ListImported, list.Name), false);
                RuleEditor.Say(Text.F(Text.ListRulesReplaced, list.Name), false);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not import " + list.Path + ": " + ex.Message);
                Say(Text.ListReadError, true);
            }
        }

        private static void Delete(SavedItemList list)
        {
            if (!Confirm("del:" + list.Path))
            {
                Say(Text.F(Text.ListDeleteConfirm, list.Name), true);
                return;
            }
            try
            {
                File.Delete(list.Path);
                // The selection is cleared here; Refresh would also drop it, since its path is no
                // longer on disk.
                if (_selected == list) _selected = null;
                Refresh();
                Say(Text.F(Text.ListDeleted, list.Name), false);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not delete " + list.Path + ": " + ex.Message);
                Say(Text.ListDeleteError, true);
            }
        }

        // ---- window -------------------------------------------------------
        public static void Draw(Rect main)
        {
            if (!IsOpen) { NameFocused = false; return; }
            float u = PixelSkin.Unit;
            // The window is 27.6 by 26 units, shrunk to leave one unit of margin on each side;
            // with a unit of 20 on a 500 pixel wide screen the width is min(552, 460) = 460.
            float width = Mathf.Min(27.6f * u, Screen.width - 2f * u);
            float height = Mathf.Min(26f * u, Screen.height - 2f * u);
            // Centered on the given main rect and rounded to whole pixels.
            Rect = new Rect(Mathf.Round(main.center.x - width / 2f),
                Mathf.Round(main.center.y - height / 2f), width, height);
            GUI.Window(WindowId, Rect, DrawWindow, GUIContent.none, PixelSkin.Window);
            // Raised every frame so it stays above the main window it is centered on.
            GUI.BringWindowToFront(WindowId);
        }

        private static void DrawWindow(int id)
        {
            GUI.skin = PixelSkin.Skin;
            float u = PixelSkin.Unit;
            // An armed confirmation expires here once its three seconds pass, which also resets
            // the icon colour without a click.
            if (_confirmKey != null && Time.unscaledTime > _confirmUntil) _confirmKey = null;

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal(GUILayout.Height(u * 1.8f));
            PixelSkin.FitLabel(Text.ListsTitle, PixelSkin.Title, GUILayout.ExpandWidth(true), GUILayout.ExpandHeight(true));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("X", PixelSkin.SmallButton, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f))) Close();
            GUILayout.EndHorizontal();

            PixelSkin.FitLabel(Text.ExportAs, PixelSkin.Muted, GUILayout.ExpandWidth(true));
            GUILayout.BeginHorizontal(PixelSkin.Inset);
            GUI.SetNextControlName(NameControl);
            // The field takes at most 32 characters.
            _name = GUILayout.TextField(_name ?? string.Empty, 32, PixelSkin.Field,
                GUILayout.Height(u * 1.6f), GUILayout.ExpandWidth(true));
            string clean = PresetStore.CleanName(_name);
            // Checked every frame so the Save icon can show the armed colour only when saving
            // would overwrite an existing file.
            bool overwrites = clean.Length > 0
                && File.Exists(Path.Combine(Folder, FileNameOf(clean)));
            Rect save = GUILayoutUtility.GetRect(u * 1.6f, u * 1.6f, GUILayout.Width(u * 1.6f), GUILayout.Height(u * 1.6f));
            if (IconButton(save, PixelIcons.Icon.Save, clean.Length > 0,
                overwrites ? "export:" + Path.Combine(Folder, FileNameOf(clean)).ToLowerInvariant() : null))
                Export(clean);
            GUILayout.EndHorizontal();

            PixelSkin.FitLabel(Text.SavedLists, PixelSkin.Muted, GUILayout.ExpandWidth(true));
            float rowH = Mathf.Round(u * 2.6f);
            GUILayout.BeginVertical(PixelSkin.Panel, GUILayout.ExpandHeight(true));
            _scroll = GUILayout.BeginScrollView(_scroll, false, true, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none);
            if (_lists.Count == 0)
            {
                GUILayout.Label(Text.NoLists, PixelSkin.Muted);
                GUILayout.Label(Text.NoListsHint, RuleEditor.Wrap(PixelSkin.Small));
            }
            else
            {
                // One rect is reserved for all rows and split by hand, each row one pixel shorter
                // than rowH to leave a gap between rows.
                Rect area = GUILayoutUtility.GetRect(10f, _lists.Count * rowH, GUILayout.ExpandWidth(true));
                for (int i = 0; i < _lists.Count; i++)
                    DrawRow(new Rect(area.x, area.y + i * rowH, area.width, rowH - 1f), _lists[i], u);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            // The selection is copied first because Delete clears _selected during this same pass.
            SavedItemList sel = _selected;
            float actionH = u * 1.8f;
            GUILayout.BeginHorizontal();
            if (IconButton(GUILayoutUtility.GetRect(u, actionH, GUILayout.ExpandWidth(true), GUILayout.Height(actionH)),
                PixelIcons.Icon.Load, sel != null, sel == null ? null : "import:" + sel.Path))
                Import(sel);
            GUILayout.Space(u * 0.2f);
            if (IconButton(GUILayoutUtility.GetRect(u, actionH, GUILayout.ExpandWidth(true), GUILayout.Height(actionH)),
                PixelIcons.Icon.Delete, sel != null, sel == null ? null : "del:" + sel.Path))
                Delete(sel);
            GUILayout.EndHorizontal();
            GUILayout.Label(Text.ListsNote, RuleEditor.Wrap(PixelSkin.Small));
            // A single space keeps the line's height when there is no message.
            GUILayout.Label(_message ?? " ", _messageIsError ? PixelSkin.Danger : PixelSkin.Success, GUILayout.Height(u * 1.4f));
            GUILayout.EndVertical();
            // Read after all controls are drawn so it reflects focus changes made in this pass.
            NameFocused = GUI.GetNameOfFocusedControl() == NameControl;
        }

        private static void DrawRow(Rect row, SavedItemList list, float u)
        {
            bool selected = list == _selected;
            // Clicking the row that is already selected changes nothing; picking another row
            // disarms any pending confirmation so it cannot carry over to a different file.
            if (GUI.Button(row, GUIContent.none, PixelSkin.Row) && !selected)
            {
                _selected = list;
                _confirmKey = null;
            }
            // The highlight is drawn only on repaint and after the row button, so it lies over the
            // button's background.
            if (selected && Event.current.type == EventType.Repaint)
                PixelSkin.TabActive.Draw(row, false, false, false, false);
            float inset = u * 0.3f;
            Rect top = new Rect(row.x + inset, row.y, row.width - inset * 2f, row.height * 0.55f);
            // The top band is 55 percent of the row and the bottom starts at 50 percent, so the
            // two labels overlap slightly.
            Rect bottom = new Rect(row.x + inset, row.y + row.height * 0.5f, row.width - inset * 2f, row.height * 0.5f);
            // The marquee is keyed by path so each row scrolls on its own, and it is given whether
            // the mouse is over the row.
            PixelSkin.MarqueeLabel(top, list.Name, selected ? PixelSkin.ItemNameAccent : PixelSkin.ItemName,
                "l:" + list.Path, row.Contains(Event.current.mousePosition));
            GUI.Label(bottom, list.Summary + ", " + list.Modified.ToString("yyyy-MM-dd"), PixelSkin.Small);
        }

        // ---- shared bits --------------------------------------------------
        private static bool IconButton(Rect rect, PixelIcons.Icon icon, bool enabled, string confirmKey)
        {
            // Only this button is disabled and the previous GUI.enabled state is restored, so an
            // outer disabled state still applies to it.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && enabled;
            bool pressed = GUI.Button(rect, GUIContent.none, PixelSkin.SmallButton);
            GUI.enabled = wasEnabled;
            bool armed = confirmKey != null && confirmKey == _confirmKey;
            // Disabled icons are drawn at 35 percent alpha, and an icon whose key matches the
            // armed one is drawn in the danger colour.
            Color color = !enabled ? new Color(1f, 1f, 1f, 0.35f)
                : (armed ? PixelSkin.DangerColor : PixelSkin.TextColor);
            PixelIcons.Draw(rect, icon, color);
            return pressed && enabled;
        }

        private static bool Confirm(string key)
        {
            // The first call with a key arms it and returns false; a second call with the same key
            // no later than three seconds after returns true and disarms. For example, clicking at
            // 10 s arms until 13 s, and clicking again at 12 s confirms.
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
            // The message stays until the next Say or until the window is opened again.
            _message = text;
            _messageIsError = error;
        }
    }
}
