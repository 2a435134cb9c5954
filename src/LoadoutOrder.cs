/*
 * Checks a requested loadout for availability, per-item and total caps and budget, or rolls a
 * random loadout within a budget, then spawns a crate and loads the resulting lines into it. Build
 * and Random both produce the list of Line records that Spawn consumes. The price multiplier comes
 * from RunRules, as do the budget and random-condition flag when they are not passed in. Build
 * returns an error message or null, so an order should be spawned only after it returns null.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CasPrepared;

internal static class LoadoutOrder
{
    private const int MaxRandomPerItem = 3; // duplicates allowed, but not infinitely many of one item
    private const int MaxRandomItems = 40;  // cap on items rolled

    public static string Build(IEnumerable<KeyValuePair<string, int>> items, out List<Line> order, out long cost, out int total)
        => Build(items, RunRules.Get<int>(ModConfig.Budget), out order, out cost, out total);

    /// <summary>
    /// Stops at the first failure and returns its message, leaving order, cost and total holding
    /// what was gathered up to that point. A zero or negative count is skipped rather than
    /// rejected, but an unknown or unspawnable key fails the order even with count zero, because
    /// the availability check comes first.
    /// </summary>
    public static string Build(IEnumerable<KeyValuePair<string, int>> items, int budget, out List<Line> order, out long cost, out int total)
    {
        order = new List<Line>();
        cost = 0;
        total = 0;
        if (items == null) return "Nothing selected.";
        var mult = RunRules.Get<float>(ModConfig.PriceMultiplier);
        foreach (var kvp in items)
        {
            if (!LoadoutCatalog.TryGet(kvp.Key, out var entry) || !LoadoutCatalog.IsSpawnable(entry.Id))
                return "Item is not available: " + kvp.Key;
            int n = kvp.Value;
            if (n <= 0) continue;
            if (n > LoadoutCatalog.MaxPerItem)
                return "Too many of " + entry.Name + " (max " + LoadoutCatalog.MaxPerItem + ").";
            total += n;
            cost += LoadoutCatalog.PriceOf(entry, mult, n);
            order.Add(new Line { Entry = entry, Count = n });
        }

        if (order.Count == 0) return "Nothing selected.";
        if (total > LoadoutCatalog.MaxTotalItems)
            return "Too many items (max " + LoadoutCatalog.MaxTotalItems + ").";
        // Equality passes: with cost 500 and budget 500 the order is accepted.
        if (cost > budget)
            return "Loadout costs " + cost + ", budget is " + budget + ".";
        return null;
    }

    // Random loadout keeps picking affordable items until nothing fits the budget or the item cap is reached.
    public static List<Line> Random(int budget, out long cost)
    {
        var mult = RunRules.Get<float>(ModConfig.PriceMultiplier);

        // Candidate pool is nonzero cost and spawnable.
        var pool = new List<CatalogEntry>();
        foreach (var e in LoadoutCatalog.Entries)
            if (LoadoutCatalog.PriceOf(e, mult, 1) > 0 && LoadoutCatalog.IsSpawnable(e.Id))
                pool.Add(e);

        var counts = new Dictionary<string, int>();
        cost = 0;
        int items = 0;
        var cands = new List<(CatalogEntry entry, long next, float weight)>();

        while (items < MaxRandomItems)
        {
            cands.Clear();
            float totalWeight = 0f;
            foreach (var e in pool)
            {
                counts.TryGetValue(e.Id, out int c);
                if (c >= MaxRandomPerItem) continue;
                // This is the marginal price of one more copy, so the summed cost always equals
                // PriceOf of the final counts. For example, if PriceOf gives 100 for one copy and
                // 180 for two, the second copy adds 80.
                long next = LoadoutCatalog.PriceOf(e, mult, c + 1) - LoadoutCatalog.PriceOf(e, mult, c);
                if (cost + next > budget) continue; // off limits, cant afford it
                float w = c == 0 ? 1f : 0.25f; // extra ways to spend the same money lower chance
                cands.Add((e, next, w));
                totalWeight += w;
            }
            if (cands.Count == 0) break; // nothing left affordable or under the cap

            // With weights 1, 0.25 and 1 (total 2.25) and a roll of 1.1, subtracting gives 0.1 and
            // then -0.15, so the second candidate is picked. A roll of exactly 0 picks the first.
            // The last candidate is the default in case float rounding leaves roll above zero.
            float roll = UnityEngine.Random.value * totalWeight;
            var pick = cands[cands.Count - 1];
            foreach (var c in cands)
            {
                roll -= c.weight;
                if (!(roll > 0f)) { pick = c; break; }
            }

            counts.TryGetValue(pick.entry.Id, out int old);
            counts[pick.entry.Id] = old + 1;
            cost += pick.next;
            items++;
        }

        // Build the order lines from the counts
        var order = new List<Line>();
        foreach (var kvp in counts)
            if (LoadoutCatalog.TryGet(kvp.Key, out var e))
                order.Add(new Line { Entry = e, Count = kvp.Value });
        return order;
    }

    public static void Spawn(Body body, List<Line> order)
        => Spawn(body, order, RunRules.Get<bool>(ModConfig.RandomCondition));

    public static void Spawn(Body body, List<Line> order, bool randomCondition)
    {
        Spawn(body.transform.position, order, randomCondition);
    }

    // Drops the supply crate at pos, then loads it with the ordered items.
    public static void Spawn(Vector2 pos, List<Line> order, bool randomCondition, Color? owner = null)
    {
        // Items still spawn at pos when the crate fails, so they end up loose instead of lost.
        var crateGo = Utils.Create("casprep_supplycrate", pos, 0f);
        if (owner.HasValue && crateGo != null)
            SupplyCrateBehaviour.SetOwnerColor(crateGo, owner.Value);
        var crate = crateGo != null ? crateGo.GetComponent<Container>() : null;
        if (crate == null) Plugin.Logger.LogWarning("Supply crate failed to spawn, items will be dropped on the floor.");
        foreach (var line in order)
        {
            for (int i = 0; i < line.Count; i++)
            {
                var go = Utils.Create(line.Entry.Id, pos, 0f);
                LoadoutCatalog.PrepareSpawned(go);
                if (randomCondition) ItemCondition.Apply(go);
                // Items that cannot be created, or that the crate refuses, stay loose at pos.
                if (go == null || crate == null) continue;
                var item = go.GetComponent<Item>();
                if (item != null && crate.CanHoldItem(item))
                    crate.LoadItem(item);
            }
        }
    }

    public sealed class Line
    {
        public CatalogEntry Entry;
        public int Count;
    }
}
