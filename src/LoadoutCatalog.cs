/*
 * Builds the shop's item catalog from the game's global item table in two layers: a base list
 * priced from trader values, computed once, and an effective list that layers the current run
 * rules on top of it. Every public accessor calls EnsureBuilt first, so building happens lazily
 * and is retried while the game's item table is still empty. The effective lists are rebuilt only
 * when the rules object or its Revision changes, and Version is bumped on each rebuild. Prefab and
 * sprite lookups are cached per id, and a failed lookup is cached as null too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// Game item catalog built from Item.GlobalItems at runtime. The game's own item data decides
    /// what exists, so the mod tracks game updates instead of a shipped list that goes stale.
    /// Loose ammo is priced at the cheapest matching magazine's per-round cost.
    /// </summary>
    internal static class LoadoutCatalog
    {
        public const int DefaultMaxPerItem = 50;
        public const int DefaultMaxTotalItems = 200;

        // Base catalog, built once per game session; effective catalog = base + run config.
        private static List<CatalogEntry> _base;
        /// <summary>
        /// Lets BuildEffective skip added ids that the base list already covers.
        /// </summary>
        private static Dictionary<string, CatalogEntry> _baseById;

        /// <summary>Effective purchasable entries (visible ones only), in catalog order.</summary>
        private static List<CatalogEntry> _entries;
        private static List<string> _groups;
        private static Dictionary<string, CatalogEntry> _byId;

        /// <summary>All effective entries including hidden ones (for the config editor).</summary>
        private static List<CatalogEntry> _all;
        private static List<string> _allGroups;
        private static Dictionary<string, CatalogEntry> _allById;
        /// <summary>
        /// EnsureBuilt compares against these two fields, so either a different rules instance or a
        /// bumped Revision forces a rebuild.
        /// </summary>
        private static ItemRules _builtRules;
        private static int _builtRevision = -1;

        /// <summary>Limits resolve per run at build time (RunRules.Limits).</summary>
        public static int MaxPerItem => RunRules.MaxPerItem;
        public static int MaxTotalItems => RunRules.MaxTotalItems;
        /// <summary>
        /// Incremented once per effective rebuild, so callers can compare it to notice that the
        /// lists were replaced.
        /// </summary>
        public static int Version { get; private set; }
        /// <summary>
        /// While the base cannot be built yet, these return empty lists instead of null.
        /// </summary>
        public static IReadOnlyList<CatalogEntry> Entries { get { EnsureBuilt(); return _entries ?? (IReadOnlyList<CatalogEntry>)Array.Empty<CatalogEntry>(); } }
        public static IReadOnlyList<string> Groups { get { EnsureBuilt(); return _groups ?? (IReadOnlyList<string>)Array.Empty<string>(); } }
        public static IReadOnlyList<CatalogEntry> AllEntries { get { EnsureBuilt(); return _all ?? (IReadOnlyList<CatalogEntry>)Array.Empty<CatalogEntry>(); } }
        public static IReadOnlyList<string> AllGroups { get { EnsureBuilt(); return _allGroups ?? (IReadOnlyList<string>)Array.Empty<string>(); } }
        /// <summary>
        /// Searches every effective entry, hidden ones included, whereas TryGet below only sees
        /// shop-visible entries.
        /// </summary>
        public static bool TryGetAny(string id, out CatalogEntry entry)
        {
            EnsureBuilt();
            entry = null;
            return id != null && _allById != null && _allById.TryGetValue(id, out entry);
        }

        public static bool TryGet(string id, out CatalogEntry entry)
        {
            EnsureBuilt();
            entry = null;
            return id != null && _byId != null && _byId.TryGetValue(id, out entry);
        }

        public static bool IsLoaded { get { EnsureBuilt(); return _base != null; } }
        /// <summary>
        /// Returns the untouched base entry, priced at its vanilla value, before any run rule is
        /// applied.
        /// </summary>
        public static bool TryGetBase(string id, out CatalogEntry entry)
        {
            EnsureBuilt();
            entry = null;
            return id != null && _baseById != null && _baseById.TryGetValue(id, out entry);
        }
        public static IEnumerable<string> BaseIds { get { EnsureBuilt(); return _base?.Select(e => e.Id) ?? Enumerable.Empty<string>(); } }
        /// <summary>Every item id the game defines (for the editor's add list).</summary>
        public static IEnumerable<string> AllItemIds =>
            Item.GlobalItems != null
                ? Item.GlobalItems.Keys.Where(k => !string.IsNullOrEmpty(k) && k != SupplyCrate.ItemId)
                : Enumerable.Empty<string>();
        /// <summary>True for real game items - the kit is usable but not purchasable as an item.</summary>
        public static bool IsGameItem(string id) => id != null && id != SupplyCrate.ItemId && Item.GlobalItems != null && Item.GlobalItems.ContainsKey(id);
        /// <summary>Item display name (game's fullName) with id fallback.</summary>
        public static string NameOf(string id)
            => id != null && Item.GlobalItems != null && Item.GlobalItems.TryGetValue(id, out var info) && info != null && !string.IsNullOrEmpty(info.fullName) ? info.fullName : id;

        /// <summary>Game trader value (Item.DefaultValue()) for an id; 0 when unknown.</summary>
        public static int TraderValueOf(string id)
        {
            // Unknown ids and null item info both yield 0.
            if (id == null || Item.GlobalItems == null || !Item.GlobalItems.TryGetValue(id, out var info) || info == null)
            {
                return 0;
            }
            // Items whose raw value is not positive count as having no trader value, and
            // DefaultValue is not called for them.
            if (info.value <= 0)
            {
                return 0;
            }
            // Exceptions from DefaultValue and negative results both map to 0.
            try { return Math.Max(0, info.DefaultValue()); }
            catch { return 0; }
        }

        public static long PriceOf(CatalogEntry entry, float multiplier, int count = 1)
        {
            // A zero or negative count costs nothing.
            if (count <= 0)
            {
                return 0;
            }
            // A negative multiplier is clamped to 0, which makes the price 0.
            double raw = (double)entry.BaseValue * Math.Max(0f, multiplier) * count;
            // Rounds up, but subtracts a tiny tolerance first so float noise just above a whole
            // number does not add a unit; for example, BaseValue 2.5 with multiplier 1 and count 3
            // gives raw 7.5 and a price of 8.
            return Math.Max(0, (long)Math.Ceiling(raw - 1e-6));
        }

        public static bool IsSpawnable(string id) => GetPrefab(id) != null;

        private static readonly Dictionary<string, GameObject> PrefabCache = new Dictionary<string, GameObject>();
        /// <summary>
        /// Can be replaced; if it is null or returns null, EnsureBuilt falls back to
        /// RunRules.Items.
        /// </summary>
        public static Func<ItemRules> RulesProvider = () => RunRules.Items;
        private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// Caches null results as well, so an id that failed to load through Resources is never
        /// loaded again.
        /// </summary>
        private static GameObject GetPrefab(string id)
        {
            if (PrefabCache.TryGetValue(id, out var cached))
            {
                return cached;
            }
            GameObject prefab = null;
            try { prefab = Resources.Load(id) as GameObject; }
            catch { prefab = null; }
            PrefabCache[id] = prefab;
            return prefab;
        }

        private static AmmoScript GetAmmo(string id)
        {
            var prefab = GetPrefab(id);
            return prefab != null ? prefab.GetComponent<AmmoScript>() : null;
        }

        /// <summary>
        /// Groups named here come first, in this order; any other group sorts after them
        /// alphabetically.
        /// </summary>
        private static readonly string[] GroupOrder =
        {
            "Weapons", "Ammo", "Gear", "Medical", "Drug", "Food", "Water", "Tool", "Utility", "Container", "Other"
        };
        private static void EnsureBuilt()
        {
            // A failed base build leaves _base null, so the next access tries again.
            if (_base == null) BuildBase();
            if (_base == null) return;
            var rules = RulesProvider?.Invoke() ?? RunRules.Items;
            // Skips the rebuild when the lists already exist for this exact rules instance and
            // revision.
            if (_entries != null && rules == _builtRules && rules.Revision == _builtRevision) return;
            _builtRules = rules;
            _builtRevision = rules.Revision;
            BuildEffective(rules);
        }

        private static void BuildEffective(ItemRules rules)
        {
            var all = new List<CatalogEntry>();
            foreach (var b in _base)
            {
                // Starts from VanillaValue rather than the previous price, so removing an override
                // restores the trader price on the next rebuild.
                var e = Copy(b, rules.TryGetPrice(b.Id, out var p) ? p : b.VanillaValue);
                e.CustomPrice = rules.TryGetPrice(b.Id, out _);
                e.Hidden = rules.IsHidden(b.Id);
                all.Add(e);
            }
            foreach (var id in rules.Added)
            {
                // Added ids that are already in the base list are ignored here, because the loop
                // above has applied their price and hidden flag; ids that are not real game items
                // are ignored too.
                if (!_baseById.ContainsKey(id) && IsGameItem(id))
                {
                    int vanilla = TraderValueOf(id);
                    bool custom = rules.TryGetPrice(id, out var cp);
                    float baseValue = custom ? cp : vanilla;
                    // Without a custom price, an added item needs a positive trader value; a
                    // custom price is kept whatever its value.
                    if (custom || !(baseValue <= 0f))
                    {
                        var n = NewEntry(id, Item.GlobalItems[id], baseValue);
                        n.VanillaValue = vanilla;
                        n.Extra = true;
                        n.CustomPrice = custom;
                        n.Hidden = rules.IsHidden(id);
                        all.Add(n);
                    }
                }
            }
            // Sorted by display name, ignoring case; List.Sort is not stable, so entries with
            // equal names have no fixed order.
            all.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            // Full list (all prices) is the substrate; the shop view drops hidden entries.
            _all = all;
            _allById = all.ToDictionary(e => e.Id, e => e);
            _allGroups = OrderGroups(all);
            // The shop view is filtered from the same sorted list, so it keeps the name order, and
            // its groups come only from visible entries, so a group whose items are all hidden
            // disappears from the shop.
            _entries = all.Where(e => !e.Hidden).ToList();
            _byId = _entries.ToDictionary(e => e.Id, e => e);
            _groups = OrderGroups(_entries);
            Version++;
        }

        /// <summary>
        /// For example, the groups Food, Ammo, Keys and Books order as Ammo, Food, Books, Keys,
        /// because the last two are not in GroupOrder and fall back to alphabetical order.
        /// </summary>
        private static List<string> OrderGroups(IEnumerable<CatalogEntry> list) =>
            list.Select(e => e.Group).Distinct()
                .OrderBy(g => { var i = Array.IndexOf(GroupOrder, g); return i >= 0 ? i : GroupOrder.Length; })
                .ThenBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Makes a fresh instance so that per-rebuild flags never touch the base entry; Extra,
        /// CustomPrice and Hidden keep their defaults here.
        /// </summary>
        private static CatalogEntry Copy(CatalogEntry b, float price) => new CatalogEntry
        {
            Id = b.Id, Name = b.Name, Category = b.Category, Group = b.Group,
            Description = b.Description, BaseValue = price, VanillaValue = b.VanillaValue
        };

        /// <summary>
        /// Works in two passes: the first prices items and records the cheapest per-round magazine
        /// cost for each ammo type, and the second prices loose ammo, which only works once every
        /// magazine has been seen.
        /// </summary>
        private static void BuildBase()
        {
            if (Item.GlobalItems == null || Item.GlobalItems.Count == 0)
            {
                return; // game not initialized yet, retry on next UI access
            }
            var list = new List<CatalogEntry>();
            var perDrop = new List<(string id, ItemInfo info, AmmoScript ammo)>();
            var perRound = new Dictionary<GunScript.AmmoType, float>();
            foreach (var kvp in Item.GlobalItems)
            {
                string id = kvp.Key;
                var info = kvp.Value;
                if (info == null || string.IsNullOrEmpty(id) || id == SupplyCrate.ItemId)
                {
                    continue;
                }
                if (info.untradeable || info.secret)
                {
                    continue;
                }
                // Zero-value items are kept only if they are loose ammo, and they are deferred to
                // the second pass.
                if (info.value <= 0)
                {
                    var ammo = GetAmmo(id);
                    if (ammo != null && ammo.itemType == AmmoScript.AmmoItemType.Loose)
                    {
                        perDrop.Add((id, info, ammo));
                    }
                    continue;
                }
                int value;
                try { value = info.DefaultValue(); }
                catch { continue; }
                if (value <= 0)
                {
                    continue;
                }
                var magazine = GetAmmo(id);
                if (magazine != null && magazine.itemType == AmmoScript.AmmoItemType.Magazine && magazine.maxRounds > 0)
                {
                    // For example, a 30-round magazine worth 300 costs 10 per round; a 20-round
                    // magazine of the same ammo type worth 150 costs 7.5 and replaces it as the
                    // cheapest.
                    float perRd = (float)value / magazine.maxRounds;
                    if (!perRound.TryGetValue(magazine.ammoType, out float best) || perRd < best)
                    {
                        perRound[magazine.ammoType] = perRd;
                    }
                }
                list.Add(NewEntry(id, info, value));
            }
            foreach (var (id, info, ammo) in perDrop)
            {
                // Loose ammo whose ammo type has no priced magazine is left out of the catalog.
                if (perRound.TryGetValue(ammo.ammoType, out float perRd) && perRd > 0f)
                {
                    list.Add(NewEntry(id, info, perRd)); // per-drop crate priced at the matching magazine's per-round cost
                }
            }
            // Leaving _base null here makes EnsureBuilt retry later.
            if (list.Count == 0)
            {
                return;
            }
            foreach (var e in list)
            {
                // Snapshots the computed price as the vanilla value that the rules are measured
                // against.
                e.VanillaValue = e.BaseValue;
            }
            _base = list;
            _baseById = list.ToDictionary(e => e.Id, e => e);
        }

        private static CatalogEntry NewEntry(string id, ItemInfo info, float value) => new CatalogEntry
        {
            Id = id,
            Name = string.IsNullOrEmpty(info.fullName) ? id : info.fullName,
            Category = info.category ?? string.Empty,
            Group = GroupOf(id, info),
            Description = info.description ?? string.Empty,
            BaseValue = value
        };

        /// <summary>
        /// Checks run in a fixed order: a prefab with an AmmoScript counts as Ammo even if it also
        /// has a GunScript, and wearables count as Gear before the category is looked at.
        /// </summary>
        private static string GroupOf(string id, ItemInfo info)
        {
            var prefab = GetPrefab(id);
            if (prefab != null)
            {
                if (prefab.GetComponent<AmmoScript>() != null) return "Ammo";
                if (prefab.GetComponent<GunScript>() != null) return "Weapons";
            }
            if (info.wearable)
            {
                return "Gear";
            }
            string cat = (info.category ?? string.Empty).Trim();
            if (cat.Length == 0 || cat.Equals("custom", StringComparison.OrdinalIgnoreCase) || cat.Equals("trash", StringComparison.OrdinalIgnoreCase))
            {
                return "Other";
            }
            // Normalises the case of the category, so a category of " MEDICAL " becomes Medical.
            return char.ToUpperInvariant(cat[0]) + cat.Substring(1).ToLowerInvariant();
        }

        internal static Sprite SpriteOf(string id)
        {
            if (SpriteCache.TryGetValue(id, out var cached))
            {
                return cached;
            }
            Sprite sprite = null;
            var prefab = GetPrefab(id);
            if (prefab != null)
            {
                var renderer = prefab.GetComponent<SpriteRenderer>();
                if (renderer == null)
                {
                    // Falls back to the first SpriteRenderer among the prefab's children,
                    // including inactive ones.
                    renderer = prefab.GetComponentInChildren<SpriteRenderer>(true);
                }
                if (renderer != null && renderer.sprite != null)
                {
                    sprite = renderer.sprite;
                }
            }
            // A null sprite is cached too, so ids without a sprite are not searched again.
            SpriteCache[id] = sprite;
            return sprite;
        }

        public static void PrepareSpawned(GameObject go)
        {
            // Top magazines off so bought stacks are full.
            if (go != null && go.TryGetComponent<AmmoScript>(out var ammo) && ammo.itemType == AmmoScript.AmmoItemType.Magazine)
            {
                // Only magazines are refilled; loose ammo and other items are left as they
                // spawned.
                ammo.rounds = ammo.maxRounds;
            }
        }
    }
}
