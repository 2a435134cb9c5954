/*
 * Holds the item rules in four ordinal string collections plus the HideAll flag. Every mutating
 * method funnels through Changed, which bumps Revision and recomputes Hash from the canonical
 * JSON. Because ToJson sorts every collection, two rule sets with the same contents hash the same
 * whatever order they were built in. ReplaceWith rebuilds the whole state from JSON, skipping
 * unreadable entries, and may adopt a supplied hash instead of computing one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasPrepared
{
    // The item rules behind the Items tab, and the shape the host syncs to clients.
    // Banned items never spawn; a host price replaces an item's loaded price. A host rule may name
    // an item id the loader doesn't know; clients carry it in the snapshot unused, so the host's
    // rules file can hold items a client hasn't installed yet and still stay in sync.
    internal sealed class ItemRules
    {
        private const string KeyPrices = "prices";
        private const string KeyBanned = "banned";
        private const string KeyAdded = "added";
        private const string KeyHideAll = "hideAll";
        private const string KeyShown = "shown";

        /// <summary>
        /// This is the inclusive upper bound that IsValidPrice accepts for a price.
        /// </summary>
        public const float MaxPrice = 1000000f;

        private readonly Dictionary<string, float> _prices =
            new Dictionary<string, float>(StringComparer.Ordinal);

        private readonly HashSet<string> _banned = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _added = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _shown = new HashSet<string>(StringComparer.Ordinal);

        public ItemRules()
        {
            // Hashing the empty rules here means Hash is never null, even before any change.
            Hash = ComputeHash();
        }

        public IReadOnlyDictionary<string, float> Prices => _prices;
        public IEnumerable<string> Banned => _banned;
        public IEnumerable<string> Added => _added;
        public int BannedCount => _banned.Count;
        public int AddedCount => _added.Count;

        // Under hide-all the shown items are the exceptions; outside it they mean nothing.
        public IEnumerable<string> Shown => _shown;
        public bool HideAll { get; private set; }

        public int HiddenCount(IEnumerable<string> listed) => listed.Count(IsHidden);

        public bool IsEmpty => _prices.Count == 0 && _banned.Count == 0 && _added.Count == 0
            && _shown.Count == 0 && !HideAll;

        public int Revision { get; private set; }
        public string Hash { get; private set; }

        public bool TryGetPrice(string id, out float price)
        {
            return _prices.TryGetValue(id, out price);
        }

        public bool IsAdded(string id)
        {
            return _added.Contains(id);
        }

        /// <summary>
        /// The checks run in order: a ban always hides, added items and the non-hide-all mode show,
        /// and under hide-all only items in _shown show.
        /// </summary>
        public bool IsHidden(string id)
        {
            if (_banned.Contains(id)) return true;
            if (!HideAll || _added.Contains(id)) return false;
            return !_shown.Contains(id);
        }

        // Returns true when anything changed.
        public bool SetHidden(string id, bool hidden)
        {
            if (IsHidden(id) == hidden) return false;
            if (hidden)
            {
                // Under hide-all, a non-added item is hidden by dropping its exception; an added
                // item, or any item outside hide-all, needs a ban. For example, with hide-all on
                // and "x" neither added nor shown, SetHidden("x", false) removes any ban and adds
                // "x" to _shown.
                if (HideAll && !_added.Contains(id)) _shown.Remove(id);
                else _banned.Add(id);
            }
            else
            {
                _banned.Remove(id);
                if (HideAll && !_added.Contains(id)) _shown.Add(id);
            }

            Changed();
            return true;
        }

        // Everything off, clearing the earlier exceptions. Added items stay on; unticking one
        // hides just it.
        public void HideEverything()
        {
            HideAll = true;
            _shown.Clear();
            // Only bans on added items survive, since those are the one way to hide an added item
            // under hide-all.
            _banned.RemoveWhere(id => !_added.Contains(id));
            Changed();
        }

        public void ShowEverything()
        {
            HideAll = false;
            _shown.Clear();
            _banned.Clear();
            Changed();
        }


        /// <summary>
        /// The price is stored as given; only ReplaceWith checks it with IsValidPrice.
        /// </summary>
        public void SetPrice(string id, float price)
        {
            _prices[id] = price;
            Changed();
        }

        public bool ResetPrice(string id)
        {
            bool removed = _prices.Remove(id);
            if (removed) Changed();
            return removed;
        }

        public int ResetAllPrices()
        {
            int count = _prices.Count;
            _prices.Clear();
            if (count > 0) Changed();
            return count;
        }

        public bool Add(string id)
        {
            bool added = _added.Add(id);
            if (added) Changed();
            return added;
        }

        // Removing an added item also sheds its price and any ban on it.
        public bool Remove(string id)
        {
            // Only added items can be removed; for any other id nothing changes and false is
            // returned.
            if (!_added.Remove(id)) return false;
            _prices.Remove(id);
            _banned.Remove(id);
            _shown.Remove(id);
            Changed();
            return true;
        }

        private void Changed()
        {
            // Revision rises on every change, so observers can detect edits without comparing
            // contents.
            Revision++;
            Hash = ComputeHash();
        }

        public JObject ToJson()
        {
            var prices = new JObject();
            // Ordinal ordering makes the JSON, and so the hash, independent of insertion order.
            foreach (var kv in _prices.OrderBy(p => p.Key, StringComparer.Ordinal))
                prices[kv.Key] = kv.Value;

            return new JObject
            {
                [KeyPrices] = prices,
                [KeyBanned] = new JArray(_banned.OrderBy(x => x, StringComparer.Ordinal)),
                [KeyAdded] = new JArray(_added.OrderBy(x => x, StringComparer.Ordinal)),
                [KeyHideAll] = HideAll,
                [KeyShown] = new JArray(_shown.OrderBy(x => x, StringComparer.Ordinal))
            };
        }

        // Entries that aren't a readable price are skipped, so a broken file costs only itself.
        // A loaded rule set keeps the hash its host sent; without one the hash is computed from
        // the rules.
        public void ReplaceWith(JToken json, string hash = null)
        {
            _prices.Clear();
            _banned.Clear();
            _added.Clear();
            _shown.Clear();
            HideAll = false;
            // State is cleared first, so a non-object token leaves empty rules.
            if (json is JObject root)
            {
                if (root[KeyPrices] is JObject prices)
                {
                    foreach (var p in prices.Properties())
                    {
                        if (string.IsNullOrWhiteSpace(p.Name)) continue;
                        // Only numeric tokens are read, so a price written as the string "5"
                        // becomes NaN and is skipped.
                        float price = p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer
                            ? p.Value.Value<float>() : float.NaN;
                        if (IsValidPrice(price)) _prices[p.Name] = price;
                    }
                }

                ReadSet(root[KeyBanned], _banned);
                ReadSet(root[KeyAdded], _added);
                ReadSet(root[KeyShown], _shown);
                // HideAll is set only by a real JSON true; a string "true" or a missing key leaves
                // it off.
                HideAll = root[KeyHideAll]?.Type == JTokenType.Boolean && root.Value<bool>(KeyHideAll);
            }

            // Revision rises even when the new rules equal the old ones.
            Revision++;
            // A supplied hash is kept as given without being checked against the rules just read.
            Hash = string.IsNullOrEmpty(hash) ? ComputeHash() : hash;
        }

        public static bool IsValidPrice(float price)
        {
            // The range is 0 to MaxPrice inclusive; NaN and both infinities are rejected.
            return !float.IsNaN(price) && !float.IsInfinity(price) && price >= 0f
                && price <= MaxPrice;
        }

        private static void ReadSet(JToken token, HashSet<string> into)
        {
            if (!(token is JArray array)) return;
            foreach (var item in array)
            {
                // Non-string and blank entries are skipped, and duplicates collapse into the set.
                string id = item.Type == JTokenType.String ? item.Value<string>() : null;
                if (!string.IsNullOrWhiteSpace(id)) into.Add(id);
            }
        }

        // FNV-1a over the canonical JSON: matching hashes mean matching rule sets.
        private string ComputeHash()
        {
            string json = ToJson().ToString(Formatting.None);
            // These are the standard 64-bit FNV offset basis and prime.
            ulong hash = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(json))
            {
                hash ^= b;
                hash *= 1099511628211UL;
            }

            // "x16" gives 16 zero-padded lowercase hex digits, so equal hashes compare equal as
            // strings.
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}
