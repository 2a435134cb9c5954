/*
 * Holds loadout presets in a list and in a JSON file in the BepInEx config folder. The list loads
 * lazily the first time a public member needs it and is not re-read afterwards. Save and Delete
 * change the list and then rewrite the whole file, returning a message text on failure or null on
 * success. Names pass through CleanName before they are looked up or stored and are compared
 * without regard to case, so a name appears at most once and the list is kept sorted by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasPrepared
{
    /// <summary>
    /// One loadout, as the player named it. The confirm keys the panel builds
    /// from the name are case-folded and prefixed there - the raw name here is
    /// display text.
    /// </summary>
    internal sealed class LoadoutPreset
    {
        public string Name;
        /// <summary>
        /// Item keys compare ordinally, so item ids are case-sensitive, unlike preset names.
        /// </summary>
        public Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// This is the sum of quantities, not the number of distinct items: {a:2, b:3} gives 5.
        /// </summary>
        public int Count => Items.Values.Sum();
    }

    /// <summary>
    /// Saved loadouts, in their own json file in the config folder.
    ///
    /// The list is keyed by the CLEANED display name: case does not matter
    /// ("Alpha" is "alpha"), and control characters are stripped and runs of
    /// spaces collapsed before a name is compared or stored.
    /// </summary>
    internal static class PresetStore
    {
        /// <summary>
        /// CleanName cuts names to this length, and the panel's text field caps typing at the same
        /// limit.
        /// </summary>
        public const int MaxNameLength = 32;
        /// <summary>
        /// The cap is checked only when a new name is added; overwriting an existing preset still
        /// works when the list is full.
        /// </summary>
        public const int MaxPresets = 100;

        /// <summary>
        /// Null until EnsureLoaded runs and never reset afterwards. Edits made to the file outside
        /// the game are not seen, and the next Write replaces them.
        /// </summary>
        private static List<LoadoutPreset> _presets;

        public static string FilePath =>
            Path.Combine(BepInEx.Paths.ConfigPath, Plugin.ModName + ".presets.json");

        /// <summary>
        /// Returns the live list itself, in sorted order.
        /// </summary>
        public static IReadOnlyList<LoadoutPreset> All
        {
            get
            {
                EnsureLoaded();
                return _presets;
            }
        }

        /// <summary>
        /// The cleaned name is matched, so "  alpha " finds "Alpha". An empty cleaned name finds
        /// nothing, because load and Save never keep a preset with an empty name.
        /// </summary>
        public static LoadoutPreset Find(string name)
        {
            EnsureLoaded();
            name = CleanName(name);
            return _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Trim, strip control characters, collapse runs of spaces to one, and
        /// cut at MaxNameLength. An empty result means "unusable name" - callers
        /// treat that as no name rather than saving under "".
        /// </summary>
        public static string CleanName(string name)
        {
            // A null name comes back as "", which every caller reads as unusable.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var sb = new System.Text.StringBuilder(name.Length);
            bool space = false;
            foreach (char c in name)
            {
                // char.IsControl is true for tab and newline, so these are dropped without leaving
                // a space: "A\tB" becomes "AB".
                if (char.IsControl(c)) continue;
                // The flag is set only after text has been kept, so leading whitespace vanishes.
                // Trailing whitespace vanishes too, because the space is written only before the
                // next kept character: "  Alpha   Team " becomes "Alpha Team".
                if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
                if (space) sb.Append(' ');
                space = false;
                sb.Append(c);
            }
            // A 40-character result is cut to 32 characters; if character 32 is a space, TrimEnd
            // leaves 31.
            string clean = sb.ToString();
            // Cut, then let no space dangle at the end of the cut.
            return clean.Length <= MaxNameLength
                ? clean
                : clean.Substring(0, MaxNameLength).TrimEnd();
        }

        /// <summary>
        /// Saves items under a name, replacing a preset of the same name
        /// outright. Returns an error for the toast, or null.
        /// </summary>
        public static string Save(string name, IEnumerable<KeyValuePair<string, int>> items)
        {
            EnsureLoaded();
            name = CleanName(name);
            // An empty name is rejected before any items are looked at.
            if (name.Length == 0) return Text.PresetNeedName;
            // Empty keys and counts of zero or less are dropped; if nothing is left, the save is
            // refused.
            var list = items.Where(p => !string.IsNullOrEmpty(p.Key) && p.Value > 0).ToList();
            if (list.Count == 0) return Text.PresetNothing;

            LoadoutPreset preset = Find(name);
            if (preset == null)
            {
                // The limit is checked only here, on the path that adds a new entry.
                if (_presets.Count >= MaxPresets) return Text.F(Text.PresetTooMany, MaxPresets);
                preset = new LoadoutPreset();
                _presets.Add(preset);
            }
            // The stored name takes the latest casing; lookups fold case.
            preset.Name = name;
            // The item set is replaced whole, not merged, so items missing from the new selection
            // leave the preset.
            preset.Items = list.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Re-sorting keeps a new or renamed-by-casing entry in its place in the order.
            Sort();
            // The list has already changed at this point, so after a write error the change is
            // still visible in All for this session.
            return Write();
        }

        public static string Delete(LoadoutPreset preset)
        {
            EnsureLoaded();
            // Removal is by reference; a preset that is not in the list returns null without
            // writing.
            if (!_presets.Remove(preset)) return null;
            return Write();
        }

        private static void Sort()
        {
            _presets.Sort((a, b) =>
                string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }

        private static void EnsureLoaded()
        {
            // The null check makes the load happen only once per session.
            if (_presets != null) return;
            // The list is assigned before the try, so even a failed read leaves a non-null list
            // and the load is not retried.
            _presets = new List<LoadoutPreset>();
            try
            {
                if (!File.Exists(FilePath)) return;
                // A root that is not an object, or that has no "presets" array, yields an empty
                // list rather than an error.
                var arr = (JToken.Parse(File.ReadAllText(FilePath)) as JObject)?["presets"] as JArray;
                if (arr == null) return;
                foreach (var entry in arr.OfType<JObject>())
                {
                    string name = CleanName(entry.Value<string>("name"));
                    if (name.Length == 0) continue;
                    // Names are compared after cleaning and without case, so "Alpha" and " alpha"
                    // in the file count as the same name and the first one is kept.
                    if (_presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                        continue; // the same name twice: first wins
                    var preset = new LoadoutPreset { Name = name };
                    // Only JSON integers above zero are kept: a quantity of "3" as a string, 2.5
                    // or 0 is skipped.
                    if (entry["items"] is JObject its)
                        foreach (var p in its.Properties())
                            if (p.Value.Type == JTokenType.Integer && p.Value.Value<int>() > 0)
                                preset.Items[p.Name] = p.Value.Value<int>();
                    // A preset left with no valid items is dropped whole.
                    if (preset.Items.Count > 0) _presets.Add(preset);
                }
                Sort();
            }
            catch (Exception ex)
            {
                // Entries parsed before the failure stay in the list.
                Plugin.Logger.LogError($"Could not read {FilePath}: {ex.Message}. The broken file is kept as .bad.");
                // The old .bad file is overwritten, and a failed copy is ignored. The next Write
                // replaces the original file, so this copy is the only one left of it.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
        }

        // The whole file is rewritten from the list; unknown keys in it are dropped.
        private static string Write()
        {
            try
            {
                var arr = new JArray();
                foreach (var p in _presets)
                {
                    var its = new JObject();
                    // Items are written as an object keyed by item id, the shape EnsureLoaded
                    // reads back.
                    foreach (var kv in p.Items) its[kv.Key] = kv.Value;
                    arr.Add(new JObject { ["name"] = p.Name, ["items"] = its });
                }
                // The write covers the whole file in a single call, and the list is written in its
                // sorted order.
                File.WriteAllText(FilePath,
                    new JObject { ["presets"] = arr }.ToString(Formatting.Indented));
                // Null means success to every caller; any other value is message text.
                return null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Could not write {FilePath}: {ex.Message}");
                return Text.PresetWriteError;
            }
        }
    }
}
