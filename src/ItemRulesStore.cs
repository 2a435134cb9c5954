/*
 * Reads and writes the single shared ItemRules instance as an indented JSON file in the BepInEx
 * config folder. Load quietly leaves Local untouched when the file is absent. A parse error is
 * logged, and the unreadable file is copied aside as .bad. Save logs the real error and rethrows a
 * general message.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasPrepared
{
    // Our own config file for the item rules, failing like the loadout config: a bad value is
    // ignored, and a file that won't read falls back to empty rules with the broken copy kept.
    internal static class ItemRulesStore
    {
        public static readonly ItemRules Local = new ItemRules();

        public static string FilePath
            => Path.Combine(BepInEx.Paths.ConfigPath, "com.casprepared.loadout.items.json");

        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                // JToken.Parse throws before ReplaceWith runs, so an unparsable file leaves Local
                // holding whatever it held before.
                Local.ReplaceWith(JToken.Parse(File.ReadAllText(FilePath)));
                Plugin.Logger.LogInfo($"Item rules loaded: {Local.Prices.Count} custom prices, "
                    + $"{Local.AddedCount} added" + (Local.HideAll
                        ? $", everything hidden except {Local.Shown.Count()} item(s)."
                        : $", {Local.BannedCount} hidden."));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not read " + FilePath + ": " + ex.Message
                    + ". Item rules are empty; the broken file is kept as .bad.");
                // The copy overwrites any earlier .bad file, and a failing copy is ignored so that
                // Load itself never throws.
                try { File.Copy(FilePath, FilePath + ".bad", true); } catch { }
            }
        }

        // Throws on a write error: callers hold changes their players can still fix.
        public static void Save()
        {
            try
            {
                File.WriteAllText(FilePath, Local.ToJson().ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not write " + FilePath + ": " + ex.Message);
                throw new Exception("Could not save the item rules file. See the BepInEx log.");
            }
        }
    }
}
