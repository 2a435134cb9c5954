/*
 * Tracks how many biomes a run has crossed, and schedules repeat purchases from that count.
 * Observe builds the total from biomeDepth changes, while Save and Load carry it in run data. Load
 * only ever raises a known count. Number maps totals back to layer numbers, and RepeatDue and
 * NextRepeat split layers into periods of RepeatEveryLayers. CatalogEntry carries one item's
 * listing data and looks up its icon lazily.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasPrepared
{
    // Counts the biomes crossed this run, across endless loops; shared and saved with the run.
    internal static class LayerCount
    {
        // Layers per loop.
        private const int LastLayer = 10;

        private static bool _known; // our own observed count, shared and saved
        private static int _depth; // biomeDepth the total was taken from
        private static int _total; // biomes crossed this run

        /// <summary>
        /// Until anything has been observed or loaded, the current biomeDepth stands in for the
        /// total, or 0 when there is no world.
        /// </summary>
        public static int Total => _known ? _total : WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;

        public static void Reset()
        {
            _known = false;
            _depth = _total = 0;
        }

        public static void Observe()
        {
            var world = WorldGeneration.world;
            if (world == null || !world.worldExists || world.generatingWorld) return;
            int depth = world.biomeDepth;
            if (!_known)
            {
                _known = true;
                // The first observation counts the loops already finished.
                _depth = depth;
                // With depth 3 and 2 finished loops, the total starts at 3 + 2 * 10 = 23.
                _total = depth + world.endlessLoops * LastLayer;
                return;
            }

            int delta = depth - _depth;
            // A drop to 0 from a positive depth is ignored and _depth is not updated. The next
            // nonzero depth then gives a negative delta that counts as one layer: 10 to 0 is
            // ignored, and then 0 to 1 adds 1.
            if (delta == 0 || depth == 0 && _depth > 0) return;
            // A forward jump counts every layer skipped, so going from 3 to 5 adds 2.
            _total += delta > 0 ? delta : 1;
            _depth = depth;
        }

        public static void Save(JObject data)
        {
            // Absent means unobserved; a load never moves a known count back.
            if (!_known) return;
            data["layersTotal"] = _total;
            data["layerDepth"] = _depth;
        }

        public static void Load(JObject data)
        {
            int? total = data.Value<int?>("layersTotal");
            int? depth = data.Value<int?>("layerDepth");
            // The saved pair is adopted only when both values exist and the total exceeds any
            // count already known.
            if (total == null || depth == null || _known && _total >= total.Value) return;
            _known = true;
            _total = total.Value;
            _depth = depth.Value;
        }

        // The layer number a total maps to, counted from the current biomeDepth and wrapped past
        // the last layer.
        public static int Number(int total)
        {
            if (WorldGeneration.world == null) return total + 1;
            // With biomeDepth 4 and Total 14, a total of 17 gives n = 7 and returns 8. A total of
            // 22 gives 12, which wraps to 2 and returns 3.
            int n = WorldGeneration.world.biomeDepth + (total - Total);
            // Only totals ahead of the current one wrap. Earlier ones are just clamped at 0.
            if (total > Total)
                while (n > LastLayer) n -= LastLayer;
            return Mathf.Max(0, n) + 1;
        }

        public static bool RepeatOn => RunRules.Get(ModConfig.RepeatEnabled)
            && RunRules.Get(ModConfig.RepeatEveryLayers) > 0;

        // A purchase is due again once a new period, counted from the start layer, has begun
        // since it was bought.
        private static int RepeatsBy(int layer, int start)
            => Mathf.Max(0, layer - start) / RunRules.Get(ModConfig.RepeatEveryLayers);

        /// <summary>
        /// Periods count from start. With every 3 and start 2, layer 7 falls in period 1 and layer
        /// 4 in period 0, so RepeatDue(4, 2, 7) is true. RepeatOn short-circuits first, so
        /// RepeatsBy never divides by zero or a negative interval.
        /// </summary>
        public static bool RepeatDue(int lastPurchase, int start, int now)
            => RepeatOn && RepeatsBy(now, start) > RepeatsBy(lastPurchase, start);

        public static int NextRepeat(int layer, int start)
        {
            if (!RepeatOn) return -1;
            // This is the first layer of the next period: with start 2, every 3 and layer 7, it is
            // 2 + 2 * 3 = 8.
            return start + (RepeatsBy(layer, start) + 1) * RunRules.Get(ModConfig.RepeatEveryLayers);
        }
    }

    // One loadout item.
    internal sealed class CatalogEntry
    {
        public string Id;
        public string Name;
        public string Category;
        public string Group;
        public string Description;
        public float BaseValue;
        public float VanillaValue;
        public bool Extra;
        public bool Hidden;
        public bool CustomPrice;

        public bool NotListed; // loaded but not in the path's stock or extras
        private bool _iconResolved;

        private UnityEngine.Sprite _icon;

        /// <summary>
        /// The lookup runs once per entry, and a null result is cached as well.
        /// </summary>
        public UnityEngine.Sprite Icon
        {
            get
            {
                if (!_iconResolved)
                {
                    _iconResolved = true;
                    _icon = LoadoutCatalog.SpriteOf(Id);
                }

                return _icon;
            }
        }
    }
}
