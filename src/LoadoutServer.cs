/*
 * Runs the host's side of per-player starting loadouts: it opens a timed purchase window, checks
 * each buy against the catalog, and closes the window for good. Requests arrive through the
 * handlers registered in Init, or through HandleLocal for the host's own client. A status request
 * marked "ready" opens a window, and a buy request turns it into a Record. Tick runs every half
 * second and closes windows when the layer changes or a player dies or moves away. It also pauses
 * windows for players who disconnect. PendingByKey, Records and GrantedKeys are shared by all
 * paths. OnNewWorld clears them, and PlayersSaveProvider writes Records and restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using CUCoreLib.Saving;
using Newtonsoft.Json.Linq;
using Together;
using UnityEngine;
using static CasPrepared.LoadoutProtocol;
#nullable disable
namespace CasPrepared;

/// <summary>
/// Host-side campaign state: who is offered a loadout window, and when it closes.
/// </summary>
/// <remarks>
/// A window opens when a player reports a ready character.
/// It closes on a purchase, the player stepping out of <see cref="ModConfig.MaxDistance"/>,
/// dying, the configured time running out, or the next layer change.
/// </remarks>
internal static class LoadoutServer
{
    /// <summary>player key -> the specimen this player last reported.</summary>
    private static readonly Dictionary<string, int> Specimens = new();

    /// <summary>players the host granted during this run, outside their layer-1 window.</summary>
    private static readonly HashSet<string> GrantedKeys = new();

    /// <summary>Finished loadouts, kept so a player who spent it and clicked again sees why nothing happened.</summary>
    private static readonly Dictionary<string, Record> Records = new();
    /// <summary>
    /// Open windows by player key. Expire and TryBuy remove the entry here when they write the
    /// key's Record, so a key moves from this map into Records when its window closes.
    /// </summary>
    private static readonly Dictionary<string, Pending> PendingByKey = new();

    /// <summary>
    /// A missing payload, a missing specimen or one at zero or below leaves the last reported value
    /// in place. A null player is ignored.
    /// </summary>
    private static void RememberSpecimen(ScavPlayer plr, JToken payload)
    {
        var specimen = payload?.Value<int?>(KeySpecimen) ?? 0;
        if (plr != null && specimen > 0)
            Specimens[KeyOf(plr)] = specimen;
    }

    /// <summary>
    /// Returns 0 for a player who never reported a positive specimen; that value still goes to
    /// Delivery.Send.
    /// </summary>
    private static int SpecimenOf(string key) => Specimens.TryGetValue(key, out var id) ? id : 0;

    /// <summary>
    /// Bundles the player's network id and colour; both purchase paths pass it to Delivery.Send and
    /// give its colour to LoadoutOrder.Spawn.
    /// </summary>
    private static Delivery.Owner OwnerOf(ScavPlayer plr) => new()
    {
        Id = plr.playerId.id,
        Color = Delivery.PlayerColor(plr)
    };

    /// <summary>
    /// EnsureCampaign or Restore sets these three campaign facts once per world, and OnNewWorld
    /// resets them.
    /// </summary>
    private static bool _campaignKnown;
    private static int _startLayer;
    private static bool _quickstart;

    public static void Init()
    {
        // Registered under a fixed key so that Capture and Restore find this data in every save.
        SaveRegistry.RegisterGlobalProvider("casprepared.players", new PlayersSaveProvider());

        MultiplayerBridge.RegisterServerHandler(StatusChannel,
            (sender, payload) => HandleStatus(sender, payload));

        MultiplayerBridge.RegisterServerHandler(BuyChannel,
            (sender, payload) => HandleBuy(sender, payload));

        // Crates need the same message on both sides to spawn and to open.
        SupplyCrateBehaviour.RegisterNetwork();

        MultiplayerBridge.RegisterServerHandler(GiveChannel,
            (sender, payload) => HandleGive(sender, payload, false));
    }

    /// <summary>
    /// The property re-reads the interop flag on every access, so a config change takes effect on
    /// the next tick or request.
    /// </summary>
    public static bool Enabled => CasPrepared.Interop.LoadoutInterop.CasPreparedGivesItems;

    /// <summary>
    /// Answers the host's own client without a Mirror round trip.
    /// </summary>
    public static JToken HandleLocal(string channel, uint sender, JToken payload) => channel switch
    {
        BuyChannel => HandleBuy(sender, payload),
        GiveChannel => HandleGive(sender, payload, true),
        _ => HandleStatus(sender, payload)
    };

    public static bool WorldReady() => WorldGeneration.world != null && WorldGeneration.world.worldExists;

    /// <summary>
    /// Starts at -1 so the first tick after a reset always takes the current layer; any connected
    /// window of another layer open at that moment is expired.
    /// </summary>
    private static int _layer = -1;
    private static int CurrentLayer => LayerCount.Total;

    private static float _nextTick;
    public static void Tick()
    {
        if (!Net.IsRunning || !Net.IsServer || !WorldReady()) return;
        // Uses unscaled time, so the half-second throttle keeps running while game time is paused
        // or slowed.
        if (Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 0.5f;

        // Layer counting keeps going even when the menu is disabled, so layer numbers stay right
        // if it is enabled again later.
        LayerCount.Observe();

        // Config reloads can change rules to Disabled while a world is already running.
        if (!Enabled) return;

        EnsureCampaign();

        // Layer changes are ignored while a world is generating, so only a finished layer change
        // closes windows.
        if (!WorldGeneration.world.generatingWorld && _layer != CurrentLayer)
        {
            _layer = CurrentLayer;
            // Players who are away keep their window until they return, and a window already
            // opened on this layer stays open.
            foreach (var key in PendingByKey
                .Where(p => !p.Value.Away && p.Value.Layer != CurrentLayer)
                .Select(p => p.Key).ToList())
                Expire(key, key, "went to another layer");
        }

        TrackPlayers();
    }

    private static void EnsureCampaign()
    {
        LayerCount.Observe();
        if (_campaignKnown) return;

        _campaignKnown = true;
        _startLayer = CurrentLayer;
        _quickstart = !SaveSystem.loadedRun && WorldGeneration.world.debugStartDepth > 0;

        if (_quickstart)
            Plugin.Logger.LogInfo($"Run starts on layer {LayerCount.Number(_startLayer)}: Quickstart rules apply.");
    }

    /// <summary>
    /// Each pass collects the keys of players present. A key whose ScavPlayer object changed is
    /// marked away, because a new object for the same key means the player rejoined. Keys absent
    /// from the list are marked away at the end. A window leaves the away state only through
    /// Resume, which runs when that client reports ready again.
    /// </summary>
    private static void TrackPlayers()
    {
        var seen = new HashSet<string>();

        foreach (var plr in ScavPlayer.AllPlayers.ToList())
        {
            if (plr == null) continue;
            var key = KeyOf(plr);
            seen.Add(key);

            if (!PendingByKey.TryGetValue(key, out var pending)) continue;

            if (pending.Player != plr)
            {
                MarkAway(key, pending);
            }

            // The new player object is stored right after MarkAway, so a rejoin is detected once
            // and not on every tick.
            pending.Player = plr;
            pending.ClientId = plr.playerId.id;

            if (pending.Away) continue;

            var reason = Evaluate(pending, plr, out _, out _);
            if (reason != null) Expire(key, plr.playerName, reason);
        }

        // Iterating the dictionary directly is fine here because MarkAway edits only the Pending
        // object, never the map.
        foreach (var kv in PendingByKey)
        {
            if (!seen.Contains(kv.Key))
                MarkAway(kv.Key, kv.Value);
        }
    }

    /// <summary>
    /// Stamping AwaySince freezes Pending.Elapsed. A second call returns early, so the first
    /// disconnect time is kept.
    /// </summary>
    private static void MarkAway(string key, Pending pending)
    {
        if (pending.Away) return;

        pending.AwaySince = Time.realtimeSinceStartup;
        Plugin.Logger.LogInfo($"Loadout window paused for {key}: lost connection.");
    }

    /// <summary>The player is back on the same character, whether their client reconnected or restarted.</summary>
    private static void Resume(string key, Pending pending, ScavPlayer plr)
    {
        // Time spent disconnected should not spend the purchase window.
        if (pending.Away)
            pending.StartTime += Time.realtimeSinceStartup - pending.AwaySince;

        // Setting AwaySince back to -1 makes Away false, so Elapsed reads the live clock again.
        pending.AwaySince = -1f;
        pending.Player = plr;
        pending.ClientId = plr.playerId.id;

        // TryOpenWindow calls this only after checking that plr.body is non-null and alive.
        var here = (Vector2)plr.body.transform.position;

        // A repeat purchase can be made on another layer, so the player is not expected to be within
        // MaxDistance of wherever they re-joined. Only an ordinary window's origin still applies.
        if (pending.Layer != CurrentLayer)
            pending.Origin = here;

        // The window now belongs to the current layer, so a later layer change in Tick closes it
        // as usual.
        pending.Layer = CurrentLayer;

        Plugin.Logger.LogInfo(
            $"Loadout window resumed for {plr.playerName} ({key}) at {here}, {pending.Elapsed:0}s used.");
    }

    // ------------------------------------------------------------------
    // The once-per-interval purchase
    // ------------------------------------------------------------------

    /// <summary>First layer at or after <paramref name="layer"/> where another purchase is allowed.</summary>
    private static int NextRepeatLayer(int layer) => LayerCount.NextRepeat(layer, _startLayer);

    /// <summary>
    /// Any record counts, expired or used. Without a record the player gets a first offer. With
    /// one, LayerCount.RepeatDue decides from the record's layer, the campaign start and the
    /// current layer whether a repeat is open.
    /// </summary>
    private static Offer OfferFor(string key, int layer)
    {
        if (!Records.TryGetValue(key, out var record)) return Offer.First;

        return LayerCount.RepeatDue(record.Layer, _startLayer, layer) ? Offer.Repeat : Offer.None;
    }

    /// <summary>A purchase on another layer uses the repeat budget, or the base budget if none is set.</summary>
    private static int BudgetOf(bool repeat) =>
        repeat ? RunRules.RepeatBudget : RunRules.Get<int>(ModConfig.Budget);

    /// <returns>Why the window is gone, or null if the player may still use it.</returns>
    private static string Evaluate(Pending pending, ScavPlayer plr, out float remaining, out float distance)
    {
        // Time is checked before the body. For example, with WindowSeconds 60 and Elapsed 45,
        // remaining is 15. A window past its time closes even while the character is respawning.
        distance = 0f;

        // A zero window means no time limit; distance and purchases still close it.
        if (RunRules.Get<int>(ModConfig.WindowSeconds) <= 0)
        {
            // -1 goes to clients in status["remaining"] to mean there is no timer.
            remaining = -1f;
        }
        else
        {
            remaining = RunRules.Get<int>(ModConfig.WindowSeconds) - pending.Elapsed;
            if (remaining <= 0f) return "time ran out";
        }

        var body = plr.body;
        if (body == null) return null;            // character is being (re)spawned: keep waiting

        if (!body.alive) return "died";

        // Measured in 2D from Origin and returned, so BuildStatus can show the player how far they
        // have gone.
        distance = Vector2.Distance(body.transform.position, pending.Origin);
        if (distance > RunRules.Get<float>(ModConfig.MaxDistance)) return "moved too far from spawn";

        return null;
    }

    private static void Expire(string key, string name, string reason)
    {
        // The record keeps the window's own layer, so a window closed after a layer change still
        // counts against the layer it was opened on.
        var layer = PendingByKey.TryGetValue(key, out var pending) ? pending.Layer : CurrentLayer;
        PendingByKey.Remove(key);
        Records[key] = new Record { State = RecordState.Expired, Layer = layer };

        Plugin.Logger.LogInfo($"Loadout window closed for {name}: {reason}.");
    }

    private static string KeyOf(ScavPlayer plr)
    {
        // Local/offline players can have SteamId == 0, so never let them all share "steam:0".
        return plr.SteamId != 0 ? "steam:" + plr.SteamId : "name:" + plr.playerName;
    }

    private static ScavPlayer FindPlayer(uint clientId)
    {
        // Returns null if the sender is not in the dictionary. Every caller handles a null player.
        return ScavPlayer.ClientIdToPlayerDict.TryGetValue(new knetid((ushort)clientId), out var p)
            ? p
            : null;
    }

    /// <summary>Everything a client needs to draw the menu and its timer.</summary>
    private static JObject BuildStatus(ScavPlayer plr)
    {
        // These defaults go out whatever happens below. The state stays "waiting" unless a branch
        // changes it.
        var status = new JObject
        {
            [KeyBudget] = RunRules.Get<int>(ModConfig.Budget),
            [KeyMultiplier] = RunRules.Get<float>(ModConfig.PriceMultiplier),
            [KeyMaxDistance] = RunRules.Get<float>(ModConfig.MaxDistance),
            [KeyProvider] = CasPrepared.Interop.LoadoutInterop.LocalItemProvider,
            [KeySkPhysical] = RunRules.Get<bool>(ModConfig.AllowStarterKitsPhysical),
            [KeyLayer] = LayerCount.Number(CurrentLayer),
            [KeyState] = StateWaiting
        };

        if (RunRules.Active)
        {
            // Only meaningful when a Ruleset declared the bounds.
            status[KeyMaxPerItem] = RunRules.MaxPerItem;
            status[KeyMaxTotalItems] = RunRules.MaxTotalItems;
        }

        // Checked before the player, so a disabled host answers "disabled" even to an unknown
        // sender.
        if (!Enabled)
        {
            status[KeyState] = StateDisabled;
            return status;
        }

        if (plr == null) return status;

        var key = KeyOf(plr);

        if (PendingByKey.TryGetValue(key, out var pending))
        {
            // An away window reports plain "waiting" and spends no time until Resume runs.
            if (pending.Away) return status;

            // Polling status can close a window, because Evaluate and Expire run here as well as
            // in Tick.
            var reason = Evaluate(pending, plr, out var remaining, out var distance);
            if (reason != null)
            {
                Expire(key, plr.playerName, reason);
                status[KeyState] = StateExpired;
                status[KeyReason] = reason;
                AddNextLayer(status, CurrentLayer);
                return status;
            }

            status[KeyState] = StateAvailable;
            // Replaces the base budget set above when this window is a repeat purchase.
            status[KeyBudget] = BudgetOf(pending.Repeat);
            status[KeyRepeat] = pending.Repeat;
            status[KeyRemaining] = remaining;
            status[KeyDistance] = distance;
            return status;
        }

        // A record whose repeat is already due falls through as "waiting", because the next ready
        // report will open a new window.
        if (Records.TryGetValue(key, out var record) && OfferFor(key, CurrentLayer) == Offer.None)
        {
            status[KeyState] = record.State == RecordState.Used ? StateUsed : StateExpired;
            // The quickstart reason shows only on the layer where the crate was given.
            if (record.Quickstart && record.Layer == CurrentLayer)
                status[KeyReason] = ReasonQuickstart;
            // Counts from the later of the record's layer and the current one, so the next layer
            // shown is never behind the player.
            AddNextLayer(status, Math.Max(record.Layer, CurrentLayer));
        }

        return status;
    }

    private static void AddNextLayer(JObject status, int fromLayer)
    {
        // A negative result means there is no next repeat layer, and nextLayer is left out.
        var next = NextRepeatLayer(fromLayer);
        if (next >= 0) status[KeyNextLayer] = LayerCount.Number(next);
    }

    private static JToken HandleStatus(uint sender, JToken payload)
    {
        if (!Net.IsServer) return null;

        var plr = FindPlayer(sender);
        RememberSpecimen(plr, payload);

        // The window is opened before the status is built, so this reply already shows it as
        // available.
        if (payload?.Value<bool?>(KeyReady) == true)
            TryOpenWindow(plr);

        var status = BuildStatus(plr);

        // The client caches the item catalog and only re-requests it if the hash changes.
        var items = RunRules.Items;
        status[KeyRulesHash] = items.Hash;
        // A client that sends no hash, or a stale one, gets the full item list. A matching hash
        // gets only rulesHash back.
        var known = payload?.Value<string>(KeyRulesHash);
        if (known != items.Hash) status[KeyRules] = items.ToJson();

        return status;
    }

    private static void TryOpenWindow(ScavPlayer plr)
    {
        // Both the window and Resume read body position, so a missing or dead body opens nothing,
        // and the next ready report tries again.
        if (!Enabled || plr == null || plr.body == null || !plr.body.alive) return;
        if (!WorldReady() || WorldGeneration.world.generatingWorld) return;

        EnsureCampaign();

        var key = KeyOf(plr);

        // A window that already exists is never reset. If the player is away or on a new object,
        // Resume moves it to them. Otherwise repeated ready reports leave its timer and origin
        // alone.
        if (PendingByKey.TryGetValue(key, out var pending))
        {
            if (pending.Away || pending.Player != plr) Resume(key, pending, plr);
            return;
        }

        var layer = CurrentLayer;
        var offer = OfferFor(key, layer);
        if (offer == Offer.None) return;

        // Quickstart skips the purchase by design, but can grant a crate. Repeat purchases are
        // later layers, so this can never trigger for them.
        if (offer == Offer.First && _quickstart && RunRules.Get<bool>(ModConfig.QuickstartCrate))
        {
            GiveQuickstart(plr, key, layer);
            return;
        }

        // GrantedKeys.Remove uses up the grant and returns whether there was one, so only the
        // window opened right after a give command is marked Granted.
        PendingByKey[key] = new Pending
        {
            ClientId = plr.playerId.id,
            Player = plr,
            Origin = plr.body.transform.position,
            StartTime = Time.realtimeSinceStartup,
            Layer = layer,
            Repeat = offer == Offer.Repeat,
            Granted = GrantedKeys.Remove(key)
        };

        Plugin.Logger.LogInfo(
            $"Loadout window opened for {plr.playerName} ({key}) on layer {LayerCount.Number(layer)}" +
            (offer == Offer.Repeat ? " (repeat purchase)" : string.Empty) +
            $" at {plr.body.transform.position}.");
    }

    /// <summary>
    /// Quickstart never gets a purchase window: it starts deep in the mine by design.
    /// A random crate, if enabled, is the only thing it receives - once per run.
    /// </summary>
    private static void GiveQuickstart(ScavPlayer plr, string key, int layer)
    {
        // Picks a random order within the base budget, and LoadoutOrder.Random reports its real
        // cost.
        var order = LoadoutOrder.Random(RunRules.Get<int>(ModConfig.Budget), out var cost);
        var hide = RunRules.Get<bool>(ModConfig.QuickstartRandomCondition);
        var owner = OwnerOf(plr);

        // An empty order sends nothing, but the Used record below is still written, so quickstart
        // is resolved once either way.
        if (order.Count > 0)
            Delivery.Send(plr.body, false, SpecimenOf(key), pos => LoadoutOrder.Spawn(pos, order, hide, owner.Color), owner);

        Records[key] = new Record { State = RecordState.Used, Layer = layer, Quickstart = true };

        if (order.Count > 0)
            LoadoutReport.Add("quickstart", plr.IsLocal, RunRules.Get<int>(ModConfig.Budget), cost, order);
        var msg = $"{plr.playerName} received a random Quickstart crate ({order.Sum(l => l.Count)} items, " +
                  $"cost {cost}/{RunRules.Get<int>(ModConfig.Budget)}).";
        Plugin.Logger.LogInfo(msg);
        ConsoleScript.instance?.LogToConsole(msg);
    }

    /// <summary>
    /// A new world means a new campaign, so everyone gets their layer-1 window again.
    /// </summary>
    public static void OnNewWorld()
    {
        // Clearing the records is what gives every player a first offer again in the new world.
        Records.Clear();
        PendingByKey.Clear();
        GrantedKeys.Clear();
        LayerCount.Reset();

        // With _campaignKnown false, the next EnsureCampaign reads the start layer and quickstart
        // state from the new world.
        _campaignKnown = false;
        _startLayer = 0;
        _quickstart = false;
        _layer = -1;
    }

    // ------------------------------------------------------------------
    // Purchase
    // ------------------------------------------------------------------

    private static JToken HandleBuy(uint sender, JToken payload)
    {
        // Clients return null here, so only the host runs purchases.
        if (!Net.IsServer) return null;

        var plr = FindPlayer(sender);
        RememberSpecimen(plr, payload);

        // Any exception from TryBuy, including one thrown while spawning, becomes a generic error.
        // A fresh status is still sent so the client's menu stays current.
        try
        {
            var error = TryBuy(plr, payload);
            return new JObject
            {
                [KeyOk] = error == null,
                [KeyError] = error,
                [KeyDelivery] = Delivery.Enabled,
                [KeyStatus] = BuildStatus(plr)
            };
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Loadout purchase failed: {ex}");
            return new JObject
            {
                [KeyOk] = false,
                [KeyError] = "Host error while spawning the loadout.",
                [KeyStatus] = BuildStatus(plr)
            };
        }
    }

    /// <returns>A player-facing reason, or null on success.</returns>
    private static string TryBuy(ScavPlayer plr, JToken payload)
    {
        // Checked here as well as at the table, so a stale client cannot buy while Disabled.
        if (!Enabled) return "The host has turned the loadout menu off.";

        if (plr == null) return "Player not found on host.";

        var key = KeyOf(plr);

        // Without an open window, the answer depends on the record: "already taken" for Used,
        // "closed" for Expired, and "not available" for no record.
        if (!PendingByKey.TryGetValue(key, out var pending))
        {
            if (Records.TryGetValue(key, out var record))
                return record.State == RecordState.Used ? "Loadout already taken." : "Loadout window has closed.";

            return "Loadout is not available yet.";
        }

        // A paused window cannot be used until Resume runs, so the timer cannot be dodged by
        // buying while marked away.
        if (pending.Away) return "Loadout is not available yet.";

        var reason = Evaluate(pending, plr, out _, out _);
        if (reason != null)
        {
            Expire(key, plr.playerName, reason);
            return "Loadout window has closed: " + reason + ".";
        }

        // Checked after Evaluate, because Evaluate returns null while the body is missing.
        if (plr.body == null || !plr.body.alive) return "Your character is not in the world.";

        // A repeat purchase on a later layer draws on the repeat budget instead.
        var budget = BudgetOf(pending.Repeat);

        // The items must be a non-empty JSON object that maps item ids to amounts.
        if (payload?[KeyItems] is not JObject items || !items.HasValues)
            return "Nothing selected.";

        var selection = new List<KeyValuePair<string, int>>();
        foreach (var item in items.Properties())
        {
            int amount;
            try
            {
                // Value<int> throws on a value that cannot convert to an integer. The message
                // names the item by its catalog name when the id is known.
                amount = item.Value.Value<int>();
            }
            catch
            {
                return "Bad amount for " +
                       (LoadoutCatalog.TryGet(item.Name, out var known) ? known.Name : item.Name);
            }

            selection.Add(new KeyValuePair<string, int>(item.Name, amount));
        }

        // The host rebuilds the order and the cost from the catalog itself, so a cheated
        // request can neither exceed the budget nor spawn something that is not offered.
        var error = LoadoutOrder.Build(selection, budget, out var order, out var cost, out var count);
        if (error != null) return error;

        var hide = RunRules.Get<bool>(ModConfig.RandomCondition);
        var owner = OwnerOf(plr);

        // Delivery happens before the window is removed. If Send or Spawn throws, the window stays
        // open and HandleBuy reports the host error.
        Delivery.Send(plr.body, pending.Repeat || pending.Granted, SpecimenOf(key), pos => LoadoutOrder.Spawn(pos, order, hide, owner.Color), owner);

        PendingByKey.Remove(key);
        // The record keeps the window's layer, which is the base OfferFor uses to decide the next
        // repeat.
        Records[key] = new Record { State = RecordState.Used, Layer = pending.Layer };
        LoadoutReport.Add(pending.Repeat ? "repeat" : "first", plr.IsLocal, budget, cost, order);

        var msg = $"{plr.playerName} received a loadout ({count} items, cost {cost}/{budget})" +
                  (pending.Repeat ? $", repeat purchase on layer {LayerCount.Number(pending.Layer)}." : ".");
        Plugin.Logger.LogInfo(msg);

        if (ConsoleScript.instance != null)
            ConsoleScript.instance.LogToConsole(msg);

        return null;
    }

    // ------------------------------------------------------------------
    // Granting a window by console command
    // ------------------------------------------------------------------

    /// <summary>
    /// The command has no way to say <i>why</i> it was refused, so tell the admin here.
    /// </summary>
    private static JToken HandleGive(uint sender, JToken payload, bool fromHost)
    {
        // fromHost is true only through HandleLocal; network calls come in with false and must
        // pass the client cheat rule.
        if (!Net.IsServer) return null;

        var requester = FindPlayer(sender);
        string error = null;
        string message = null;

        try
        {
            // A null or missing target means the requester grants themself.
            error = TryGive(requester, payload?.Value<string>(KeyTarget), fromHost, out message);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"GiveLoadout failed: {ex}");
            error = "Host error while granting the loadout.";
        }

        return new JObject
        {
            [KeyOk] = error == null,
            [KeyError] = error,
            [KeyMessage] = message,
            [KeyStatus] = BuildStatus(requester)
        };
    }

    /// <summary>
    /// Server rules must be on to use cheat logic on a game. Checked here rather than only at the
    /// console, because the give command reaches the host through a message any player can put on the bus.
    /// <para/>
    /// Reports what is off, so "the game reports nothing" and "CasPrepared refused" read differently.
    /// </summary>
    public static string CheatBlockReason(bool fromHost)
    {
        // The general cheat rule is checked first, so its reason is reported even when the client
        // rule is also off.
        if (!Together.Multiplayer.rules.sv_cheats)
            return "Server rule 'sv_cheats' is disabled.";

        if (!fromHost && !Together.Multiplayer.rules.AllowClientCheatCommands)
            return "Server rule 'AllowClientCheatCommands' is disabled.";

        return null;
    }

    /// <param name="message">Confirmation sent back to whoever issued the command.</param>
    private static string TryGive(ScavPlayer requester, string target, bool fromHost, out string message)
    {
        message = null;

        // Refuse before naming a player, so a disabled rule cannot be used to probe for names.
        if (!Enabled)
            return "The loadout menu is turned off on the host.";

        var blocked = CheatBlockReason(fromHost);
        if (blocked != null) return blocked;

        var plr = requester;

        // The first player whose name matches without regard to case, or whose SteamId string
        // matches exactly, is chosen.
        if (!string.IsNullOrWhiteSpace(target))
        {
            plr = ScavPlayer.AllPlayers.FirstOrDefault(p => p != null &&
                (string.Equals(p.playerName, target, StringComparison.OrdinalIgnoreCase) ||
                 p.SteamId.ToString() == target));

            if (plr == null) return $"No player named '{target}'.";
        }

        // Reached when no target was given and the sender could not be found.
        if (plr == null) return "Player not found on host.";

        var key = KeyOf(plr);

        // Let an already-used player through again rather than silently doing nothing.
        Records.Remove(key);
        PendingByKey.Remove(key);
        GrantedKeys.Add(key);

        // Outside the quickstart window, at whatever layer the player is on now.
        var wasQuickstart = _quickstart;
        _quickstart = false;

        try
        {
            TryOpenWindow(plr);
        }
        finally
        {
            _quickstart = wasQuickstart;
        }

        // If the player was not alive in a ready world, no window opened. The grant then waits for
        // their next ready report.
        message = PendingByKey.ContainsKey(key)
            ? $"Loadout menu granted to {plr.playerName}."
            : $"Loadout menu granted to {plr.playerName}; it opens once they are in the world.";

        Plugin.Logger.LogInfo($"GiveLoadout: {message} (requested by {requester?.playerName ?? "?"})");

        return null;
    }

    // ------------------------------------------------------------------
    // Host console helpers
    // ------------------------------------------------------------------

    public static IEnumerable<string> DescribePlayers()
    {
        // The summary line appears only when repeat purchases are switched on.
        if (LayerCount.RepeatOn)
        {
            var next = NextRepeatLayer(CurrentLayer);
            yield return $"Layer {LayerCount.Number(CurrentLayer)}; repeat purchases every " +
                         $"{RunRules.Get<int>(ModConfig.RepeatEveryLayers)} layer(s), " +
                         $"next on layer {LayerCount.Number(next)}, budget {RunRules.RepeatBudget}.";
        }

        foreach (var plr in ScavPlayer.AllPlayers.ToList())
        {
            if (plr == null) continue;

            var key = KeyOf(plr);

            string state;
            if (PendingByKey.TryGetValue(key, out var p))
            {
                // The remaining time is clamped at zero, because a window past its time stays
                // listed until the next tick closes it.
                state = (p.Away ? "lost connection, paused: " : string.Empty) +
                        (p.Repeat ? "repeat purchase " : string.Empty) +
                        (RunRules.Get<int>(ModConfig.WindowSeconds) <= 0
                            ? "available (no time limit)"
                            : $"available ({Mathf.Max(0f, RunRules.Get<int>(ModConfig.WindowSeconds) - p.Elapsed):0}s left)");
            }
            else if (Records.TryGetValue(key, out var r))
            {
                // A quickstart record is labelled as a crate. Other records show their state in
                // lower case, "used" or "expired".
                state = (r.Quickstart ? "quickstart crate" : r.State.ToString().ToLowerInvariant()) +
                        $" on layer {LayerCount.Number(r.Layer)}";
            }
            else
            {
                state = "waiting for spawn";
            }

            yield return $"{plr.playerName} [{key}] - {state}";
        }
    }

    public static int Reset(string target)
    {
        // "all" clears records and open windows but leaves GrantedKeys alone. It returns how many
        // entries were removed.
        if (string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
        {
            var cleared = Records.Count + PendingByKey.Count;
            Records.Clear();
            PendingByKey.Clear();
            return cleared;
        }

        // Accept either a player name or a raw steamid.
        var keys = new HashSet<string>();
        foreach (var plr in ScavPlayer.AllPlayers.ToList())
        {
            if (plr == null) continue;
            if (string.Equals(plr.playerName, target, StringComparison.OrdinalIgnoreCase) ||
                plr.SteamId.ToString() == target)
                keys.Add(KeyOf(plr));
        }

        // Both raw key forms are added so that players who are offline can still be reset. For
        // example, target "Bob" tries "steam:Bob", "name:Bob" and the key of any online Bob.
        keys.Add("steam:" + target);
        keys.Add("name:" + target);

        // Each key can add up to 2, one for a record and one for an open window.
        var count = 0;
        foreach (var key in keys)
        {
            if (Records.Remove(key)) count++;
            if (PendingByKey.Remove(key)) count++;
        }

        return count;
    }

    // ------------------------------------------------------------------
    // Save integration
    // ------------------------------------------------------------------

    /// <summary>
    /// Remembers which loadout resolutions survive a save so closed or used windows stay closed,
    /// including across a host crash, without anyone being able to buy a second loadout.
    /// </summary>
    private sealed class PlayersSaveProvider : ICustomSaveProvider
    {
        public int GetVersion() => 2;

        public JToken Capture()
        {
            // Only the host owns this state. Capturing an empty dictionary on a client would clobber
            // the next autosave that gets shared with the host.
            if (Net.IsRunning && !Net.IsServer) return null;

            var players = new JObject();
            foreach (var kv in Records)
            {
                players[kv.Key] = new JObject
                {
                    ["state"] = kv.Value.State == RecordState.Used ? "used" : "expired",
                    ["layer"] = kv.Value.Layer,
                    ["quick"] = kv.Value.Quickstart
                };
            }

            // A purchase window still open at save time is stored as expired.
            foreach (var kv in PendingByKey)
            {
                // Away windows are skipped and have no record, so those players get a new offer
                // after a reload.
                if (kv.Value.Away) continue;
                // Written without a "quick" field, so ReadRecord reads it back as false.
                players[kv.Key] = new JObject { ["state"] = "expired", ["layer"] = kv.Value.Layer };
            }

            var data = new JObject
            {
                ["startLayer"] = _startLayer,
                ["quickstart"] = _quickstart,
                ["players"] = players
            };

            // Layer counting state is saved in the same object, and Restore reads it back with
            // LayerCount.Load.
            LayerCount.Save(data);

            return data;
        }

        public void Restore(JToken payload, int version, SaveRestoreContext context)
        {
            if (Net.IsRunning && !Net.IsServer) return;
            if (payload is not JObject data) return;

            // A restored run has already begun.
            _campaignKnown = true;
            _startLayer = data.Value<int?>("startLayer") ?? 0;
            _quickstart = data.Value<bool?>("quickstart") ?? false;

            // The start layer is set before records are read, because ReadRecord uses _startLayer
            // as the fallback layer.
            LayerCount.Load(data);

            if (data["players"] is not JObject players) return;

            foreach (var prop in players.Properties())
            {
                var record = ReadRecord(prop.Value);
                if (record == null) continue;

                // Never overwrite an open window: the player may already be back in-world.
                if (PendingByKey.ContainsKey(prop.Name)) continue;

                // A saved record wins if there is no current one, or if it is on a later layer, or
                // on the same layer while the current one is not Used. For example, a saved Used
                // on layer 3 replaces a current Expired on layer 3, but a saved Expired never
                // replaces a current Used on the same layer.
                if (!Records.TryGetValue(prop.Name, out var current) ||
                    current.Layer < record.Layer ||
                    (current.Layer == record.Layer && current.State != RecordState.Used))
                {
                    Records[prop.Name] = record;
                }
            }

            Plugin.Logger.LogInfo($"Restored loadout records for {Records.Count} player(s), " +
                                  $"campaign start layer {_startLayer + 1}.");
        }

        /// <summary>
        /// An older format stored a bare "used"/"expired" string.
        /// It could not say which layer a purchase belonged to, so it is treated as the
        /// current campaign start.
        /// </summary>
        private static Record ReadRecord(JToken token)
        {
            // Any state other than "used" reads as Expired, in both the string and the object
            // formats.
            if (token.Type == JTokenType.String)
                return new Record
                {
                    State = token.Value<string>() == "used" ? RecordState.Used : RecordState.Expired,
                    Layer = _startLayer
                };

            // Tokens of any other shape are skipped by Restore.
            if (token is not JObject o) return null;

            return new Record
            {
                State = o.Value<string>("state") == "used" ? RecordState.Used : RecordState.Expired,
                Layer = o.Value<int?>("layer") ?? _startLayer,
                Quickstart = o.Value<bool?>("quick") ?? false
            };
        }
    }

    private enum RecordState
    {
        Used,
        Expired
    }

    private enum Offer
    {
        /// <summary>Nothing to offer: the player is still waiting for their next sanctioned layer.</summary>
        None,
        /// <summary>No loadout on record for this player yet.</summary>
        First,
        /// <summary>The configured layer interval has elapsed since this player's last purchase.</summary>
        Repeat
    }

    private sealed class Record
    {
        public RecordState State;
        /// <summary>
        /// Internal layer index as returned by CurrentLayer. LayerCount.Number turns it into the
        /// number shown to players.
        /// </summary>
        public int Layer;
        /// <summary>Random quickstart crate. Never shows a purchase window.</summary>
        public bool Quickstart;
    }

    private sealed class Pending
    {
        public ushort ClientId;
        /// <summary>
        /// Set at the spawn position when the window opens. Resume may move it, and Evaluate
        /// measures MaxDistance from it.
        /// </summary>
        public Vector2 Origin;
        /// <summary>Backdated across any time spent disconnected, so that does not cost the player.</summary>
        public float StartTime;
        public ScavPlayer Player;
        public int Layer;
        /// <summary>A later-layer purchase: priced against the repeat budget, still logged as a repeat.</summary>
        public bool Repeat;
        /// <summary>Opened by the host's give command.</summary>
        public bool Granted;

        /// <summary>-1 while connected; otherwise when the player dropped out.</summary>
        public float AwaySince = -1f;

        public bool Away => AwaySince >= 0f;

        /// <summary>
        /// While away the clock stops at AwaySince. For example, with StartTime 100 and AwaySince
        /// 130, Elapsed stays 30 until Resume moves StartTime forward.
        /// </summary>
        public float Elapsed => (Away ? AwaySince : Time.realtimeSinceStartup) - StartTime;
    }
}
