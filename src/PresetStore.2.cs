/*
 * Keeps named loadout presets in a lazily loaded in-memory list, mirrored to one JSON file under
 * the BepInEx config folder. All, Find, Save and Delete first call EnsureLoaded, which reads the
 * file once per session. Save and Delete then change the list, keep it sorted by name ignoring
 * case, and rewrite the whole file. Names go through CleanName on read, save and lookup, so
 * matching, de-duplication and sorting all compare the same cleaned form. Save and Delete report
 * failures as short panel messages and return null on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasPrepared
{
    /// <summary>One saved loadout, a named shopping list of catalog ids and quantities.</summary>
    internal sealed class LoadoutPreset
    {
        public string Name;
        public Dictionary<string, int> Items = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>
        /// Total quantity across all item types, not the number of distinct ids: {a: 3, b: 2} gives
        /// 5.
        /// </summary>
        public int Count => Items.Values.Sum();
    }

    /// <summary>
    /// Saved loadouts, one shared file in the BepInEx config folder so every
    /// game instance reads the same presets. Presets live client-side;
    /// only a loaded one becomes a normal loadout (see <see cref="PresetPanel"/>).
    /// </summary>
    internal static class PresetStore
    {
        public const int MaxNameLength = 32;
        public const int MaxPresets = 100;

        private static List<LoadoutPreset> _presets;

        public static string FilePath => Path.Combine(Paths.ConfigPath, "CasPrepared.presets.json");

        /// <summary>All presets, sorted by name.</summary>
        public static IReadOnlyList<LoadoutPreset> All
        {
            get { EnsureLoaded(); return _presets; }
        }

        /// <summary>Case-insensitive name lookup.</summary>
        public static LoadoutPreset Find(string name)
        {
            EnsureLoaded();
            name = CleanName(name);
            return _presets.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// One tidy display name: control characters and surrounding whitespace go,
        /// inner whitespace runs collapse to single spaces, then the <see cref="MaxNameLength"/> cap.
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;

            var builder = new StringBuilder(name.Length);
            var pendingSpace = false;

            foreach (var c in name)
            {
                // Control characters are tested before whitespace, and tab and newline are control
                // characters, so "a\tb" becomes "ab", not "a b".
                if (char.IsControl(c)) continue;

                if (char.IsWhiteSpace(c))
                {
                    // Only marks a pending space, and only once visible text exists, so "  a   b
                    // " becomes "a b": leading whitespace is dropped and trailing whitespace is
                    // never written.
                    pendingSpace = builder.Length > 0;
                    continue;
                }

                if (pendingSpace) builder.Append(' ');
                pendingSpace = false;
                builder.Append(c);
            }

            var clean = builder.ToString();
            // The cut can land just after an inner space, so TrimEnd keeps the capped name from
            // ending in one.
            return clean.Length > MaxNameLength
                ? clean.Substring(0, MaxNameLength).TrimEnd()
                : clean;
        }

        /// <summary>Saves the loadout under the name, creating or overwriting. Null on success.</summary>
        public static string Save(string name, IEnumerable<KeyValuePair<string, int>> items)
        {
            EnsureLoaded();

            name = CleanName(name);
            if (name.Length == 0) return "Type a name for the preset.";

            // Empty ids and zero or negative quantities are dropped before the emptiness check, so
            // a selection of only zero quantities counts as nothing to save.
            var clean = items.Where(p => !string.IsNullOrEmpty(p.Key) && p.Value > 0).ToList();
            if (clean.Count == 0) return "Nothing selected to save.";

            // The lookup ignores case, so saving "Raid" over an existing "raid" overwrites it, and
            // the name assignment below adopts the new casing.
            var preset = Find(name);
            if (preset == null)
            {
                // The cap applies only to new names; overwriting still works at 100 presets.
                if (_presets.Count >= MaxPresets)
                    return $"Too many presets (max {MaxPresets}). Delete one first.";

                preset = new LoadoutPreset();
                _presets.Add(preset);
            }

            preset.Name = name;
            preset.Items = clean.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

            // The list is changed before Write runs, so after a write error the new or changed
            // preset stays in memory and visible until the session ends or a later write succeeds.
            Sort();
            return Write();
        }

        public static string Delete(LoadoutPreset preset)
        {
            EnsureLoaded();
            // A preset not in the list returns null, the same as a successful delete.
            if (!_presets.Remove(preset)) return null;
            return Write();
        }

        private static void Sort()
        {
            _presets.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        }

        // -------------------------------------------------------------------- Storage

        private static void EnsureLoaded()
        {
            if (_presets != null) return;

            // The list is assigned before any reading, so a missing or unreadable file leaves the
            // store empty and the file is not read again this session.
            _presets = new List<LoadoutPreset>();

            try
            {
                if (!File.Exists(FilePath)) return;

                var root = JToken.Parse(File.ReadAllText(FilePath)) as JObject;
                // A root that is not an object, or has no "presets" array, loads no presets
                // without an error.
                if (!(root?["presets"] is JArray list)) return;

                foreach (var entry in list.OfType<JObject>())
                {
                    var name = CleanName(entry.Value<string>("name"));
                    if (name.Length == 0 || _presets.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                        continue; // blank, or a duplicate of an earlier name: first one wins

                    var preset = new LoadoutPreset { Name = name };

                    // Only positive integer quantities are kept; strings, floats and zeros are
                    // skipped, and a preset left with no items is not added.
                    if (entry["items"] is JObject items)
                        foreach (var property in items.Properties())
                            if (property.Value.Type == JTokenType.Integer && property.Value.Value<int>() > 0)
                                preset.Items[property.Name] = property.Value.Value<int>();

                    if (preset.Items.Count > 0) _presets.Add(preset);
                }

                Sort();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Could not read {FilePath}: {e.Message}. The broken file is kept as .bad.");
                // The copy preserves the unreadable file, because the next Write replaces it with
                // only the presets loaded before the failure.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
        }

        /// <summary>Null on success, otherwise a message for the panel. Logs the detail.</summary>
        private static string Write()
        {
            try
            {
                var presets = new JArray();
                foreach (var preset in _presets)
                {
                    var items = new JObject();
                    foreach (var item in preset.Items)
                        items[item.Key] = item.Value;

                    presets.Add(new JObject { ["name"] = preset.Name, ["items"] = items });
                }

                File.WriteAllText(FilePath, new JObject { ["presets"] = presets }
                    .ToString(Formatting.Indented));
                return null;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Could not write {FilePath}: {e.Message}");
                return "Could not save presets (see BepInEx log).";
            }
        }
    }
}
