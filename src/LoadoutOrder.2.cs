using System.Collections.Generic;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// Everything between "player picked some items" and "items exist in the world": validating a request against
    /// budget / item limit / spawnable, and spawning the resulting stack.
    /// Must run on the host (Item.LoadItem is an RPC).
    /// </summary>
    internal static class LoadoutOrder
    {
        private const int MaxAmount = 50;
        private const int MaxTotal = 200;

        public sealed class Line
        {
            public CatalogEntry Entry;
            public int Count;
        }

        /// <summary>Null when valid (order/cost/total filled in), otherwise the reason it was rejected.</summary>
        public static string Build(IEnumerable<KeyValuePair<string, int>> items, out List<Line> order, out long cost, out int total)
        {
            order = new List<Line>();
            cost = 0;
            total = 0;
            if (items == null) return "Nothing selected.";

            float mult = ModConfig.PriceMultiplier.Value;
            foreach (KeyValuePair<string, int> pair in items)
            {
                // The availability check runs before the count check, so an unknown or unspawnable
                // key rejects the whole request even when its count is zero.
                if (!LoadoutCatalog.TryGet(pair.Key, out CatalogEntry entry) || !LoadoutCatalog.IsSpawnable(entry.Id))
                    return "Item is not available: " + pair.Key;

                int count = pair.Value;
                // Zero or negative counts are skipped, not rejected. If every count is zero, the
                // order is empty and the result is "Nothing selected."
                if (count <= 0) continue;
                if (count > MaxAmount)
                    return string.Format("Too many of {0} (max {1}).", entry.Name, MaxAmount);

                total += count;
                cost += LoadoutCatalog.PriceOf(entry, mult, count);
                order.Add(new Line { Entry = entry, Count = count });
            }

            if (order.Count == 0) return "Nothing selected.";
            // Limits are checked only after the loop. Five lines of 50 each pass the per-item
            // check but total 250, which is more than 200.
            if (total > MaxTotal)
                return string.Format("Too many items (max {0}).", MaxTotal);
            if (cost > ModConfig.Budget.Value)
                return string.Format("Loadout costs {0}, budget is {1}.", cost, ModConfig.Budget.Value);

            return null;
        }

        /// <summary>Crate first so it becomes a holder the rest are loaded into; if the crate cannot be placed, everything is dropped where the player stands.</summary>
        public static void Spawn(Body body, List<Line> order)
        {
            Vector2 pos = body.transform.position;

            // The crate is created before any item, so it already exists when the items are loaded
            // into it.
            GameObject crateObj = Utils.Create("casprep_supplycrate", pos, 0f);
            Container crate = crateObj != null ? crateObj.GetComponent<Container>() : null;
            if (crate == null)
                Plugin.Logger.LogWarning("Supply crate failed to spawn, items will be dropped on the floor.");


            foreach (Line line in order)
                for (int i = 0; i < line.Count; i++)
                {
                    GameObject instance = Utils.Create(line.Entry.Id, pos, 0f);
                    LoadoutCatalog.PrepareSpawned(instance);
                    if (instance == null || crate == null) continue;

                    Item item = instance.GetComponent<Item>();
                    // Items the crate cannot hold stay where they were created, at the player's
                    // position.
                    if (item != null && crate.CanHoldItem(item))
                        crate.LoadItem(item);
                }

        }
    }
}
