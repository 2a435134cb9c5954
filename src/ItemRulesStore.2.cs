/*
 * Persists ItemRulesStore.Local, the shared ItemRules instance, to a JSON file in the BepInEx
 * config folder. Load fills Local from the file and Save writes it back in the shape ToJson
 * produces, so a saved file loads into equal rules.
 */
using System;
using System.IO;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasPrepared
{
    // The rules this player has saved on disk, as plain JSON in BepInEx's config folder.
    internal static class ItemRulesStore
    {
        public static readonly ItemRules Local = new ItemRules();

        public static string FilePath
        {
            get { return Path.Combine(Paths.ConfigPath, "com.casprepared.loadout.items.json"); }
        }

        public static void Load()
        {
            try
            {
                // With no file, Local keeps what it already holds.
                if (!File.Exists(FilePath)) return;
                // Parsing finishes before ReplaceWith runs, so malformed JSON throws before Local
                // is cleared.
                Local.ReplaceWith(JToken.Parse(File.ReadAllText(FilePath)));
                Plugin.Logger.LogInfo("Item rules loaded: " + Local.Prices.Count + " custom prices, " +
                    Local.BannedCount + " hidden, " + Local.AddedCount + " added.");
            }
            catch (Exception ex)
            {
                // A corrupt file should not stop the game opening; start from nothing
                // and say so.
                Plugin.Logger.LogError("Could not read " + FilePath + ": " + ex.Message +
                    ". Item rules are empty; the broken file is kept as .bad.");
                // Overwrites any earlier .bad copy; a failed copy is ignored.
                try { File.Copy(FilePath, FilePath + ".bad", overwrite: true); }
                catch { }
            }
        }

        public static void Save()
        {
            try
            {
                File.WriteAllText(FilePath, Local.ToJson().ToString(Formatting.Indented));
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError("Could not write " + FilePath + ": " + ex.Message);
                // Callers get only this message; the details are in the log line above.
                throw new Exception("Could not save the item rules file. See the BepInEx log.");
            }
        }
    }
}
