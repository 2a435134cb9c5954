/*
 * Holds a shop's item rules: custom prices, banned ids and added ids, each matched by exact
 * ordinal string comparison. Every mutation that actually changes a collection goes through
 * Changed, which bumps Revision and recomputes Hash, so LoadoutCatalog can spot a new revision and
 * rebuild. ToJson sorts all keys and ids ordinally, so equal rules always serialize, and therefore
 * hash, identically whatever order they were added in. ReplaceWith reads the same JSON shape back
 * and drops malformed entries rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CasPrepared
{
    internal sealed class ItemRules
    {
        private const string KeyPrices = "prices";
        private const string KeyBanned = "banned";
        private const string KeyAdded = "added";

        /// <summary>
        /// Inclusive upper bound, enforced by IsValidPrice when rules are read from JSON.
        /// </summary>
        public const float MaxPrice = 1000000f;

        private readonly Dictionary<string, float> _prices = new Dictionary<string, float>(StringComparer.Ordinal);
        private readonly HashSet<string> _banned = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _added = new HashSet<string>(StringComparer.Ordinal);

        public IReadOnlyDictionary<string, float> Prices { get { return _prices; } }
        public IEnumerable<string> Banned { get { return _banned; } }
        public IEnumerable<string> Added { get { return _added; } }

        public int BannedCount { get { return _banned.Count; } }
        public int AddedCount { get { return _added.Count; } }

        // Bumped on every change, so a UI can tell cheaply when it needs repainting.
        public int Revision { get; private set; }

        // Identifies one exact set of rules. Two machines with the same Hash are looking
        // at the same shop.
        public string Hash { get; private set; }

        public ItemRules()
        {
            Hash = ComputeHash();
        }

        public bool TryGetPrice(string id, out float price) { return _prices.TryGetValue(id, out price); }
        public bool IsBanned(string id) { return _banned.Contains(id); }
        public bool IsAdded(string id) { return _added.Contains(id); }

        /// <summary>
        /// Always counts as a change, even when the same price was already set.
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

        /// <summary>
        /// Returns how many prices were cleared; an already empty map leaves Revision and Hash
        /// untouched.
        /// </summary>
        public int ResetAllPrices()
        {
            int count = _prices.Count;
            _prices.Clear();
            if (count > 0) Changed();
            return count;
        }

        public bool Ban(string id)
        {
            bool added = _banned.Add(id);
            if (added) Changed();
            return added;
        }

        public bool Unban(string id)
        {
            bool removed = _banned.Remove(id);
            if (removed) Changed();
            return removed;
        }

        public int UnbanAll()
        {
            int count = _banned.Count;
            _banned.Clear();
            if (count > 0) Changed();
            return count;
        }

        public bool Add(string id)
        {
            bool added = _added.Add(id);
            if (added) Changed();
            return added;
        }

        /// <summary>
        /// Only ids in the added set qualify, so a game item that was merely banned or repriced
        /// returns false here. On success its price and ban go too, so re-adding it starts clean.
        /// </summary>
        public bool Remove(string id)
        {
            if (!_added.Remove(id)) return false;
            // An item that is no longer added drops its price and ban as well.
            _prices.Remove(id);
            _banned.Remove(id);
            Changed();
            return true;
        }

        /// <summary>
        /// Hash is rebuilt from the full JSON, so each change costs time proportional to the size
        /// of the rules.
        /// </summary>
        private void Changed()
        {
            Revision++;
            Hash = ComputeHash();
        }

        public JObject ToJson()
        {
            JObject prices = new JObject();
            // Ordinal ordering makes the output independent of dictionary order, which ComputeHash
            // relies on.
            foreach (KeyValuePair<string, float> pair in _prices.OrderBy(p => p.Key, StringComparer.Ordinal))
                prices[pair.Key] = pair.Value;

            return new JObject
            {
                [KeyPrices] = prices,
                [KeyBanned] = new JArray(_banned.OrderBy(x => x, StringComparer.Ordinal)),
                [KeyAdded] = new JArray(_added.OrderBy(x => x, StringComparer.Ordinal))
            };
        }

        // Replace all rules at once. Callers that pass their own hash get that hash back
        // verbatim; otherwise it is computed from the new rules.
        public void ReplaceWith(JToken json, string hash = null)
        {
            // Clearing first means a null or non-object token yields empty rules, not a mix of old
            // and new.
            _prices.Clear();
            _banned.Clear();
            _added.Clear();

            JObject root = json as JObject;
            if (root != null)
            {
                JObject prices = root[KeyPrices] as JObject;
                if (prices != null)
                {
                    foreach (JProperty p in prices.Properties())
                    {
                        if (string.IsNullOrWhiteSpace(p.Name)) continue;
                        // Only numeric tokens count: a quoted "12" becomes NaN and is dropped, as
                        // are -5 and 1000001, while 0 and 1000000 are kept.
                        float value = p.Value.Type == JTokenType.Float || p.Value.Type == JTokenType.Integer
                            ? p.Value.Value<float>() : float.NaN;
                        if (IsValidPrice(value)) _prices[p.Name] = value;
                    }
                }
                ReadSet(root[KeyBanned], _banned);
                ReadSet(root[KeyAdded], _added);
            }

            // Revision moves even when the new rules equal the old, so the catalog rebuilds after
            // every replace.
            Revision++;
            Hash = string.IsNullOrEmpty(hash) ? ComputeHash() : hash;
        }

        public static bool IsValidPrice(float price)
        {
            return !float.IsNaN(price) && !float.IsInfinity(price) && price >= 0f && price <= MaxPrice;
        }

        private static void ReadSet(JToken token, HashSet<string> into)
        {
            JArray arr = token as JArray;
            if (arr == null) return;
            foreach (JToken t in arr)
            {
                // Non-string elements and blank strings are skipped; duplicates collapse in the
                // set.
                var s = t.Type == JTokenType.String ? t.Value<string>() : null;
                if (!string.IsNullOrWhiteSpace(s)) into.Add(s);
            }
        }

        private string ComputeHash()
        {
            // Each byte is XORed in, then multiplied with 64-bit wraparound; the result is 16
            // zero-padded lowercase hex digits.
            byte[] bytes = Encoding.UTF8.GetBytes(ToJson().ToString(Formatting.None));
            ulong h = 14695981039346656037UL; // FNV-1a offset basis
            foreach (byte b in bytes)
            {
                h ^= b;
                h *= 1099511628211UL;
            }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }
    }
}
