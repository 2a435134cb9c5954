/*
 * Keeps one compact JSON string per delivered loadout, appended in order. Other mods read them
 * back by index, from 0 to Count minus 1. Each report records the rules hash, the kind, whether it
 * was local, the current layer, the budget, the cost passed in, and one entry per order line.
 */
using System;
using System.Collections.Generic;
using CasPrepared.Interop;
using Newtonsoft.Json.Linq;

namespace CasPrepared;

// What each loadout spawned: the rules it was priced under, the cost at the time, and its lines. Read back by
// index.
internal static class LoadoutReport
{
    private static readonly List<string> Delivered = new List<string>();

    public static int Count { get { return Delivered.Count; } }
    /// <summary>
    /// Out-of-range indexes give null rather than throwing.
    /// </summary>
    public static string At(int index) { return index >= 0 && index < Delivered.Count ? Delivered[index] : null; }

    public static void Add(string kind, bool local, int budget, long cost, List<LoadoutOrder.Line> order)
    {
        try
        {
            // Line costs use the multiplier in force now, while unitPrice is the entry's base
            // value before any multiplier.
            float multiplier = RunRules.Get(ModConfig.PriceMultiplier);
            JArray lines = new JArray();
            foreach (LoadoutOrder.Line line in order)
                lines.Add(new JObject
                {
                    ["id"] = line.Entry.Id,
                    ["count"] = line.Count,
                    ["unitPrice"] = line.Entry.BaseValue,
                    ["cost"] = LoadoutCatalog.PriceOf(line.Entry, multiplier, line.Count)
                });

            // rulesHash is null when the player's own settings or seeded defaults applied.
            Delivered.Add(new JObject
            {
                ["rulesHash"] = RunRules.Hash,
                ["kind"] = kind,
                ["local"] = local,
                ["layer"] = LayerCount.Total,
                ["budget"] = budget,
                ["cost"] = cost,
                ["items"] = lines
            }.ToString(0, new Newtonsoft.Json.JsonConverter[0]));
        }
        catch (Exception error)
        {
            // Any failure is logged and swallowed, so the caller never sees it and no report is
            // added.
            Plugin.Logger.LogWarning("Loadout report failed: " + error.Message);
        }
    }
}
