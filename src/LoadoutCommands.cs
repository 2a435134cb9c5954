/*
 * Registers one console command, "casprep", and sends its second word to a table of subcommands,
 * each holding a run action, help text, parameter descriptions and an optional completion source.
 * Register fills that table once and hands the command to the registry. Execute then looks up the
 * subcommand and passes it the remaining words, while PrepareHints swaps the command's hint and
 * autofill data to match what has been typed. Setting subcommands check the config lock, parse and
 * write a ModConfig entry. Item subcommands resolve an id against a pool, change
 * ItemRulesStore.Local and save it at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CasPrepared.Interop;
using CUCoreLib.Registries;
using Together;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// All state is static and built by Register. Until Register runs, PrepareHints returns early
    /// because _command is null.
    /// </summary>
    internal static class LoadoutCommands
    {
        /// <summary>
        /// Also compared against the first typed word in PrepareHints, and accepted by
        /// ParseProvider as another spelling of casprepared.
        /// </summary>
        public const string Name = "casprep";

        /// <summary>
        /// Appended to the help and hint text of every subcommand that HostTag does not exempt.
        /// </summary>
        private const string HostOnly = " (host)";

        /// <summary>
        /// PrepareHints replaces this command's argDescription and argAutofill in place as the user
        /// types.
        /// </summary>
        private static Command _command;
        /// <summary>
        /// Names in registration order, reused as the slot 0 completions in both the root and the
        /// per-subcommand hint maps.
        /// </summary>
        private static List<string> _subNames;
        /// <summary>
        /// Used when no subcommand has been recognised. Key 0 is the word right after "casprep".
        /// </summary>
        private static Dictionary<int, List<string>> _rootFill;

        /// <summary>
        /// One subcommand entry. Description stays null until Register builds it from Name, Help,
        /// HostTag and Params.
        /// </summary>
        private sealed class Sub
        {
            public string Name;
            public string Help;
            /// <summary>
            /// A null result means that slot gets no completion values.
            /// </summary>
            public Func<int, List<string>> Fill;       // values for the parameter of hint number arg + 1
            public Action<string[]> Run;
            public (string arg, string help)[] Description;
            /// <summary>
            /// Defaults to empty so Register's Concat and Help's Length check work without null
            /// tests. Add also replaces a null array.
            /// </summary>
            public (string arg, string help)[] Params = Array.Empty<(string, string)>();
        }

        /// <summary>
        /// The order of the Add calls sets both the help listing order and the subcommand
        /// completion order.
        /// </summary>
        private static readonly List<Sub> Subs = new List<Sub>();

        // Shown while no command name has been typed.
        private static readonly (string arg, string help)[] RootArgs = new[] { ("command", "Type a command, Tab completes. casprep help lists them.") };

        // Rebuilt in PrepareHints.
        private static readonly Dictionary<int, List<string>> HintFill = new Dictionary<int, List<string>>();

        /// <summary>
        /// These shared instances are handed straight to the hint map by the Fill lambdas.
        /// </summary>
        private static readonly List<string> OnOffList = new List<string> { "on", "off" };
        private static readonly List<string> ProviderList = new List<string> { "casprepared", "starterkits" };
        private static readonly List<string> OffList = new List<string> { "off" };

        /// <summary>
        /// AddSubs must run first: the description loop and _subNames both read the filled Subs
        /// list.
        /// </summary>
        public static void Register()
        {
            AddSubs();

            // Host-only commands say so in the hint bubble after the description.
            foreach (var s in Subs)
                s.Description = new[] { (s.Name, s.Help + HostTag(s)) }.Concat(s.Params).ToArray();

            _subNames = Subs.Select(s => s.Name).ToList();
            // Key 0 is the subcommand name slot, so typing "casprep b" completes from the names.
            _rootFill = new Dictionary<int, List<string>> { [0] = _subNames };

            // Execute gets the whole word array, with "casprep" at index 0 and the subcommand at
            // index 1.
            _command = new Command(Name, "CasPrepared loadout menu: settings and item list. casprep help lists the commands.", Execute, _rootFill, RootArgs);
            ConsoleCommandRegistry.Register(_command);
        }

        /// <summary>
        /// Only the six names listed here go untagged; every other subcommand, status included,
        /// gets " (host)". For example, budget shows "Show or set the loadout budget. (host)".
        /// </summary>
        private static string HostTag(Sub s)
            => s.Name != "menu" && s.Name != "help" && s.Name != "giveloadout"
               && s.Name != "cheats" && s.Name != "update" && s.Name != "fx"
                ? HostOnly
                : string.Empty;

        /// <summary>
        /// Each run action receives only the words after the subcommand name. Each fill gets the
        /// value index, where 0 is the first value.
        /// </summary>
        private static void AddSubs()
        {
            // --- Loadout menu ---
            Add("menu", "Open or close the loadout menu.", _ => LoadoutClient.ToggleMenu());
            Add("help", "List the commands.", _ => Help());
            Add("status", Describe("show the settings", "list players and their loadout state"), _ => Status());
            // With a value, the lock is checked and the flag set before the state is echoed;
            // without one, it only reports. The help comes from Describe, which here yields "Turn
            // the loadout menu on or off for sessions you host.".
            Add("enable", Describe("turn the loadout menu on or off for new runs", "turn the loadout menu on or off for sessions you host"),
                p => { if (p.Length >= 1) { RequireConfigAccess(); ModConfig.Enabled.Value = ParseBool(p[0]); } Log("Loadout menu: " + (ModConfig.Enabled.Value ? "ON" : "OFF")); },
                i => i == 0 ? OnOffList : null, ("on/off", "Omit to show the current state."));
            // Numeric settings pass a setter and a getter so IntSetting and FloatSetting share
            // parsing, the lock check and the echo. A null fill means no value completion.
            Add("budget", "Show or set the loadout budget.",
                p => IntSetting(p, "Budget", v => ModConfig.Budget.Value = v, () => ModConfig.Budget.Value),
                null, ("number", "New budget. Omit to show the current value."));
            Add("mult", "Show or set the price multiplier.",
                p => FloatSetting(p, "Price multiplier", v => ModConfig.PriceMultiplier.Value = v, () => ModConfig.PriceMultiplier.Value),
                null, ("number", "Multiplier for all prices (1.0 = trader price)."));
            Add("radius", "Show or set how far (tiles) a player may move from spawn before the menu closes.",
                p => FloatSetting(p, "Max distance", v => ModConfig.MaxDistance.Value = v, () => ModConfig.MaxDistance.Value),
                null, ("tiles", "Distance in world units."));
            Add("cratetime", "Show or set the supply crate lifetime in seconds.",
                p => IntSetting(p, "Crate lifetime", v => ModConfig.CrateLifetimeSeconds.Value = v, () => ModConfig.CrateLifetimeSeconds.Value),
                null, ("seconds", "Lifetime in seconds."));
            Add("window", "Show or set how long (seconds) the menu stays available after spawn. 0 or off disables the timer.",
                p =>
                {
                    // Any word IsOff accepts becomes "0" before parsing, so "casprep window off"
                    // stores 0. A negative number is stored as given and also triggers the
                    // no-time-limit note, because the check is <= 0.
                    if (p.Length >= 1 && IsOff(p[0]))
                        p = new[] { "0" };
                    IntSetting(p, "Window seconds", v => ModConfig.WindowSeconds.Value = v, () => ModConfig.WindowSeconds.Value);
                    if (ModConfig.WindowSeconds.Value <= 0) Log("Time limit is off: only the distance limit applies.");
                },
                i => i == 0 ? OffList : null, ("seconds/off", "Window length in seconds. 0 / off = no time limit."));
            Add("reset", "Let a player pick a loadout again (opens a new window on their next spawn check).",
                p =>
                {
                    // The lock is checked before the usage check, so a locked user sees the lock
                    // reason even with no argument.
                    RequireConfigAccess();
                    if (p.Length < 1) throw new Exception("Usage: casprep reset <player name | steamid | all>");
                    // Names with spaces arrive split across words, so they are rejoined with
                    // single spaces: "casprep reset Big Bob" targets "Big Bob".
                    string target = string.Join(" ", p);
                    int n = LoadoutServer.Reset(target);
                    Log($"Reset {n} record(s) for '{target}'.");
                },
                i => i == 0 ? PlayerList(withAll: true) : null, ("player", "Player name, SteamID or 'all'."));
            Add("cheats", "Show whether Together cheat rules allow casprep giveloadout.", _ => Cheats());
            Add("giveloadout", "(cheat) Open the loadout menu again. Needs sv_cheats (and AllowClientCheatCommands for clients).",
                p =>
                {
                    // Refused outside a session. After that, a non-null CheatBlockReason becomes
                    // the error text.
                    if (!Net.IsRunning) throw new Exception("Only works in a multiplayer session.");
                    string block = LoadoutServer.CheatBlockReason(Net.IsServer);
                    if (block != null) throw new Exception(block);
                    // With no argument, null is passed to Give; otherwise the joined words name
                    // the target.
                    LoadoutClient.Give(p.Length >= 1 ? string.Join(" ", p) : null);
                },
                i => i == 0 ? PlayerList(withAll: false) : null, ("player", "Optional player name or SteamID. Omit for yourself."));

            // --- Starting items ---
            Add("provider", "Who gives the starting items when Starter Kits is installed: casprepared or starterkits.",
                p => { if (p.Length >= 1) { RequireConfigAccess(); ModConfig.ItemProvider.Value = ParseProvider(p[0]); } Log("Item provider: " + ModConfig.ItemProvider.Value + (LoadoutInterop.StarterKitsInstalled ? "" : (LoadoutInterop.StarterKitsOutdated ? $" (Starter Kits is older than {LoadoutInterop.StarterKitsMinVersion}: CasPrepared gives the items)" : " (Starter Kits is not installed: CasPrepared gives the items)"))); },
                i => i == 0 ? ProviderList : null, ("casprepared/starterkits", "Omit to show the current value."));
            // Like enable: a value is lock-checked and applied, and the current state is always
            // echoed.
            Add("skphysical", "Let Starter Kits apply traits, body and skills while CasPrepared gives the items.",
                p => { if (p.Length >= 1) { RequireConfigAccess(); ModConfig.AllowStarterKitsPhysical.Value = ParseBool(p[0]); } Log("Starter Kits traits/body/skills: " + (ModConfig.AllowStarterKitsPhysical.Value ? "ON" : "OFF")); },
                i => i == 0 ? OnOffList : null, ("on/off", "Omit to show the current state."));

            // --- Item list ---
            Add("setprice", "Set a custom base price for an item (before the multiplier).", SetPrice,
                i => i == 0 ? Fill(FillKind.Listed) : null, ("item", "Item from the list."), ("price", "Price per unit before the multiplier."));
            // Each item command completes from a different FillKind that matches what it accepts.
            // The kinds for resetprice, ban and unban include "all".
            Add("resetprice", "Remove a custom price (back to the trader price).", ResetPrice,
                i => i == 0 ? Fill(FillKind.Priced) : null, ("item/all", "Item with a custom price, or 'all'."));
            Add("ban", "Hide an item from the list. 'all' hides every trader item, to build a list from scratch.", Ban,
                i => i == 0 ? Fill(FillKind.Bannable) : null, ("item/all", "Item to hide, or 'all'."));
            Add("unban", "Show a hidden item again. 'all' shows every item.", Unban,
                i => i == 0 ? Fill(FillKind.Banned) : null, ("item/all", "Hidden item, or 'all'."));
            // Completes from every catalog id that is not already listed, whether by a trader or
            // as an added item.
            Add("additem", "Add an item that traders do not sell.", AddItem,
                i => i == 0 ? Fill(FillKind.Addable) : null, ("item", "Any game item."), ("price", "Base price. Optional when the item has a trader price."));
            // Completes only from ids added with additem.
            Add("removeitem", "Remove an added item.", RemoveItem,
                i => i == 0 ? Fill(FillKind.Added) : null, ("item", "Item added with casprep additem."));
            Add("items", "List custom prices, hidden and added items.", _ => ListRules());
            // Unlike the item commands, fx does no config lock check; it only needs FxBlockReason
            // to return null.
            Add("fx", "(cheat) Play the teleport delivery in front of you (effect only, no crate, only you see it).",
                p =>
                {
                    string block = FxBlockReason();
                    if (block != null) throw new Exception(block);
                    // Only "repeat" (trimmed, any case) picks the repeat lines. No argument or any
                    // other word uses the first set.
                    bool repeat = p.Length >= 1 && p[0].Trim().Equals("repeat", StringComparison.OrdinalIgnoreCase);
                    if (!Delivery.Preview(repeat)) throw new Exception("Your character is not in the world.");
                    Log("Delivery preview" + (repeat ? " (repeat line)." : "."));
                }, i => i == 0 ? new List<string> { "first", "repeat" } : null, ("first/repeat", "Which set of voice lines to use."));
            Add("update", "Check for a newer release; 'install' downloads it for the next start.",
                p => { if (p.Length >= 1 && p[0].Equals("install", StringComparison.OrdinalIgnoreCase)) Updater.Install(); else Updater.Check(); },
                i => i == 0 ? new List<string> { "install" } : null, ("install", "Omit to check only."));
        }

        // Multiplayer follows the cheat rules; alone it needs the sandbox or a run without achievements.
        private static string FxBlockReason()
        {
            // In a session, the multiplayer cheat rules decide, checked for the host or client
            // side.
            if (Net.IsRunning)
                return LoadoutServer.CheatBlockReason(Net.IsServer);

            // Offline, fx is allowed in the sandbox, or when a world exists and achievements are
            // already disabled.
            if (RuleEditor.InSandbox || (WorldGeneration.world != null && SteamManager.disableAchievements))
                return null;
            return "Needs cheats: use any cheat command first (this run will not give achievements), or play the sandbox.";
        }

        /// <summary>
        /// Returns the second phrase with its first letter upper-cased and a period added: "list
        /// players and their loadout state" becomes "List players and their loadout state.".
        /// </summary>
        private static string Describe(string standalone, string multiplayer)
            => char.ToUpperInvariant(multiplayer[0]) + multiplayer.Substring(1) + ".";

        /// <summary>
        /// A null parameters array is replaced by an empty one, so Params is never null.
        /// </summary>
        private static void Add(string name, string help, Action<string[]> run,
            Func<int, List<string>> fill = null, params (string arg, string help)[] parameters)
            => Subs.Add(new Sub { Name = name, Help = help, Run = run, Fill = fill, Params = parameters ?? Array.Empty<(string, string)>() });

        /// <summary>
        /// Case-insensitive, and the first match in registration order wins. A null name returns
        /// null instead of throwing.
        /// </summary>
        private static Sub Find(string name)
            => name == null ? null : Subs.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        // --- Execute (console) ---

        private static void Execute(string[] args)
        {
            // Fewer than two words means a bare "casprep", which prints the command list.
            if (args.Length < 2)
            {
                Help();
                return;
            }

            var sub = Find(args[1]);
            if (sub == null)
                throw new Exception("Unknown command '" + args[1] + "'. Type: casprep help");
            // Skip(2) drops the command and subcommand words. Exceptions thrown by a run action
            // reach the caller of Execute, and their messages are the user-facing errors.
            sub.Run(args.Skip(2).ToArray());
        }

        private static void Help()
        {
            Log("CasPrepared commands (casprep <command> [value]):");
            foreach (var s in Subs)
            {
                // For example, setprice prints "  setprice [item] [price] - Set a custom base
                // price ... (host)". Commands without parameters get no brackets.
                var argList = s.Params.Length == 0 ? string.Empty : " [" + string.Join("] [", s.Params.Select(p => p.arg)) + "]";
                Log("  " + s.Name + argList + " - " + s.Help + HostTag(s));
            }
        }

        // Sets the hint bubble for the typed text of this command.
        internal static void PrepareHints(string[] args)
        {
            // Ignores input for other commands, and does nothing before Register has run.
            if (_command == null || args == null || args.Length == 0 || !Name.Equals(args[0], StringComparison.OrdinalIgnoreCase))
                return;

            // A subcommand counts as chosen only once a third word exists. With two words the user
            // may still be typing the name, so the root hints and name completion stay.
            var sub = args.Length >= 3 ? Find(args[1]) : null;
            if (sub == null)
            {
                _command.argDescription = RootArgs;
                _command.argAutofill = _rootFill;
                return;
            }

            _command.argDescription = sub.Description;
            // HintFill is shared and cleared on each call, so completions left from an earlier
            // value slot do not linger.
            HintFill.Clear();
            // Slot 0 keeps the subcommand names so the name word still completes while a
            // subcommand is active.
            HintFill[0] = _subNames;
            // For ["casprep","setprice","ap"], valueIndex is 0 and item ids go to key 1. For
            // ["casprep","setprice","apple","5"], it is 1; setprice's fill returns null there, so
            // key 2 stays empty.
            int valueIndex = args.Length - 3;
            if (valueIndex >= 0 && sub.Fill != null)
            {
                var values = sub.Fill.Invoke(valueIndex);
                if (values != null) HintFill[valueIndex + 1] = values;
            }
            _command.argAutofill = HintFill;
        }

        // --- Subcommands ---

        private static ItemProviderChoice ParseProvider(string s)
        {
            // Trimmed and lowercased first, so " SK " selects StarterKits. The Name constant
            // ("casprep") is another accepted spelling.
            switch (s.Trim().ToLowerInvariant())
            {
                case "casprepared":
                case Name:
                case "cp":
                    return ItemProviderChoice.CasPrepared;
                case "starterkits":
                case "starterkit":
                case "sk":
                    return ItemProviderChoice.StarterKits;
                default:
                    throw new Exception("\"" + s + "\" is not casprepared or starterkits.");
            }
        }

        /// <summary>
        /// Skips null players and empty names and removes duplicate names. "all" goes last when it
        /// is asked for.
        /// </summary>
        private static List<string> PlayerList(bool withAll)
        {
            List<string> names = ScavPlayer.AllPlayers
                .Where(p => p != null && !string.IsNullOrEmpty(p.playerName))
                .Select(p => p.playerName)
                .Distinct()
                .ToList();
            if (withAll) names.Add("all");
            return names;
        }

        // --- Item list completion ---

        private enum FillKind { Listed, Priced, Bannable, Banned, Addable, Added }

        /// <summary>
        /// Per kind, stores the key the list was built under and the sorted list itself.
        /// </summary>
        private static readonly Dictionary<FillKind, (string key, List<string> values)> FillCache = new Dictionary<FillKind, (string, List<string>)>();

        private static List<string> Fill(FillKind kind)
        {
            var rules = ItemRulesStore.Local;
            // For example, revision 7, 412 global items and a loaded catalog give "7:412:True". A
            // change to any of the three rebuilds the list on the next request.
            string key = rules.Revision
                + ":" + (Item.GlobalItems?.Count ?? 0)
                + ":" + LoadoutCatalog.IsLoaded;
            if (FillCache.TryGetValue(kind, out var cached) && cached.key == key) return cached.values;

            IEnumerable<string> source;
            switch (kind)
            {
                case FillKind.Listed:
                    source = ListedIds();
                    break;
                case FillKind.Priced:
                    // Ids with a custom price, plus "all" for resetprice all.
                    source = rules.Prices.Keys.Concat(new[] { "all" });
                    break;
                case FillKind.Bannable:
                    source = ListedIds().Where(id => !rules.IsHidden(id)).Concat(new[] { "all" });
                    break;
                case FillKind.Banned:
                    // Listed ids that are hidden, plus "all" for unban all.
                    source = ListedIds().Where(rules.IsHidden).Concat(new[] { "all" });
                    break;
                case FillKind.Addable:
                    var listed = new HashSet<string>(ListedIds());
                    // Listed ids are copied into a set once, so each catalog id is a single
                    // lookup.
                    source = LoadoutCatalog.AllItemIds.Where(id => !listed.Contains(id));
                    break;
                default:
                    // The remaining kind, Added, lists the ids from additem.
                    source = rules.Added;
                    break;
            }

            // Distinct removes ids that appear both as a trader item and as an added item, and the
            // case-insensitive sort keeps Tab order stable.
            var values = source.Distinct().OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
            FillCache[kind] = (key, values);
            return values;
        }

        /// <summary>
        /// Trader base ids followed by added ids, without removing duplicates here. Fill and the
        /// count helpers call Distinct themselves.
        /// </summary>
        private static IEnumerable<string> ListedIds()
            => LoadoutCatalog.BaseIds.Concat(ItemRulesStore.Local.Added);

        /// <summary>
        /// Only listed ids can be priced, and since hidden items are not filtered out, hidden items
        /// can be priced too. An id that exists in the catalog but is not listed gets an additem
        /// hint.
        /// </summary>
        private static void SetPrice(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 2) throw new Exception("Usage: casprep setprice <item> <price>");
            string id = ResolveItem(p[0], ListedIds(), out string known)
                        ?? throw new Exception(known != null ? "'" + known + "' is not in the list. Add it with: casprep additem " + known + " <price>" : UnknownItem(p[0]));

            float price = ParsePrice(p[1]);
            ItemRulesStore.Local.SetPrice(id, price);
            // Every change is saved right away, so the file tracks each command.
            ItemRulesStore.Save();

            // The reference price is the base entry's VanillaValue for trader items, otherwise
            // TraderValueOf. For example: "Apple (apple): base price 5 (trader 8), x1.5 multiplier
            // on top.".
            float trader = LoadoutCatalog.TryGetBase(id, out var entry) ? entry.VanillaValue : LoadoutCatalog.TraderValueOf(id);
            Log(LoadoutCatalog.NameOf(id) + " (" + id + "): base price " + Num(price) + " (trader " + Num(trader) + "), x" + Num(ModConfig.PriceMultiplier.Value) + " multiplier on top.");
        }

        private static void ResetPrice(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep resetprice <item | all>");
            var rules = ItemRulesStore.Local;

            // "all" clears every custom price at once, and the count comes from ResetAllPrices.
            if (IsAll(p[0]))
            {
                int n = rules.ResetAllPrices();
                ItemRulesStore.Save();
                Log($"Removed {n} custom price(s).");
                return;
            }

            // The pool holds only ids with a custom price, so an unpriced item reports "has no
            // custom price".
            string id = ResolveItem(p[0], rules.Prices.Keys, out _) ?? throw new Exception("'" + p[0] + "' has no custom price.");
            rules.ResetPrice(id);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + "): back to the trader price.");
            // For an added item whose trader value is 0 or less, the extra line tells the host to
            // set a price again.
            if (rules.IsAdded(id) && LoadoutCatalog.TraderValueOf(id) <= 0)
                Log("It has no trader price, so it stays out of the list until you set one: casprep setprice " + id + " <price>");
        }

        private static void Ban(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep ban <item | all>");

            if (IsAll(p[0]))
            {
                // Turns on the hide-everything state that ListRules reports through HideAll and
                // Shown, rather than hiding the ids one by one.
                ItemRulesStore.Local.HideEverything();
                ItemRulesStore.Save();
                Log("Every trader item is hidden. Show items one by one with casprep unban <item>, or add your own with casprep additem.");
                return;
            }

            string id = ResolveItem(p[0], ListedIds(), out string known)
                        ?? throw new Exception(known != null ? "'" + known + "' is not in the list anyway." : UnknownItem(p[0]));
            // A false result means the id was already hidden. The error is thrown before Save, so
            // nothing is written.
            if (!ItemRulesStore.Local.SetHidden(id, true))
                throw new Exception("'" + id + "' is already hidden.");
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") is hidden from the list.");
        }

        private static void Unban(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep unban <item | all>");
            var rules = ItemRulesStore.Local;

            if (IsAll(p[0]))
            {
                // Counted before ShowEverything so the message reports how many were hidden
                // beforehand.
                int n = rules.HiddenCount(ListedIds().Distinct());
                rules.ShowEverything();
                ItemRulesStore.Save();
                Log($"{n} item(s) back in the list.");
                return;
            }

            // The pool is only hidden listed ids, so a visible item is rejected as "not hidden".
            string id = ResolveItem(p[0], ListedIds().Where(rules.IsHidden), out _) ?? throw new Exception("'" + p[0] + "' is not hidden.");
            rules.SetHidden(id, false);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") is back in the list.");
        }

        private static void AddItem(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep additem <item> [price]");
            // Checked here so the message comes before any other validation.
            if (!LoadoutCatalog.IsLoaded) throw new Exception("The item list is not loaded yet.");
            var rules = ItemRulesStore.Local;

            string id = ResolveItem(p[0], LoadoutCatalog.AllItemIds, out _) ?? throw new Exception(UnknownItem(p[0]));
            // Trader items cannot be added. If the host hid one, the error points to unban
            // instead.
            if (LoadoutCatalog.TryGetBase(id, out _))
                throw new Exception(rules.IsHidden(id)
                    ? "'" + id + "' is a trader item that you hid. Use: casprep unban " + id
                    : "'" + id + "' is already in the list (traders sell it).");
            if (rules.IsAdded(id)) throw new Exception("'" + id + "' is already added.");
            if (!LoadoutCatalog.IsSpawnable(id)) throw new Exception("'" + id + "' cannot be spawned.");

            // The price is optional. Without one, the item needs a trader value above 0: with a
            // trader value of 40, "casprep additem x" adds it at 40, and with 0 it throws.
            float? price = p.Length >= 2 ? ParsePrice(p[1]) : null;
            int traderValue = LoadoutCatalog.TraderValueOf(id);
            if (price == null && traderValue <= 0)
                throw new Exception("'" + id + "' has no trader price. Give one: casprep additem " + id + " <price>");
            // The item is added before its price is set, and both are saved together.
            rules.Add(id);
            if (price.HasValue) rules.SetPrice(id, price.Value);
            ItemRulesStore.Save();

            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") added, base price " + Num(price ?? traderValue) + ".");
        }

        private static void RemoveItem(string[] p)
        {
            RequireConfigAccess();
            if (p.Length < 1) throw new Exception("Usage: casprep removeitem <item>");
            // The pool is only added ids, so trader items cannot be removed here; ban hides them
            // instead.
            string id = ResolveItem(p[0], ItemRulesStore.Local.Added, out _) ?? throw new Exception("'" + p[0] + "' was not added with casprep additem.");
            ItemRulesStore.Local.Remove(id);
            ItemRulesStore.Save();
            Log(LoadoutCatalog.NameOf(id) + " (" + id + ") removed from the list.");
        }

        private static void ListRules()
        {
            var rules = ItemRulesStore.Local;

            // With no rules, only the note and the file path are printed.
            if (rules.IsEmpty)
            {
                Log("No item rules: the list matches the traders.");
                Log("File: " + ItemRulesStore.FilePath);
                return;
            }

            if (rules.AddedCount > 0)
            {
                Log("Added:");
                foreach (var id in rules.Added.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Log("  " + LoadoutCatalog.NameOf(id) + " (" + id + ")" + (rules.IsHidden(id) ? " - hidden" : string.Empty));
            }

            if (rules.Prices.Count > 0)
            {
                Log("Custom prices (before the multiplier):");
                foreach (var kv in rules.Prices.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    float trader = LoadoutCatalog.TryGetBase(kv.Key, out var entry) ? entry.VanillaValue : LoadoutCatalog.TraderValueOf(kv.Key);
                    Log("  " + LoadoutCatalog.NameOf(kv.Key) + " (" + kv.Key + "): " + Num(kv.Value) + " (trader " + Num(trader) + ")");
                }
            }

            // In hide-all mode, the exceptions in Shown are listed instead of the per-item Banned
            // set.
            if (rules.HideAll)
            {
                Log("Every trader item is hidden (casprep ban all). Shown anyway:");
                foreach (var id in rules.Shown.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Log("  " + LoadoutCatalog.NameOf(id) + " (" + id + ")");
            }
            else if (rules.BannedCount > 0)
            {
                Log("Hidden:");
                foreach (var id in rules.Banned.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    Log("  " + LoadoutCatalog.NameOf(id) + " (" + id + ")");
            }

            Log("File: " + ItemRulesStore.FilePath);
        }

        // Exact id in the pool wins, then a single case-insensitive match.
        // When the id exists in the catalog but not in the pool, the caller is told the id.
        private static string ResolveItem(string text, IEnumerable<string> pool, out string known)
        {
            // known is set only when resolving fails, and stays null when the text is not a
            // catalog id at all.
            known = null;
            if (!LoadoutCatalog.IsLoaded) throw new Exception("The item list is not loaded yet.");
            // Distinct stops an id listed twice in the pool from counting as two matches.
            var poolIds = pool.Distinct().ToList();
            if (poolIds.Contains(text)) return text;

            var matches = poolIds
                .Where(id => id.Equals(text, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // If the pool holds "Apple" and the text is "apple", the one match returns "Apple". If
            // the pool held both "Apple" and "APPLE", two matches would return null.
            if (matches.Count == 1) return matches[0];

            known = LoadoutCatalog.AllItemIds.FirstOrDefault(id => id.Equals(text, StringComparison.OrdinalIgnoreCase));
            return null;
        }

        private static string UnknownItem(string text)
            => "Unknown item '" + text + "'. Type the start of its id and press Tab.";

        private static bool IsAll(string s) => s.Equals("all", StringComparison.OrdinalIgnoreCase);

        private static float ParsePrice(string s)
        {
            // A comma becomes a dot, so "2,5" parses as 2.5. The range check is done by
            // ItemRules.IsValidPrice, and the message states 0 to 1000000.
            if (!float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) || !ItemRules.IsValidPrice(v))
                throw new Exception($"\"{s}\" is not a valid price (0 - 1000000).");
            return v;
        }

        /// <summary>
        /// Up to two decimals without trailing zeros: 1.5 prints "1.5" and 2 prints "2".
        /// </summary>
        private static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        // --- Shared helpers ---

        private static string ProviderSummary()
            => "Starting items: " + LoadoutInterop.LocalItemProvider
               + (LoadoutInterop.StarterKitsInstalled
                   ? " (Starter Kits installed, its traits/body/skills: " + (ModConfig.AllowStarterKitsPhysical.Value ? "on" : "off") + ")"
                   : string.Empty);

        private static string RulesSummary()
        {
            var rules = ItemRulesStore.Local;
            // Hidden items are counted over the distinct listed ids, so an id that is both a
            // trader item and an added item counts once.
            return $"Item rules: {rules.Prices.Count} custom price(s), {rules.HiddenCount(ListedIds().Distinct())} hidden"
                + (rules.HideAll ? " (everything hidden mode)" : "")
                + $", {rules.AddedCount} added (casprep items).";
        }

        private static void Status()
        {
            // Status needs only host rights, not config access, so it still works while settings
            // are locked.
            RequireHost();

            // These values are read through RunRules.Get rather than straight from the config
            // entries, as the setting subcommands do.
            Log("Loadout menu: " + (RunRules.Get(ModConfig.Enabled) ? "ON" : "OFF"));
            Log($"Budget {RunRules.Get(ModConfig.Budget)}, multiplier x{Num(RunRules.Get(ModConfig.PriceMultiplier))}, " +
                $"window {(RunRules.Get(ModConfig.WindowSeconds) <= 0 ? "off" : RunRules.Get(ModConfig.WindowSeconds) + "s")}" +
                $", radius {RunRules.Get(ModConfig.MaxDistance).ToString("0.#", CultureInfo.InvariantCulture)}" +
                $", crate {RunRules.Get(ModConfig.CrateLifetimeSeconds)}s");
            Log(ProviderSummary());
            // When RunRules.Active, the seed note (with "defaults" for a null hash) takes the
            // place of the local item-rules summary.
            Log(RunRules.Active
                ? "Seeded run rules (" + (RunRules.Hash ?? "defaults") + "): the settings and item rules of this machine do not apply."
                : RulesSummary());

            foreach (var line in LoadoutServer.DescribePlayers())
                Log(line);
        }

        private static void Cheats()
        {
            // Needs no host rights. It reports both flags, and then, in a session, the same block
            // reason giveloadout would hit.
            Log("sv_cheats: " + OnOff(Multiplayer.rules.sv_cheats)
                + ", AllowClientCheatCommands: " + OnOff(Multiplayer.rules.AllowClientCheatCommands));
            if (!Net.IsRunning)
            {
                Log("Not in a multiplayer session. casprep giveloadout works once you host or join one.");
                return;
            }
            string block = LoadoutServer.CheatBlockReason(Net.IsServer);
            Log(block == null ? "casprep giveloadout: available." : "casprep giveloadout: blocked - " + block);
        }

        /// <summary>
        /// With no argument, it only prints. With one, the lock is checked before parsing, so a
        /// locked user sees the lock reason even for bad input. Extra words are ignored.
        /// </summary>
        private static void IntSetting(string[] p, string label, Action<int> set, Func<int> get)
        {
            if (p.Length >= 1)
            {
                RequireConfigAccess();
                if (!int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
                    throw new Exception("\"" + p[0] + "\" is not a valid integer.");
                set(v);
            }
            Log($"{label}: {get()}");
        }

        /// <summary>
        /// Commas become dots, as in ParsePrice, but there is no range check here. The value is
        /// echoed with up to three decimals.
        /// </summary>
        private static void FloatSetting(string[] p, string label, Action<float> set, Func<float> get)
        {
            if (p.Length >= 1)
            {
                RequireConfigAccess();
                if (!float.TryParse(p[0].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    throw new Exception("\"" + p[0] + "\" is not a valid number.");
                set(v);
            }
            Log(label + ": " + get().ToString("0.###", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Trimmed and case-insensitive, and anything outside these ten words throws.
        /// </summary>
        private static bool ParseBool(string s)
        {
            switch (s.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "yes": case "enable": case "1":
                    return true;
                case "off": case "false": case "no": case "disable": case "0":
                    return false;
                default:
                    throw new Exception("\"" + s + "\" is not on/off.");
            }
        }

        /// <summary>
        /// Used only by window. "0" is not listed here because it already parses as the integer 0.
        /// </summary>
        private static bool IsOff(string s)
        {
            var t = s.Trim().ToLowerInvariant();
            return t == "off" || t == "false" || t == "no" || t == "disable" || t == "none";
        }

        private static string OnOff(bool v) => v ? "on" : "off";

        // --- Editor lock ---

        public static string ConfigLockReason()
        {
            // Checked in order: a client in a session, then seeded run rules, then a world in a
            // session without sv_cheats. Null means the settings can be edited, as offline without
            // run rules.
            if (Net.IsRunning && !Net.IsServer) return "Host only.";
            if (RunRules.Active) return Text.SettingsLockedRules;
            if (Net.IsRunning && WorldGeneration.world != null && !Multiplayer.rules.sv_cheats)
                return Text.SettingsLockedCampaign;
            return null;
        }

        public static string MenuLockReason()
        {
            // Clients in a session get null here, so the host's lock never blocks their menu.
            // Hosts and offline players get the config lock.
            if (Net.IsRunning && !Net.IsServer) return null;
            return ConfigLockReason();
        }

        private static void RequireHost()
        {
            // Passes when offline or hosting.
            if (Net.IsRunning && !Net.IsServer) throw new Exception("Host only.");
        }

        private static void RequireConfigAccess()
        {
            string block = ConfigLockReason();
            if (block != null) throw new Exception(block);
        }

        /// <summary>
        /// Does nothing while no console instance exists.
        /// </summary>
        private static void Log(string text)
            => ConsoleScript.instance?.LogToConsole(text);
    }
}
