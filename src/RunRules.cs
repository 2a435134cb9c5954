/*
 * Holds the settings of a run whose rules come from outside. Another mod hands TrySet a JSON text,
 * Parse checks it field by field and builds a RuleSet, and while that set is current Get, Items,
 * MaxPerItem and MaxTotalItems read from it instead of the player's config. When no set was given
 * but a seeded run is active, a cached set of CasPrepared's defaults takes its place. Tick acts
 * only when called: it logs when settings lock or unlock, and it drops a set once a world has come
 * and gone. Each set carries a hash of its values so that reports can name the rules they were
 * priced under.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using CasPrepared.Interop;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CasPrepared;

// Settings for runs whose rules were set by another mod. They replace ModConfig for that run: Get returns them.
// Without them the run keeps the player's own settings.
internal static class RunRules
{
    /// <summary>
    /// Only rule texts whose version field equals this number are accepted. A missing version reads
    /// as 0 and is refused.
    /// </summary>
    private const int FormatVersion = 1;

    /// <summary>
    /// One parsed rule text. Values maps each config entry to a boxed value of that entry's own
    /// type, so Get can cast it straight back.
    /// </summary>
    private sealed class RuleSet
    {
        public string Hash;
        public readonly Dictionary<ConfigEntryBase, object> Values = new Dictionary<ConfigEntryBase, object>();
        public readonly ItemRules Items = new ItemRules();
        /// <summary>
        /// Used when the text sets no maxPerItem or maxTotalItems. They equal the upper bounds
        /// Parse accepts for these two fields.
        /// </summary>
        public int MaxPerItem = LoadoutCatalog.DefaultMaxPerItem;
        public int MaxTotalItems = LoadoutCatalog.DefaultMaxTotalItems;
    }

    /// <summary>
    /// Set by TrySet and dropped by Clear or Tick. It takes priority over _defaults.
    /// </summary>
    private static RuleSet _set;
    /// <summary>
    /// Built by Defaults the first time a seeded run needs it, then kept.
    /// </summary>
    private static RuleSet _defaults;

    /// <summary>
    /// Active as of the last Tick, so Tick logs only when this changes.
    /// </summary>
    private static bool _wasActive;
    /// <summary>
    /// Whether Tick has seen a world since the current set was installed.
    /// </summary>
    private static bool _worldSeen;

    /// <summary>
    /// True both for rules from another mod and for a seeded run on defaults.
    /// </summary>
    public static bool Active { get { return Current != null; } }

    // A seeded run without rules of its own uses CasPrepared's defaults.
    private static RuleSet Current
    {
        get
        {
            if (_set != null) return _set;
            // With no set and no seeded run there are no rules, and every reader falls back to the
            // player's config.
            if (!DailySeedsLink.RunActive) return null;
            return Defaults;
        }
    }

    private static RuleSet Defaults
    {
        get
        {
            if (_defaults != null) return _defaults;
            // A text holding only the version gives every Keys entry its config default, Enabled
            // true, the CasPrepared provider, no item prices and the 50/200 caps.
            RuleSet rules = Parse("{\"version\":" + FormatVersion + "}");
            // These stay with the player's own settings.
            rules.Values.Remove(ModConfig.Enabled);
            rules.Values.Remove(ModConfig.ItemProvider);
            rules.Values.Remove(ModConfig.AllowStarterKitsPhysical);
            // After these removals Get returns the player's own values for the three entries. Hash
            // still reports null here, because _set is null.
            _defaults = rules;
            return rules;
        }
    }

    // null unless another mod has set the rules.
    public static string Hash { get { return _set != null ? _set.Hash : null; } }

    /// <summary>
    /// A value held in the current set wins over the player's entry.Value. With a set whose budget
    /// is 300, Get(ModConfig.Budget) gives 300 whatever the player chose. On defaults,
    /// Get(ModConfig.Enabled) still gives the player's choice, because that key was removed.
    /// </summary>
    public static T Get<T>(ConfigEntry<T> entry)
    {
        RuleSet rules = Current;
        object value;
        return rules != null && rules.Values.TryGetValue(entry, out value) ? (T) value : entry.Value;
    }

    public static int RepeatBudget
    {
        get
        {
            // A repeat budget of 0 means the main budget is used. With repeat 0 and budget 500
            // this returns 500; with repeat 200 it returns 200. Both values go through Get.
            int own = Get(ModConfig.RepeatBudget);
            return own > 0 ? own : Get(ModConfig.Budget);
        }
    }

    /// <summary>
    /// Outside any rules, the player's locally stored item rules apply.
    /// </summary>
    public static ItemRules Items { get { return Current != null ? Current.Items : ItemRulesStore.Local; } }

    // On a client these are the host's values.
    public static int MaxPerItem
    {
        get
        {
            // A client in a running session reports the caps the host sent, whether or not rules
            // are set locally.
            if (Together.Net.IsRunning && !Together.Net.IsServer) return LoadoutClient.HostMaxPerItem;
            return Current != null ? Current.MaxPerItem : LoadoutCatalog.DefaultMaxPerItem;
        }
    }

    public static int MaxTotalItems
    {
        get
        {
            if (Together.Net.IsRunning && !Together.Net.IsServer) return LoadoutClient.HostMaxTotalItems;
            return Current != null ? Current.MaxTotalItems : LoadoutCatalog.DefaultMaxTotalItems;
        }
    }

    private static Dictionary<string, ConfigEntryBase> _keys;

    /// <summary>
    /// Maps each JSON rule name to its config entry, with names matched case-sensitively. This map
    /// also decides which entries a set fills in and the order in which they enter the hash.
    /// </summary>
    private static Dictionary<string, ConfigEntryBase> Keys
    {
        get
        {
            if (_keys != null) return _keys;
            _keys = new Dictionary<string, ConfigEntryBase>(StringComparer.Ordinal)
            {
                { "budget", ModConfig.Budget },
                { "priceMultiplier", ModConfig.PriceMultiplier },
                { "windowSeconds", ModConfig.WindowSeconds },
                { "maxDistance", ModConfig.MaxDistance },
                { "crateLifetimeSeconds", ModConfig.CrateLifetimeSeconds },
                { "starterKitsPhysical", ModConfig.AllowStarterKitsPhysical },
                { "randomCondition", ModConfig.RandomCondition },
                { "conditionMinPercent", ModConfig.ConditionMinPercent },
                { "conditionMaxPercent", ModConfig.ConditionMaxPercent },
                { "wetChancePercent", ModConfig.WetChancePercent },
                { "fillMinPercent", ModConfig.FillMinPercent },
                { "fillMaxPercent", ModConfig.FillMaxPercent },
                { "quickstartCrate", ModConfig.QuickstartCrate },
                { "quickstartRandomCondition", ModConfig.QuickstartRandomCondition },
                { "repeatEnabled", ModConfig.RepeatEnabled },
                { "repeatEveryLayers", ModConfig.RepeatEveryLayers },
                { "repeatBudget", ModConfig.RepeatBudget }
            };
            return _keys;
        }
    }

    /// <summary>
    /// Parse throws on any failed check, so a refused text leaves the previous rules in place and
    /// returns false with the reason in error.
    /// </summary>
    public static bool TrySet(string json, out string error)
    {
        try
        {
            RuleSet rules = Parse(json);
            _set = rules;
            // Reset so that a world seen under an earlier set cannot make Tick clear the new set
            // on the pre-run screen.
            _worldSeen = false;
            error = null;

            Plugin.Logger.LogInfo("Run rules set by another mod (" + rules.Hash + "): items from " + LoadoutInterop.LocalItemProvider + ", "
                                  + "budget " + Get(ModConfig.Budget) + ", " + rules.Items.Prices.Count + " prices"
                                  + (rules.Items.HideAll ? " (only these items)" : string.Empty) + ".");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            Plugin.Logger.LogWarning("Run rules refused: " + error);
            return false;
        }
    }

    public static void Clear()
    {
        if (_set == null) return;
        _set = null;
        Plugin.Logger.LogInfo("Run rules cleared: back to the player's own settings.");
    }

    // The rules end with the run: once a world was seen, they are cleared back on the pre-run screen.
    public static void Tick()
    {
        // Compares with the state seen at the last call and logs only on a change.
        if (Active != _wasActive)
        {
            _wasActive = Active;
            Plugin.Logger.LogInfo(_wasActive
                ? "Settings locked: " + (_set != null ? "rules set by another mod." : "seeded run without loadout rules, CasPrepared's defaults apply.")
                : "Settings unlocked.");
        }

        // Defaults need no clearing: they stop applying on their own when the seeded run ends.
        if (_set == null) return;

        // Rules set on the pre-run screen survive it until a world has existed. Once the world is
        // gone and the pre-run screen is back, the run is over and the set is cleared.
        if (WorldGeneration.world != null)
            _worldSeen = true;
        else if (_worldSeen && PreRunScript.instance != null)
            Clear();
    }

    private static RuleSet Parse(string json)
    {
        // Empty text is refused here; malformed JSON throws from JObject.Parse.
        if (string.IsNullOrWhiteSpace(json)) throw new Exception("rules are empty");

        JObject root = JObject.Parse(json);
        RuleSet rules = new RuleSet();
        // Every known rule starts at its config default, so rules the text omits take
        // CasPrepared's defaults and not the player's settings.
        foreach (ConfigEntryBase entry in Keys.Values)
            rules.Values[entry] = entry.DefaultValue;

        // A missing version stays 0 and fails the check after the loop. A missing provider means
        // casprepared.
        int version = 0;
        string provider = LoadoutInterop.ProviderCasPrepared;
        bool allowOnly = false;
        var prices = new Dictionary<string, float>(StringComparer.Ordinal);
        var banned = new List<string>();

        foreach (JProperty prop in root.Properties())
        {
            switch (prop.Name)
            {
                case "version": version = ReadInt(prop, 0, int.MaxValue); break;
                case "provider": provider = ReadProvider(prop); break;
                case "allowOnly": allowOnly = ReadBool(prop); break;
                case "prices": ReadPrices(prop, prices); break;
                case "banned": ReadIds(prop, banned); break;
                case "maxPerItem": rules.MaxPerItem = ReadInt(prop, 1, LoadoutCatalog.DefaultMaxPerItem); break;
                case "maxTotalItems": rules.MaxTotalItems = ReadInt(prop, 1, LoadoutCatalog.DefaultMaxTotalItems); break;
                default:
                    ConfigEntryBase entry;
                    // Any other property must be a known rule name; an unknown one refuses the
                    // whole text.
                    if (!Keys.TryGetValue(prop.Name, out entry)) throw new Exception("unknown rule '" + prop.Name + "'");
                    rules.Values[entry] = ReadSetting(prop, entry);
                    break;
            }
        }

        // Checked after every property has been read, so a bad field is reported before a version
        // mismatch.
        if (version != FormatVersion) throw new Exception("rules version " + version + " is not supported (expected " + FormatVersion + ")");

        bool casprepared = provider == LoadoutInterop.ProviderCasPrepared;
        bool starterKits = provider == LoadoutInterop.ProviderStarterKits;
        if (starterKits && !LoadoutInterop.StarterKitsInstalled)
            throw new Exception("provider 'starterkits': Starter Kits is not installed");

        // Provider none leaves Enabled false. Both entries are always written, so under a set from
        // TrySet the player's choice of them does not apply.
        rules.Values[ModConfig.Enabled] = casprepared || starterKits;
        rules.Values[ModConfig.ItemProvider] = starterKits ? ItemProviderChoice.StarterKits : ItemProviderChoice.CasPrepared;

        // With the CasPrepared provider, allowOnly needs a non-empty price list. The multiplier,
        // taken from the text or its default, must also be exactly 1.
        if (allowOnly)
        {
            if (casprepared && prices.Count == 0) throw new Exception("allowOnly needs at least one item in prices");

            if ((float) rules.Values[ModConfig.PriceMultiplier] != 1f) throw new Exception("allowOnly needs priceMultiplier 1");
        }

        // Only once the game's catalogue has been read.
        if (Item.GlobalItems != null && Item.GlobalItems.Count > 0)
            foreach (string id in prices.Keys)
                if (!LoadoutCatalog.IsGameItem(id)) throw new Exception("unknown item '" + id + "'");

        // Priced ids are also listed as added, banned ids pass through unchecked, and hideAll
        // carries allowOnly.
        JObject priceObject = new JObject();
        foreach (KeyValuePair<string, float> pair in prices)
            priceObject[pair.Key] = pair.Value;
        rules.Items.ReplaceWith(new JObject
        {
            ["prices"] = priceObject,
            ["added"] = new JArray(prices.Keys),
            ["banned"] = new JArray(banned),
            ["hideAll"] = allowOnly
        });

        // Hashed last, since the hash covers the finished item rules.
        rules.Hash = ComputeHash(rules);
        return rules;
    }

    private static Exception Bad(JProperty prop, string expected)
    {
        return new Exception("rule '" + prop.Name + "' must be " + expected);
    }

    private static bool IsNumber(JToken token)
    {
        return token.Type == JTokenType.Integer || token.Type == JTokenType.Float;
    }

    private static bool ReadBool(JProperty prop)
    {
        if (prop.Value.Type != JTokenType.Boolean) throw Bad(prop, "true or false");
        return prop.Value.Value<bool>();
    }

    /// <summary>
    /// Only integer tokens pass, so 5.0 or "5" are refused. The value is compared as a double
    /// before the cast, so a number beyond int's range fails the range check instead of wrapping.
    /// For example, maxPerItem 51 is refused as not between 1 and 50.
    /// </summary>
    private static int ReadInt(JProperty prop, int min, int max)
    {
        if (prop.Value.Type != JTokenType.Integer) throw Bad(prop, "a whole number");
        double value = prop.Value.Value<double>();
        if (value < min || value > max) throw Bad(prop, "between " + min + " and " + max);
        return (int) value;
    }

    /// <summary>
    /// Reads a bool, an int, or otherwise a float from any JSON number, matching the entry's type.
    /// The value is then held to the acceptable values the config entry declares, if it declares
    /// any.
    /// </summary>
    private static object ReadSetting(JProperty prop, ConfigEntryBase entry)
    {
        if (entry.SettingType == typeof(bool)) return ReadBool(prop);

        object value;
        if (entry.SettingType == typeof(int))
            value = ReadInt(prop, int.MinValue, int.MaxValue);
        else
        {
            if (!IsNumber(prop.Value)) throw Bad(prop, "a number");
            value = prop.Value.Value<float>();
        }

        AcceptableValueBase acceptable = entry.Description.AcceptableValues;
        if (acceptable != null && !acceptable.IsValid(value)) throw Bad(prop, "in the range of the CasPrepared setting");
        return value;
    }

    private static string ReadProvider(JProperty prop)
    {
        // A non-string value becomes null and is refused along with any unknown name.
        string value = prop.Value.Type == JTokenType.String ? prop.Value.Value<string>() : null;
        if (value != LoadoutInterop.ProviderNone && value != LoadoutInterop.ProviderCasPrepared && value != LoadoutInterop.ProviderStarterKits) throw Bad(prop, "none, casprepared or starterkits");
        return value;
    }

    private static void ReadPrices(JProperty prop, Dictionary<string, float> into)
    {
        JObject obj = prop.Value as JObject;
        if (obj == null) throw Bad(prop, "an object of item: price");
        foreach (JProperty item in obj.Properties())
        {
            // A non-number price becomes NaN before IsValidPrice judges it. Blank item names are
            // refused as well.
            float value = IsNumber(item.Value) ? item.Value.Value<float>() : float.NaN;
            if (string.IsNullOrWhiteSpace(item.Name) || !ItemRules.IsValidPrice(value))
                throw new Exception("bad price of '" + item.Name + "'");
            into[item.Name] = value;
        }
    }

    /// <summary>
    /// Every element must be a string. Duplicates and blank ids are kept as given.
    /// </summary>
    private static void ReadIds(JProperty prop, List<string> into)
    {
        JArray array = prop.Value as JArray;
        if (array == null) throw Bad(prop, "a list of items");
        foreach (JToken token in array)
        {
            if (token.Type != JTokenType.String) throw Bad(prop, "a list of items");
            into.Add(token.Value<string>());
        }
    }

    /// <summary>
    /// Builds a fixed text of every value that shapes the run. The Keys rules come first, in
    /// ordinal name order and written with the invariant culture, so the text does not depend on
    /// the machine's locale. Then come enabled, provider, the two caps written as max=50/200, and
    /// the item rules as unindented JSON.
    /// </summary>
    private static string ComputeHash(RuleSet set)
    {
        StringBuilder builder = new StringBuilder();
        foreach (KeyValuePair<string, ConfigEntryBase> pair in Keys.OrderBy(k => k.Key, StringComparer.Ordinal))
            builder.Append(pair.Key).Append('=').Append(Convert.ToString(set.Values[pair.Value], CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("enabled=").Append(set.Values[ModConfig.Enabled]).Append('\n');
        builder.Append("provider=").Append(set.Values[ModConfig.ItemProvider]).Append('\n');
        builder.Append("max=").Append(set.MaxPerItem).Append('/').Append(set.MaxTotalItems).Append('\n');
        builder.Append(set.Items.ToJson().ToString(0, new JsonConverter[0]));

        // Each UTF-8 byte is XORed into the running value, which is then multiplied by the prime,
        // wrapping at 64 bits. The result is printed as 16 lowercase hex digits, zero-padded, so
        // equal rule sets give equal strings.
        ulong hash = 14695981039346656037UL;
        foreach (byte b in Encoding.UTF8.GetBytes(builder.ToString()))
        {
            hash ^= b;
            hash *= 1099511628211UL;
        }
        return hash.ToString("x16", CultureInfo.InvariantCulture);
    }
}
