/*
 * Builds one console command, casprep, whose first argument picks a subcommand that reads or
 * changes the loadout settings in ModConfig or the per-item rules in ItemRulesStore.Local.
 * Register must run first: it fills the subcommand list, builds each subcommand's argument
 * description and registers the command with ConsoleCommandRegistry. Execute sends the typed words
 * to the chosen subcommand's Run delegate. PrepareHints swaps the command's argDescription and
 * argAutofill for whichever subcommand is being typed, and takes item completions from caches
 * keyed on the rule revision and the catalogue state. Commands that change something call
 * RequireConfigAccess first, and rule commands save the store right after each change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CUCoreLib.Registries;
using Together;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// All static state here is set up by Register; until then PrepareHints returns early because
    /// _command is null.
    /// </summary>
    internal static class LoadoutCommands
    {
        /// <summary>
        /// PrepareHints compares args[0] against this name case-insensitively; Execute does not
        /// check args[0] itself.
        /// </summary>
        public const string Name = "casprep";

        /// <summary>
        /// Null until Register runs; PrepareHints overwrites its argDescription and argAutofill in
        /// place on each call.
        /// </summary>
        private static Command _command;
        /// <summary>
        /// Subcommand names in registration order; used as the completion list for position 0 in
        /// both the root hints and the per-subcommand hints.
        /// </summary>
        private static List<string> _subNames;
        /// <summary>
        /// Completion map used while no subcommand is recognised yet: position 0 offers every
        /// subcommand name.
        /// </summary>
        private static Dictionary<int, List<string>> _rootFill;

        /// <summary>
        /// One subcommand's text and behaviour; Add leaves Description null and Register fills it
        /// in.
        /// </summary>
        private sealed class Sub
        {
            public string Name;
            public string Help;
            public (string, string)[] Description;
            /// <summary>
            /// One (placeholder, explanation) pair per argument; Help builds the usage string from
            /// the placeholders.
            /// </summary>
            public (string, string)[] Params = Array.Empty<(string, string)>();
            /// <summary>
            /// Gets the index of the argument being typed (0 for the first word after the
            /// subcommand name) and returns completions, or null for none.
            /// </summary>
            public Func<int, List<string>> Fill;
            public Action<string[]> Run; // argumenty tuz za nazwa komendy
        }

        /// <summary>
        /// Help prints the subcommands in this order, and Tab offers their names in the same order.
        /// </summary>
        private static readonly List<Sub> Subs = new List<Sub>();

        /// <summary>Rejestruje jedna komende; jej argumenty zawieraja wszystkie podkomendy.</summary>
        public static void Register()
        {
            // AddSubs must run first, because the loop and the name list below read the filled
            // Subs list.
            AddSubs();
            // Each Description puts the subcommand's own entry (name, help plus host tag) before
            // its parameter entries. For example, reset gets [("reset", help + " (host)"),
            // ("player", "Player name, SteamID or 'all'.")], so hint position 0 describes the
            // subcommand and later positions describe its arguments.
            foreach (Sub s in Subs)
                s.Description = new[] { (s.Name, s.Help + HostTag(s)) }.Concat(s.Params).ToArray();
            _subNames = Subs.Select(s => s.Name).ToList();
            _rootFill = new Dictionary<int, List<string>> { { 0, _subNames } };
            // The command starts with the root description and fill; PrepareHints later replaces
            // both for each input it is given.
            _command = new Command(Name,
                "CasPrepared loadout menu: settings and item list. casprep help lists the commands.",
                Execute, _rootFill, RootArgs);
            ConsoleCommandRegistry.Register(_command);
        }

        /// <summary>
        /// Added after the help text of every subcommand that HostTag does not exempt.
        /// </summary>
        private const string HostOnly = " (host)";

        /// <summary>Menu, help, cheats and giveloadout run for everyone; the other commands are marked as host commands.</summary>
        private static string HostTag(Sub s) => s.Name == "menu" || s.Name == "help" || s.Name == "giveloadout" || s.Name == "cheats"
            ? string.Empty : HostOnly;

        //  Podkomendy ----

        private static void AddSubs()
        {
            // Each run delegate gets only the words after the subcommand name. Where a fill is
            // given, it supplies Tab completions by argument index.
            Add("menu", "Open or close the loadout menu.",
                _ => LoadoutClient.ToggleMenu());
            Add("help", "List the commands.",
                _ => Help());
            Add("status", Describe("show the settings", "list players and their loadout state"),
                _ => Status());
            Add("enable", Describe("turn the loadout menu on or off for new runs",
                                   "turn the loadout menu on or off for sessions you host"),
                p =>
                {
                    // With a value, the lock check runs before parsing, so a locked caller sees
                    // the lock reason even when the word is not on/off. Without a value, the
                    // current state is only logged.
                    if (p.Length >= 1) { RequireConfigAccess(); ModConfig.Enabled.Value = ParseBool(p[0]); }
                    Log("Loadout menu: " + (ModConfig.Enabled.Value ? "ON" : "OFF"));
                },
                i => i == 0 ? OnOffList : null,
                ("on/off", "Omit to show the current state."));
            // IntSetting takes a setter and a getter delegate, so the same show-or-set logic
            // serves every integer setting.
            Add("budget", "Show or set the loadout budget.",
                p => IntSetting(p, "Budget", v => ModConfig.Budget.Value = v, () => ModConfig.Budget.Value),
                null, ("number", "New budget. Omit to show the current value."));
            Add("mult", "Show or set the price multiplier.",
                p => FloatSetting(p, "Price multiplier", v => ModConfig.PriceMultiplier.Value = v,
                    () => ModConfig.PriceMultiplier.Value),
                null, ("number", "Multiplier for all prices (1.0 = trader price)."));
            Add("radius", "Show or set how far (tiles) a player may move from spawn before the menu closes.",
                p => FloatSetting(p, "Max distance", v => ModConfig.MaxDistance.Value = v,
                    () => ModConfig.MaxDistance.Value),
                null, ("tiles", "Distance in world units."));
            Add("cratetime", "Show or set the supply crate lifetime in seconds.",
                p => IntSetting(p, "Crate lifetime", v => ModConfig.CrateLifetimeSeconds.Value = v,
                    () => ModConfig.CrateLifetimeSeconds.Value),
                null, ("seconds", "Lifetime in seconds."));
            // The window setting accepts an off word as well as a number, so the input is
            // normalised before the shared integer path.
            Add("window", "Show or set how long (seconds) the menu stays available after spawn. 0 or off disables the timer.",
                p =>
                {
                    // Any off word is rewritten to "0" because IntSetting only parses integers;
                    // "casprep window none" therefore stores 0.
                    if (p.Length >= 1 && IsOff(p[0])) p = new[] { "0" };
                    IntSetting(p, "Window seconds", v => ModConfig.WindowSeconds.Value = v,
                        () => ModConfig.WindowSeconds.Value);
                    // This runs after the optional set, so the note also appears when the command
                    // only shows a stored value of 0 or below.
                    if (ModConfig.WindowSeconds.Value <= 0)
                        Log("Time limit is off: only the distance limit applies.");
                },
                i => i == 0 ? OffList : null,
                ("seconds/off", "Window length in seconds. 0 / off = no time limit."));
            Add("reset", "Let a player pick a loadout again (opens a new window on their next spawn check).",
                p =>
                {
                    // The lock check comes before the usage check, so a locked caller gets the
                    // lock reason even with no arguments.
                    RequireConfigAccess();
                    if (p.Length < 1) throw new Exception("Usage: casprep reset <player name | steamid | all>");
                    // All remaining words are joined with single spaces, so a player name split
                    // into several console words is rebuilt; the count returned by
                    // LoadoutServer.Reset is then logged.
                    string key = string.Join(" ", p);
                    Log(string.Format("Reset {0} record(s) for '{1}'.", LoadoutServer.Reset(key), key));
                },
                i => i == 0 ? PlayerList(withAll: true) : null,
                ("player", "Player name, SteamID or 'all'."));
            Add("cheats", "Show whether Together cheat rules allow casprep giveloadout.",
                _ => Cheats());
            Add("giveloadout", "(cheat) Open the loadout menu again. Needs sv_cheats (and AllowClientCheatCommands for clients).",
                p =>
                {
                    // Checked before the cheat rules, so outside a session the error is always
                    // this one.
                    if (!Net.IsRunning) throw new Exception("Only works in a multiplayer session.");
                    // A null result means the command is allowed; any other value becomes the
                    // exception text.
                    string blocked = LoadoutServer.CheatBlockReason(Net.IsServer);
                    if (blocked != null) throw new Exception(blocked);
                    // Null stands for the caller; several words are joined so names containing
                    // spaces still arrive whole.
                    LoadoutClient.Give(p.Length >= 1 ? string.Join(" ", p) : null);
                },
                i => i == 0 ? PlayerList(withAll: false) : null,
                ("player", "Optional player name or SteamID. Omit for yourself."));

            //  Zasady przedmiotow ----

            Add("setprice", "Set a custom base price for an item (before the multiplier).", SetPrice,
                i => i == 0 ? Fill(FillKind.Listed) : null,
                ("item", "Item from the list."),
                ("price", "Price per unit before the multiplier."));
            // Item completions come from Fill, which keeps a separate cache for each FillKind;
            // Priced offers only items with a custom price, plus "all".
            Add("resetprice", "Remove a custom price (back to the trader price).", ResetPrice,
                i => i == 0 ? Fill(FillKind.Priced) : null,
                ("item/all", "Item with a custom price, or 'all'."));
            Add("ban", "Hide an item from the list.", Ban,
                i => i == 0 ? Fill(FillKind.Bannable) : null,
                ("item", "Item to hide."));
            Add("unban", "Show a hidden item again.", Unban,
                i => i == 0 ? Fill(FillKind.Banned) : null,
                ("item/all", "Hidden item, or 'all'."));
            // Addable lists catalogue ids that are neither trader base items nor already added.
            Add("additem", "Add an item that traders do not sell.", AddItem,
                i => i == 0 ? Fill(FillKind.Addable) : null,
                ("item", "Any game item."),
                ("price", "Base price. Optional when the item has a trader price."));
            Add("removeitem", "Remove an added item.", RemoveItem,
                i => i == 0 ? Fill(FillKind.Added) : null,
                ("item", "Item added with casprep additem."));
            Add("items", "List custom prices, hidden and added items.",
                _ => ListRules());
        }

        /// <summary>
        /// Builds the help text from the second argument: its first letter is upper-cased and a
        /// full stop is added, so "list players and their loadout state" becomes "List players and
        /// their loadout state.".
        /// </summary>
        private static string Describe(string standalone, string multiplayer) =>
            char.ToUpperInvariant(multiplayer[0]) + multiplayer.Substring(1) + ".";

        /// <summary>
        /// Params is never left null: it is empty when no tuples follow, and an explicit null array
        /// is also replaced by an empty one.
        /// </summary>
        private static void Add(string name, string help, Action<string[]> run, Func<int, List<string>> fill = null,
            params (string, string)[] parameters) =>
            Subs.Add(new Sub { Name = name, Help = help, Run = run, Fill = fill, Params = parameters ?? Array.Empty<(string, string)>() });

        /// <summary>
        /// Case-insensitive lookup by name; a null name gives null, so callers fall back to the
        /// root hints or to the unknown-command error.
        /// </summary>
        private static Sub Find(string name) => name == null
            ? null
            : Subs.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        //  Wykonanie komendy ----

        /// <summary>args[0] = "casprep", args[1] = podkomenda, reszta = argumenty.</summary>
        private static void Execute(string[] args)
        {
            // When only "casprep" was typed, the help list is shown instead of an error.
            if (args.Length < 2) { Help(); return; }
            Sub sub = Find(args[1]) ?? throw new Exception("Unknown command '" + args[1] + "'. Type: casprep help");
            // Skip(2) drops "casprep" and the subcommand name, so p[0] inside Run is the first
            // real argument.
            sub.Run(args.Skip(2).ToArray());
        }

        private static void Help()
        {
            Log("CasPrepared commands (casprep <command> [value]):");
            foreach (Sub s in Subs)
            {
                // Each placeholder is wrapped in brackets; setprice, for example, gets " [item]
                // [price]", and a subcommand without params gets an empty string.
                string usage = s.Params.Length == 0 ? string.Empty
                    : " [" + string.Join("] [", s.Params.Select(p => p.Item1)) + "]";
                Log("  " + s.Name + usage + " - " + s.Help + HostTag(s));
            }
        }

        //  Podpowiedzi ----

        /// <summary>
        /// Dostaje cala wpisana tresc (args[0] = "casprep") i ustawia opis oraz podpowiedzi komendy
        /// dla wpisywanej podkomendy i jej argumentu.
        /// </summary>
        internal static void PrepareHints(string[] args)
        {
            // Returns without changes before Register has run, and for input that is not this
            // command.
            if (_command == null || args == null || args.Length == 0 || !Name.Equals(args[0], StringComparison.OrdinalIgnoreCase))
                return;

            // A subcommand is chosen only once a third element exists, i.e. after its name is
            // complete; while the input has two elements the root hints stay, so Tab can still
            // complete the name.
            Sub sub = args.Length >= 3 ? Find(args[1]) : null;
            if (sub == null)
            {
                _command.argDescription = RootArgs;
                _command.argAutofill = _rootFill;
                return;
            }

            _command.argDescription = sub.Description;

            // HintFill is one dictionary reused on every call, so it is cleared first to drop the
            // previous argument's list.
            HintFill.Clear();
            // Slot 0 keeps the subcommand names so the name already typed can still be completed.
            HintFill[0] = _subNames;
            int p = args.Length - 3;                                            // indeks wpisywanego argumentu tej komendy
            // Example: "casprep setprice ak" gives p = 0, so setprice's Fill(0) supplies the
            // Listed ids and they go into slot 1. One more word gives p = 1; setprice's fill
            // returns null for that index, so slot 2 stays empty.
            if (p >= 0 && sub.Fill != null)
            {
                List<string> fill = sub.Fill(p);
                if (fill != null)
                    HintFill[p + 1] = fill;                                     // pos to p+1, bo pos 0 jest domkniete nazwa subkomendy
            }
            // Assigned even when only slot 0 is filled, replacing the root map.
            _command.argAutofill = HintFill;
        }

        /// <summary>
        /// Per-fill cache. Hints are rebuilt on every Tab click and these lists change only when the item catalogue or the
        /// item rules change, so cache them and rebuild only when one of those changes.
        /// </summary>
        private static readonly Dictionary<FillKind, (string Key, List<string> Ids)> FillCache =
            new Dictionary<FillKind, (string, List<string>)>();

        /// <summary>
        /// Chooses which id set Fill builds; each kind has its own cache entry.
        /// </summary>
        private enum FillKind { Listed, Priced, Bannable, Banned, Addable, Added }

        /// <summary>
        /// Shown as the argument description whenever no subcommand is recognised.
        /// </summary>
        private static readonly (string, string)[] RootArgs =
        {
            ("command", "Type a command, Tab completes. casprep help lists them.")
        };

        /// <summary>
        /// Pre-built & reused across Tab clicks (same rationale as the Fill cache).
        /// </summary>
        private static readonly Dictionary<int, List<string>> HintFill = new Dictionary<int, List<string>>();

        /// <summary>
        /// These same instances end up in HintFill, so any change to them would show in every later
        /// hint.
        /// </summary>
        private static readonly List<string> OnOffList = new List<string> { "on", "off" };
        private static readonly List<string> OffList = new List<string> { "off" };

        /// <summary>
        /// Built fresh on each call, unlike the item fills: the distinct non-empty player names,
        /// with "all" appended when withAll is set.
        /// </summary>
        private static List<string> PlayerList(bool withAll)
        {
            List<string> names = ScavPlayer.AllPlayers
                .Where(p => p != null && !string.IsNullOrEmpty(p.playerName))
                .Select(p => p.playerName).Distinct().ToList();
            if (withAll) names.Add("all");
            return names;
        }

        /// <summary>
        /// Completions for an argument that takes an item id.
        /// </summary>
        private static List<string> Fill(FillKind kind)
        {
            ItemRules rules = ItemRulesStore.Local;
            // The key joins the rules revision, the global item count (0 when GlobalItems is null)
            // and whether the catalogue is loaded, e.g. "7:1200:True"; a change in any part
            // rebuilds the list on the next call.
            string key = rules.Revision + ":" + (Item.GlobalItems?.Count ?? 0) + ":" + LoadoutCatalog.IsLoaded;
            // Each kind is cached separately, so a fresh Listed entry says nothing about Priced.
            if (FillCache.TryGetValue(kind, out var cached) && cached.Key == key)
                return cached.Ids;

            IEnumerable<string> source;
            switch (kind)
            {
                case FillKind.Listed: source = ListedIds(); break;
                // "all" is offered because resetprice accepts it; the same applies to unban below.
                case FillKind.Priced: source = rules.Prices.Keys.Concat(new[] { "all" }); break;
                case FillKind.Bannable: source = ListedIds().Where(id => !rules.IsBanned(id)); break;
                case FillKind.Banned: source = rules.Banned.Concat(new[] { "all" }); break;
                case FillKind.Addable:
                {
                    // A set keeps the exclusion test cheap while the whole catalogue is scanned.
                    HashSet<string> listed = new HashSet<string>(ListedIds());
                    source = LoadoutCatalog.AllItemIds.Where(id => !listed.Contains(id));
                    break;
                }
                // Added is the only kind left at this point.
                default: source = rules.Added; break;
            }

            // Duplicates are dropped and ids are sorted case-insensitively, so the same rules
            // always give the same order.
            List<string> ids = source.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            FillCache[kind] = (key, ids);
            return ids;
        }

        /// <summary>
        /// The visible list is the trader base ids plus the added ids; banned ids are not removed
        /// here.
        /// </summary>
        private static IEnumerable<string> ListedIds() => LoadoutCatalog.BaseIds.Concat(ItemRulesStore.Local.Added);

        //  Zasady przedmiotow ----

        private static void SetPrice(string[] p)
        {
            // The lock check comes before the argument checks, so a locked caller always sees the
            // lock reason.
            RequireConfigAccess();
            if (p.Length < 2) throw new Exception("Usage: casprep setprice <item> <price>");
            // Only ids in ListedIds take a price. When the word matches a catalogue item outside
            // that list, known holds it and the message points to additem.
            string id = ResolveItem(p[0], ListedIds(), out string known) ?? throw new Exception(
                known != null ? "'" + known + "' is not in the list. Add it with: casprep additem " + known + " <price>" : UnknownItem(p[0]));
            float price = ParsePrice(p[1]);
            ItemRulesStore.Local.SetPrice(id, price);
            // The rule changes in memory first and is then written out; every rule command saves
            // directly after its change.
            ItemRulesStore.Save();

            // Used only in the log line: a trader item's vanilla value from its catalogue entry,
            // otherwise the catalogue's trader value.
            float traderValue = LoadoutCatalog.TryGetBase(id, out CatalogEntry entry)
                ? entry.VanillaValue : LoadoutCatalog.TraderValueOf(id);
            Log(LoadoutCatalog.NameOf(id) + " (" + id + "): base price " + Num(price) +
                " (trader " + Num(traderValue) + "), x" + Num(ModConfig.PriceMultiplier.Value) + " multiplier on top.");
        }

        private static void ResetPrice(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep resetprice <item | all>");
            ItemRules rules = ItemRulesStore.Local;

            // "all" is tested case-insensitively before any item resolution.
            if (IsAll(p[0]))
            {
                int count = rules.ResetAllPrices();
                ItemRulesStore.Save();
                Log(string.Format("Removed {0} custom price(s).", count));
                return;
            }

            // Only ids that have a custom price resolve here; the look-alike hint is ignored.
            string id = ResolveItem(p[0], rules.Prices.Keys, out _) ?? throw new Exception(
                "'" + p[0] + "' has no custom price.");
            rules.ResetPrice(id);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + "): back to the trader price.");
            // An added item whose trader value is 0 or less has no price once its custom one is
            // gone, so the log tells the user how to set one again.
            if (rules.IsAdded(id) && LoadoutCatalog.TraderValueOf(id) <= 0)
                Log("It has no trader price, so it stays out of the list until you set one: casprep setprice " + id + " <price>");
        }

        private static void Ban(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep ban <item>");
            string id = ResolveItem(p[0], ListedIds(), out string known) ?? throw new Exception(
                known != null ? "'" + known + "' is not in the list anyway." : UnknownItem(p[0]));
            // A false result from Ban is reported as the item already being hidden.
            if (!ItemRulesStore.Local.Ban(id)) throw new Exception("'" + id + "' is already hidden.");
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") is hidden from the list.");
        }

        private static void Unban(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep unban <item | all>");
            ItemRules rules = ItemRulesStore.Local;

            if (IsAll(p[0]))
            {
                int count = rules.UnbanAll();
                ItemRulesStore.Save();
                Log(string.Format("{0} item(s) back in the list.", count));
                return;
            }

            string id = ResolveItem(p[0], rules.Banned, out _) ?? throw new Exception(
                "'" + p[0] + "' is not hidden.");
            rules.Unban(id);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") is back in the list.");
        }

        private static void AddItem(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep additem <item> [price]");
            if (!LoadoutCatalog.IsLoaded) throw new Exception("The item list is not loaded yet.");
            ItemRules rules = ItemRulesStore.Local;

            // Resolves against the whole catalogue, not only the listed items.
            string id = ResolveItem(p[0], LoadoutCatalog.AllItemIds, out _) ?? throw new Exception(UnknownItem(p[0]));
            // Trader items cannot be added; if the item is one the user hid, the message suggests
            // unban instead.
            if (LoadoutCatalog.TryGetBase(id, out _))
                throw new Exception(rules.IsBanned(id)
                    ? "'" + id + "' is a trader item that you hid. Use: casprep unban " + id
                    : "'" + id + "' is already in the list (traders sell it).");
            if (rules.IsAdded(id)) throw new Exception("'" + id + "' is already added.");
            if (!LoadoutCatalog.IsSpawnable(id)) throw new Exception("'" + id + "' cannot be spawned.");

            // The price is optional. With "additem x" and a trader value of 40, x is added at base
            // 40; with a trader value of 0, the code below throws and asks for a price.
            float? price = p.Length >= 2 ? ParsePrice(p[1]) : (float?)null;
            int traderValue = LoadoutCatalog.TraderValueOf(id);
            if (!price.HasValue && traderValue <= 0)
                throw new Exception("'" + id + "' has no trader price. Give one: casprep additem " + id + " <price>");

            rules.Add(id);
            // A given price is stored as a custom price, so a later resetprice falls back to the
            // trader value.
            if (price.HasValue) rules.SetPrice(id, price.Value);
            ItemRulesStore.Save();
            // Shows the given price, or else the trader value converted to float.
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") added, base price " + Num(price ?? traderValue) + ".");
        }

        private static void RemoveItem(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep removeitem <item>");
            // Resolves only against ids that were added with additem.
            string id = ResolveItem(p[0], ItemRulesStore.Local.Added, out _) ?? throw new Exception(
                "'" + p[0] + "' was not added with casprep additem.");
            ItemRulesStore.Local.Remove(id);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") removed from the list.");
        }

        private static void ListRules()
        {
            ItemRules rules = ItemRulesStore.Local;
            // With no rules of any kind, only a note and the file path are shown.
            if (rules.Prices.Count == 0 && rules.BannedCount == 0 && rules.AddedCount == 0)
            {
                Log("No item rules: the list matches the traders.");
                Log("File: " + ItemRulesStore.FilePath);
                return;
            }

            // The sections below are printed in a fixed order (added, priced, hidden), each sorted
            // case-insensitively and shown only when it has entries.
            if (rules.AddedCount > 0)
            {
                Log("Added:");
                foreach (string id in rules.Added.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Log("  " + LoadoutCatalog.NameOf(id) + " (" + id + ")" + (rules.IsBanned(id) ? " - hidden" : string.Empty));
            }

            if (rules.Prices.Count > 0)
            {
                Log("Custom prices (before the multiplier):");
                foreach (KeyValuePair<string, float> pair in rules.Prices.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    // Same trader-value lookup as in SetPrice, shown next to the custom price.
                    float traderValue = LoadoutCatalog.TryGetBase(pair.Key, out CatalogEntry entry)
                        ? entry.VanillaValue : LoadoutCatalog.TraderValueOf(pair.Key);
                    Log("  " + LoadoutCatalog.NameOf(pair.Key) + " (" + pair.Key + "): " + Num(pair.Value) + " (trader " + Num(traderValue) + ")");
                }
            }

            if (rules.BannedCount > 0)
            {
                Log("Hidden:");
                foreach (string id in rules.Banned.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Log("  " + LoadoutCatalog.NameOf(id) + " (" + id + ")");
            }

            Log("File: " + ItemRulesStore.FilePath);
        }

        /// <summary>
        /// Resolves a console word to an item id. Exact (case-sensitive) match first, then a single case-insensitive match.
        /// When nothing resolves but the catalogue knows a look-alike, <paramref name="known"/> carries it so the caller can say that.
        /// </summary>
        private static string ResolveItem(string text, IEnumerable<string> pool, out string known)
        {
            // known is reset first so it has a defined value on every return path.
            known = null;
            // Throws before the pool is read, so callers get this message instead of a failed
            // match.
            if (!LoadoutCatalog.IsLoaded)
                throw new Exception("The item list is not loaded yet.");

            // Duplicates are removed so an id listed twice in the pool does not count as two
            // case-insensitive matches.
            List<string> pools = pool.Distinct().ToList();
            if (pools.Contains(text))
                return text;

            // Only a single case-insensitive match is accepted: with the pool {"Rifle", "rifle"}
            // and the text "RIFLE" there are two matches, so nothing resolves.
            List<string> ignoreCase = pools.Where(id => id.Equals(text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (ignoreCase.Count == 1)
                return ignoreCase[0];

            // Searched in the whole catalogue rather than the pool, so it can name an item the
            // pool lacks; callers use it only for their error text.
            known = LoadoutCatalog.AllItemIds.FirstOrDefault(id => id.Equals(text, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        /// <summary>The message for an item id that resolves nowhere. Console commands take the id as one word.</summary>
        private static string UnknownItem(string text) => "Unknown item '" + text + "'. Type the start of its id and press Tab.";

        private static bool IsAll(string s) => s.Equals("all", StringComparison.OrdinalIgnoreCase);

        private static float ParsePrice(string s)
        {
            // Commas become dots and parsing uses the invariant culture, so "2,5" and "2.5" both
            // give 2.5; ItemRules.IsValidPrice then checks the result.
            if (!float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float price) ||
                !ItemRules.IsValidPrice(price))
                throw new Exception(string.Format("\"{0}\" is not a valid price (0 - {1:0}).", s, 1000000f));
            return price;
        }

        /// <summary>
        /// At most two decimals and no trailing zeros: 1.5 prints "1.5" and 2 prints "2".
        /// </summary>
        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// A one-line rule count used by Status.
        /// </summary>
        private static string RulesSummary()
        {
            ItemRules rules = ItemRulesStore.Local;
            return string.Format("Item rules: {0} custom price(s), {1} hidden, {2} added (casprep items).",
                rules.Prices.Count, rules.BannedCount, rules.AddedCount);
        }

        //  Status, cheaty, nastawy ----

        private static void Status()
        {
            // Only RequireHost is applied, so the host can read the status even while
            // ConfigLockReason would block changes.
            RequireHost();
            Log("Loadout menu: " + (ModConfig.Enabled.Value ? "ON" : "OFF"));
            // A window of 0 or below prints "off"; the radius prints with one decimal.
            Log(string.Format("Budget {0}, multiplier x{1}, window {2}, radius {3}, crate {4}s",
                ModConfig.Budget.Value, Num(ModConfig.PriceMultiplier.Value),
                ModConfig.WindowSeconds.Value <= 0 ? "off" : ModConfig.WindowSeconds.Value + "s",
                ModConfig.MaxDistance.Value.ToString("0.#", CultureInfo.InvariantCulture), ModConfig.CrateLifetimeSeconds.Value));
            Log(RulesSummary());
            foreach (string line in LoadoutServer.DescribePlayers())
                Log(line);
        }

        private static void Cheats()
        {
            // The cheat flags are printed even outside a session.
            Log("sv_cheats: " + OnOff(Multiplayer.rules.sv_cheats) + ", AllowClientCheatCommands: " + OnOff(Multiplayer.rules.AllowClientCheatCommands));
            if (!Net.IsRunning)
            {
                Log("Not in a multiplayer session. casprep giveloadout works once you host or join one.");
                return;
            }
            string blocked = LoadoutServer.CheatBlockReason(Net.IsServer);
            Log(blocked == null ? "casprep giveloadout: available." : "casprep giveloadout: blocked - " + blocked);
        }

        /// <summary>Bez argumentu tylko wypisuje nastawe; z argumentem ja zmienia.</summary>
        private static void IntSetting(string[] p, string label, Action<int> set, Func<int> get)
        {
            // The lock check runs only when a value is given, so anyone can read the current
            // setting.
            if (p.Length >= 1)
            {
                RequireConfigAccess();
                // Integer style with the invariant culture: "-5" parses, but "1,000" and "2.5" are
                // rejected.
                if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    throw new Exception("\"" + p[0] + "\" is not a valid integer.");
                set(v);
            }
            // Reads the value back through get() after set, so the log shows what was actually
            // stored.
            Log(string.Format("{0}: {1}", label, get()));
        }

        private static void FloatSetting(string[] p, string label, Action<float> set, Func<float> get)
        {
            if (p.Length >= 1)
            {
                RequireConfigAccess();
                // Same comma-to-dot handling as ParsePrice, but without a range check.
                if (!float.TryParse(p[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    throw new Exception("\"" + p[0] + "\" is not a valid number.");
                set(v);
            }
            // Printed with up to three decimals.
            Log(label + ": " + get().ToString("0.###", CultureInfo.InvariantCulture));
        }

        private static bool ParseBool(string s)
        {
            // Trimmed and lower-cased first, so " ON " and "Yes" both give true; any other word
            // throws.
            switch (s.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "enable": case "1": return true;
                case "off": case "false": case "no": case "disable": case "0": return false;
                default: throw new Exception("\"" + s + "\" is not on/off.");
            }
        }

        private static bool IsOff(string s)
        {
            // Unlike ParseBool, this also accepts "none" and does not treat "0" as off; window
            // passes a numeric 0 straight to IntSetting.
            string t = s.Trim().ToLowerInvariant();
            return t == "off" || t == "false" || t == "no" || t == "disable" || t == "none";
        }

        private static string OnOff(bool v) => v ? "on" : "off";

        //  Konfiguracja tylko u hosta ----

        /// <summary>Why settings are locked right now, or null when they can change.</summary>
        public static string ConfigLockReason()
        {
            // A client in a session is always locked out.
            if (Net.IsRunning && !Net.IsServer) return "Host only.";
            // The host is locked once a world exists, unless sv_cheats is on; outside a session
            // nothing is locked.
            if (Net.IsRunning && WorldGeneration.world != null && !Multiplayer.rules.sv_cheats)
                return "Settings are locked during a running campaign. Change them in the main menu or enable sv_cheats.";
            return null;
        }

        private static void RequireHost()
        {
            // A weaker check than RequireConfigAccess: only clients in a session are refused.
            if (Net.IsRunning && !Net.IsServer) throw new Exception("Host only.");
        }

        private static void RequireConfigAccess()
        {
            // A non-null reason becomes the exception message.
            if (ConfigLockReason() is string reason) throw new Exception(reason);
        }

        /// <summary>
        /// Output is dropped when no console instance exists.
        /// </summary>
        private static void Log(string text) => ConsoleScript.instance?.LogToConsole(text);
    }
}
