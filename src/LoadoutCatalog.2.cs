using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CasPrepared
{
    // One item the player can put in an order.
    internal sealed class CatalogEntry
    {
        public string Id;
        public string Name;
        public string Category;
        public string Group;
        public string Description;
        public float BaseValue;
        // The price before any custom price from the rules.
        public float VanillaValue;
        // True for items added through the rules rather than taken from the game's table.
        public bool Extra;

        private bool _iconResolved;
        private UnityEngine.Sprite _icon;
        public Sprite Icon
        {
            get
            {
                // Resolved once, even when no sprite is found.
                if (!_iconResolved)
                {
                    _iconResolved = true;
                    _icon = LoadoutCatalog.SpriteOf(Id);
                }
                return _icon;
            }
        }
    }

    // Everything the shop can sell. It is built from the live Item.GlobalItems table,
    // so every item the game knows about is here and stays accurate under mods.
    internal static class LoadoutCatalog
    {
        public const int MaxPerItem = 50;
        public const int MaxTotalItems = 200;

        // The game's own table. Ammo boxes with a value of 0 have their price derived
        // from the value-per-round of bulk rounds of the same ammo type.
        private static List<CatalogEntry> _base;
        private static Dictionary<string, CatalogEntry> _baseById;

        // The effective catalog = base, minus banned, plus added. Rebuilt only when the
        // item rules change (ItemRules.Revision).
        private static List<CatalogEntry> _entries;
        private static List<string> _groups;
        private static Dictionary<string, CatalogEntry> _byId;
        private static ItemRules _builtRules; // which rules object/revision _entries came from
        /// <summary>
        /// -1 matches no Revision, so the first EnsureBuilt always builds.
        /// </summary>
        private static int _builtRevision = -1;

        // Bumped whenever the effective catalog changes.
        public static int Version { get; private set; }

        public static IReadOnlyList<CatalogEntry> Entries { get { EnsureBuilt(); return (IReadOnlyList<CatalogEntry>)_entries ?? Array.Empty<CatalogEntry>(); } }
        public static IReadOnlyList<string> Groups { get { EnsureBuilt(); return (IReadOnlyList<string>)_groups ?? Array.Empty<string>(); } }

        public static bool TryGet(string id, out CatalogEntry entry)
        {
            EnsureBuilt();
            entry = null;
            return id != null && _byId != null && _byId.TryGetValue(id, out entry);
        }

        // False until the game's item table has been read.
        public static bool IsLoaded { get { EnsureBuilt(); return _base != null; } }

        public static bool TryGetBase(string id, out CatalogEntry entry)
        {
            EnsureBuilt();
            entry = null;
            return id != null && _baseById != null && _baseById.TryGetValue(id, out entry);
        }

        // The game's table as ids.
        public static IEnumerable<string> BaseIds
        {
            get { EnsureBuilt(); return (_base ?? new List<CatalogEntry>()).Select(e => e.Id); }
        }

        // The game's whole item table, for the rule editor's search box. Includes items
        // the shop would normally skip (ammo without its rounds, untradeable ones).
        public static IEnumerable<string> AllItemIds
        {
            get
            {
                return Item.GlobalItems != null
                    ? Item.GlobalItems.Keys.Where(k => !string.IsNullOrEmpty(k) && k != "casprep_supplycrate")
                    : Enumerable.Empty<string>();
            }
        }

        // True for ids in the game's item table, other than the supply crate.
        public static bool IsGameItem(string id)
        {
            return id != null && id != "casprep_supplycrate"
                && Item.GlobalItems != null && Item.GlobalItems.ContainsKey(id);
        }

        public static string NameOf(string id)
        {
            ItemInfo info;
            return id != null && Item.GlobalItems != null && Item.GlobalItems.TryGetValue(id, out info)
                && info != null && !string.IsNullOrEmpty(info.fullName) ? info.fullName : id;
        }

        // The game's default value for one of this item. 0 = the item has no value or
        // it could not be read.
        public static int TraderValueOf(string id)
        {
            ItemInfo info;
            if (id == null || Item.GlobalItems == null || !Item.GlobalItems.TryGetValue(id, out info) || info == null)
                return 0;
            // Items with value <= 0 return 0 without calling DefaultValue. A throwing DefaultValue
            // also gives 0, and negative results clamp to 0.
            if (info.value <= 0) return 0;
            try { return Math.Max(0, info.DefaultValue()); }
            catch { return 0; }
        }

        // Pure pricing math, kept here so every caller agrees. BaseValue is already the
        // per-round price for ammo (see BuildBase()), so this is plain multiplication,
        // rounded up.
        public static long PriceOf(CatalogEntry entry, float multiplier, int count = 1)
        {
            // count <= 0 and negative multipliers give 0. The small epsilon keeps float noise from
            // rounding up a whole number: BaseValue 0.1f × 10 is 1.0000000149, which gives 1
            // rather than 2.
            if (count <= 0) return 0;
            double raw = (double)entry.BaseValue * Math.Max(0f, multiplier) * count;
            return Math.Max(0L, (long)Math.Ceiling(raw - 0.000001));
        }

        // Whether this item has a prefab to spawn from.
        public static bool IsSpawnable(string id)
        {
            return GetPrefab(id) != null;
        }

        private static readonly Dictionary<string, UnityEngine.GameObject> PrefabCache = new Dictionary<string, UnityEngine.GameObject>();
        private static readonly Dictionary<string, UnityEngine.Sprite> SpriteCache = new Dictionary<string, UnityEngine.Sprite>();

        // Which rules right now? Most callers just read the Local store, but a client
        // that has received a server's rules installs them into a different object, so
        // the catalog, the shop and the rule editor must all be able to ask which.
        public static Func<ItemRules> RulesProvider = () => ItemRulesStore.Local;

        /// <summary>
        /// The base table is built once, retried on each access until the game's table has items.
        /// The effective list is rebuilt when the rules object is swapped or its Revision changes.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_base == null) BuildBase();
            if (_base == null) return;

            // A null provider, or one returning null, falls back to Local.
            ItemRules rules = RulesProvider?.Invoke() ?? ItemRulesStore.Local;
            // Both checks are needed: two different rules objects can share the same Revision.
            if (_entries != null && ReferenceEquals(rules, _builtRules) && rules.Revision == _builtRevision)
                return;
            _builtRules = rules;
            _builtRevision = rules.Revision;

            BuildEffective(rules);
        }

        private static void BuildEffective(ItemRules rules)
        {
            List<CatalogEntry> list = new List<CatalogEntry>();
            // Base entries are shared unless custom-priced; Copy keeps the base entry's own
            // BaseValue and VanillaValue intact.
            foreach (CatalogEntry e in _base)
            {
                if (rules.IsBanned(e.Id)) continue;
                float custom;
                // A custom price replaces whatever the table had.
                list.Add(rules.TryGetPrice(e.Id, out custom) ? Copy(e, custom) : e);
            }

            // Items added by hand: anything in the game's table that the base catalog
            // does not hold.
            foreach (string id in rules.Added)
            {
                // Skips added ids that are banned, already in the base table, missing from the
                // game's table, or the supply crate.
                if (rules.IsBanned(id) || _baseById.ContainsKey(id) || !IsGameItem(id)) continue;
                float vanilla = TraderValueOf(id);
                float custom;
                bool hasCustom = rules.TryGetPrice(id, out custom);
                float price = hasCustom ? custom : vanilla;
                // Nothing to sell without a price. Either the game gives one, or the
                // rules set one.
                if (!hasCustom && price <= 0f) continue;

                // Indexing is valid because IsGameItem confirmed the key.
                CatalogEntry extra = NewEntry(id, Item.GlobalItems[id], price);
                extra.VanillaValue = vanilla;
                extra.Extra = true;
                list.Add(extra);
            }

            // Case-insensitive by display name.
            list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

            _entries = list;
            // Ids are unique: base ids come from dictionary keys, and added ids that are already
            // in the base table were skipped.
            _byId = list.ToDictionary(e => e.Id, e => e);
            // Groups listed in GroupOrder come first, in that order. Others follow alphabetically,
            // so "Misc" lands after "Other".
            _groups = list.Select(e => e.Group).Distinct().OrderBy(g =>
            {
                int i = Array.IndexOf(GroupOrder, g);
                return i < 0 ? GroupOrder.Length : i;
            }).ThenBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
            // Bumped on every rebuild, even when the content came out the same.
            Version++;
        }

        private static CatalogEntry Copy(CatalogEntry b, float price)
        {
            return new CatalogEntry
            {
                Id = b.Id, Name = b.Name, Category = b.Category, Group = b.Group,
                Description = b.Description, BaseValue = price, VanillaValue = b.VanillaValue
            };
        }

        private static void BuildBase()
        {
            // Leaves _base null, so the next access tries again.
            if (Item.GlobalItems == null || Item.GlobalItems.Count == 0) return; // item table not loaded yet

            List<CatalogEntry> list = new List<CatalogEntry>();
            List<(string id, ItemInfo info, AmmoScript ammo)> roundlessAmmo = new List<(string, ItemInfo, AmmoScript)>();
            Dictionary<GunScript.AmmoType, float> perRound = new Dictionary<GunScript.AmmoType, float>();

            foreach (KeyValuePair<string, ItemInfo> kv in Item.GlobalItems)
            {
                string id = kv.Key;
                ItemInfo info = kv.Value;
                // The supply crate is not something to put in an order.
                if (info == null || string.IsNullOrEmpty(id) || id == "casprep_supplycrate" || info.untradeable || info.secret) continue;

                // Of zero-value items, only ammo boxes are kept. Their price needs the per-round
                // figures gathered in this loop.
                if (info.value <= 0)
                {
                    AmmoScript ammo = GetAmmo(id);
                    if (ammo != null && ammo.itemType == AmmoScript.AmmoItemType.Box)
                        roundlessAmmo.Add((id, info, ammo));
                    continue;
                }

                int value;
                try { value = info.DefaultValue(); }
                catch { continue; } // a mod's value function must not be able to break us
                if (value <= 0) continue;

                AmmoScript a = GetAmmo(id);
                if (a != null && a.itemType == AmmoScript.AmmoItemType.BulkRound && a.maxRounds > 0)
                {
                    // For example, a bulk-round item worth 30 with maxRounds 60 gives 0.5 per
                    // round.
                    float perBullet = value / (float)a.maxRounds;
                    // Keep the cheapest per-round price seen for each ammo type.
                    if (!perRound.TryGetValue(a.ammoType, out float existing) || perBullet < existing)
                        perRound[a.ammoType] = perBullet;
                }

                list.Add(NewEntry(id, info, value));
            }

            // Runs after every bulk round has been seen, so table order does not matter. A box's
            // BaseValue is its ammo type's per-round price; boxes whose type has no priced bulk
            // round are left out.
            foreach ((string id, ItemInfo info, AmmoScript ammo) in roundlessAmmo)
            {
                if (!perRound.TryGetValue(ammo.ammoType, out float pb) || pb <= 0f) continue;
                list.Add(NewEntry(id, info, pb));
            }

            // An empty result keeps _base null: IsLoaded stays false and building is retried.
            if (list.Count == 0) return;

            // Records the table price before any custom price replaces BaseValue.
            foreach (CatalogEntry e in list)
                e.VanillaValue = e.BaseValue;
            _base = list;
            _baseById = list.ToDictionary(e => e.Id, e => e);
        }

        private static CatalogEntry NewEntry(string id, ItemInfo info, float value)
        {
            return new CatalogEntry
            {
                Id = id,
                Name = string.IsNullOrEmpty(info.fullName) ? id : info.fullName,
                Category = info.category ?? string.Empty,
                Group = GroupOf(id, info),
                Description = info.description ?? string.Empty,
                BaseValue = value
            };
        }

        // The shop tabs. Ammo and guns get their own tabs, wearables go under Gear;
        // everything else is grouped by its own category.
        private static string GroupOf(string id, ItemInfo info)
        {
            // Order matters: an ammo prefab wins over a gun component, and both win over wearable.
            var go = GetPrefab(id);
            if (go != null)
            {
                if (go.GetComponent<AmmoScript>() != null) return "Ammo";
                if (go.GetComponent<GunScript>() != null) return "Weapons";
            }
            if (info.wearable) return "Gear";

            string c = (info.category ?? string.Empty).Trim();
            if (c.Length == 0 || c.Equals("custom", StringComparison.OrdinalIgnoreCase) ||
                c.Equals("trash", StringComparison.OrdinalIgnoreCase))
                return "Other";
            // Normalises case, so "MEDICAL" becomes "Medical" and matches GroupOrder.
            return char.ToUpperInvariant(c[0]) + c.Substring(1).ToLowerInvariant();
        }

        private static readonly string[] GroupOrder =
            { "Weapons", "Ammo", "Gear", "Medical", "Drug", "Food", "Water", "Tool", "Utility", "Container", "Other" };

        // The display sprite for an item prefab, if it has one.
        internal static Sprite SpriteOf(string id)
        {
            // Misses are cached as null too, so an item without a sprite is not searched again.
            if (SpriteCache.TryGetValue(id, out Sprite cached)) return cached;
            Sprite sprite = null;
            var go = GetPrefab(id);
            if (go != null)
            {
                SpriteRenderer sr = go.GetComponent<SpriteRenderer>();
                if (sr == null) sr = go.GetComponentInChildren<SpriteRenderer>(true);
                if (sr != null && sr.sprite != null) sprite = sr.sprite;
            }
            SpriteCache[id] = sprite;
            return sprite;
        }
        private static GameObject GetPrefab(string id)
        {
            if (PrefabCache.TryGetValue(id, out GameObject go)) return go;
            // The id is used as the Resources path. Load failures are cached as null and never
            // retried.
            try { go = Resources.Load(id) as GameObject; }
            catch { go = null; }
            PrefabCache[id] = go;
            return go;
        }

        private static AmmoScript GetAmmo(string id)
        {
            GameObject go = GetPrefab(id);
            return go != null ? go.GetComponent<AmmoScript>() : null;
        }

        // A spawned bulk-round ammo item is filled to its full round count.
        public static void PrepareSpawned(GameObject go)
        {
            AmmoScript ammo;
            // Only bulk rounds are filled; boxes keep the rounds they spawned with.
            if (go != null && go.TryGetComponent(out ammo) && ammo.itemType == AmmoScript.AmmoItemType.BulkRound)
                ammo.rounds = ammo.maxRounds;
        }
    }
}
