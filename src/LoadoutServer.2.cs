/*
 * Tracks, on the host, each player's one loadout window per campaign, keyed by Steam ID or by name
 * when the Steam ID is 0. PendingByKey holds open windows and Records holds final outcomes, and a
 * key with a record is treated as closed whatever else is stored. A client's status request with
 * "ready" opens a window at the body's position. Tick and every status or buy request re-check
 * open windows and expire them on timeout, death, distance or absence. A successful buy validates
 * through LoadoutOrder.Build, spawns, then marks the key used; GiveLoadout clears a key so it can
 * reopen, and the save provider persists records across saves.
 */
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using CUCoreLib.Saving;
using Newtonsoft.Json.Linq;
using Together;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// The host half of the loadout menu. A record is opened when a player spawns, survives host saves
    /// (registered as a CUCoreLib provider on the SaveRegistry) and closes once
    /// the player takes a loadout, leaves, dies, moves too far, or the time limit runs out.
    /// </summary>
    internal static class LoadoutServer
    {
        /// <summary>
        /// Final outcome per key; while a key is here, TrackPlayers, BuildStatus and TryBuy ignore
        /// any pending entry, and only GiveLoadout, Reset, OnNewWorld or a restore change it.
        /// </summary>
        private static readonly Dictionary<string, RecordState> Records = new Dictionary<string, RecordState>();
        /// <summary>
        /// Open windows by key; Expire, TryBuy and Restore remove the key here whenever they write
        /// a record, so a key is normally in only one of the two dictionaries.
        /// </summary>
        private static readonly Dictionary<string, Pending> PendingByKey = new Dictionary<string, Pending>();
        /// <summary>
        /// Unscaled time before which Tick returns without scanning players.
        /// </summary>
        private static float _nextTick;

        /// <summary>
        /// Saved as the strings "used" and "expired" by PlayersSaveProvider.
        /// </summary>
        private enum RecordState { Used, Expired }

        private sealed class Pending
        {
            public ushort ClientId;
            /// <summary>
            /// Body position when the window opened; Evaluate measures distance from this point,
            /// not from the last position.
            /// </summary>
            public Vector2 Origin;
            /// <summary>
            /// Read from realtimeSinceStartup, so the window counts real seconds regardless of game
            /// time scale.
            /// </summary>
            public float StartTime;
        }

        /// <summary>
        /// The network give handler passes fromHost false, so remote requests also need
        /// AllowClientCheatCommands.
        /// </summary>
        public static void Init()
        {
            SaveRegistry.RegisterGlobalProvider("casprepared.players", new PlayersSaveProvider());
            MultiplayerBridge.RegisterServerHandler("casprepared.v2.status", (sender, payload) => HandleStatus(sender, payload));
            MultiplayerBridge.RegisterServerHandler("casprepared.v2.buy", (sender, payload) => HandleBuy(sender, payload));
            MultiplayerBridge.RegisterServerHandler("casprepared.v2.give", (sender, payload) => HandleGive(sender, payload, false));
        }

        public static bool Enabled => ModConfig.Enabled.Value;

        /// <summary>Runs this mod's own server handlers in-process.</summary>
        public static JToken HandleLocal(string channel, uint sender, JToken payload)
        {
            // Host-side calls skip the network; give passes fromHost true, and any unknown channel
            // falls back to a status reply.
            switch (channel)
            {
                case "casprepared.v2.buy": return HandleBuy(sender, payload);
                case "casprepared.v2.give": return HandleGive(sender, payload, true);
                default: return HandleStatus(sender, payload);
            }
        }

        public static bool WorldReady() => WorldGeneration.world != null && WorldGeneration.world.worldExists;

        public static void Tick()
        {
            // Expiry tracking runs only on a running server with a generated world and the feature
            // enabled.
            if (!Net.IsRunning || !Net.IsServer || !WorldReady() || !Enabled) return;
            if (Time.unscaledTime < _nextTick) return;
            // Limits the scan to at most once every half second, however often Tick is called.
            _nextTick = Time.unscaledTime + 0.5f;
            TrackPlayers();
        }

        /// <summary>
        /// Refreshes the client id of pending entries and closes the window
        /// (marking it expired for this campaign) on death/disconnect/distance/time.
        /// </summary>
        private static void TrackPlayers()
        {
            // Keys of connected players, used afterwards to find windows whose player has left.
            HashSet<string> present = new HashSet<string>();
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers.ToList())
            {
                if (plr == null) continue;
                string key = KeyOf(plr);
                present.Add(key);

                // Only keys with an open window and no record are re-checked.
                if (Records.ContainsKey(key) || !PendingByKey.TryGetValue(key, out Pending pending))
                    continue;

                pending.ClientId = plr.playerId.id;
                // Also refreshes nothing else; the remaining time and distance outputs are
                // discarded here.
                string reason = Evaluate(pending, plr, out _, out _);
                if (reason != null)
                    Expire(key, plr.playerName, reason);
            }

            // ToList is needed because Expire removes from PendingByKey during the loop; the key
            // doubles as the logged name since no player object exists.
            foreach (string stale in PendingByKey.Keys.Where(k => !present.Contains(k)).ToList())
                Expire(stale, stale, "left the game");
        }

        /// <summary>
        /// Checks a pending entry against the close conditions; returns the first reason it should close, and back-fills the time remaining / travelled distance.
        /// </summary>
        private static string Evaluate(Pending pending, ScavPlayer plr, out float remaining, out float distance)
        {
            distance = 0f;
            // A WindowSeconds of zero or less means no time limit, reported as remaining -1.
            if (ModConfig.WindowSeconds.Value <= 0)
                remaining = -1f;
            else
            {
                // Example: WindowSeconds 120, opened at 100 s, now 190 s gives 30 left; at 221 s
                // it is -1 and the window closes.
                remaining = ModConfig.WindowSeconds.Value - (Time.realtimeSinceStartup - pending.StartTime);
                if (remaining <= 0f)
                    return "time ran out";
            }

            Body body = plr.body;
            // Time is checked before the body, so a missing body still times out but skips the
            // death and distance checks, leaving distance 0.
            if (body == null) return null;

            if (!body.alive)
                return "died";

            distance = Vector2.Distance(body.transform.position, pending.Origin);
            // Only strictly greater than MaxDistance closes the window.
            if (distance > ModConfig.MaxDistance.Value)
                return "moved too far from spawn";

            return null;
        }

        private static void Expire(string key, string name, string reason)
        {
            PendingByKey.Remove(key);
            // Overwrites any existing record, including Used, with Expired.
            Records[key] = RecordState.Expired;
            Plugin.Logger.LogInfo("Loadout window closed for " + name + ": " + reason + ".");
        }

        /// <summary>Steam ID when present, otherwise the player name.</summary>
        private static string KeyOf(ScavPlayer plr)
            => plr.SteamId == 0 ? "name:" + plr.playerName : "steam:" + plr.SteamId.ToString();

        private static ScavPlayer FindPlayer(uint clientId)
        {
            // Returns null when the client id has no player, which later checks report as "Player
            // not found".
            ScavPlayer.ClientIdToPlayerDict.TryGetValue(new knetid((ushort)clientId), out ScavPlayer plr);
            return plr;
        }

        private static JObject BuildStatus(ScavPlayer plr)
        {
            // "waiting" stays the state when there is no player, record or open window.
            JObject status = new JObject
            {
                ["budget"] = ModConfig.Budget.Value,
                ["mult"] = ModConfig.PriceMultiplier.Value,
                ["maxDistance"] = ModConfig.MaxDistance.Value,
                ["state"] = "waiting"
            };

            if (!Enabled)
            {
                status["state"] = "disabled";
                return status;
            }

            if (plr == null) return status;
            string key = KeyOf(plr);

            // Records are checked before pending windows, matching the precedence used elsewhere.
            if (Records.TryGetValue(key, out RecordState state))
            {
                status["state"] = state == RecordState.Used ? "used" : "expired";
                return status;
            }

            if (PendingByKey.TryGetValue(key, out Pending pending))
            {
                // Polling also closes windows, so a client can see "expired" before the next Tick
                // scan.
                string reason = Evaluate(pending, plr, out float remaining, out float distance);
                if (reason != null)
                {
                    Expire(key, plr.playerName, reason);
                    status["state"] = "expired";
                    status["reason"] = reason;
                    return status;
                }

                // Remaining is -1 when there is no time limit.
                status["remaining"] = remaining;
                status["distance"] = distance;
                status["state"] = "available";
            }

            return status;
        }

        /// <summary>
        /// Also the poll: the reply carries the current item rules whenever the client's rules hash does not match the host's.
        /// </summary>
        private static JToken HandleStatus(uint sender, JToken payload)
        {
            if (!Net.IsServer) return null;
            ScavPlayer plr = FindPlayer(sender);

            // Opening before BuildStatus lets the same reply already report "available".
            if (payload != null && payload.Value<bool?>("ready") == true)
                TryOpenWindow(plr);

            JObject status = BuildStatus(plr);
            ItemRules rules = ItemRulesStore.Local;
            status["rulesHash"] = rules.Hash;

            // A missing client hash never equals the host's, so a first poll always receives the
            // full rules.
            if (payload?.Value<string>("rulesHash") != rules.Hash)
                status["rules"] = rules.ToJson();

            return status;
        }

        /// <summary>No-op until the player's body exists and the world is generated.</summary>
        private static void TryOpenWindow(ScavPlayer plr)
        {
            // Requires a living body and a finished world so Origin is a real spawn position.
            if (!Enabled || plr == null || plr.body == null || !plr.body.alive) return;
            if (!WorldReady() || WorldGeneration.world.generatingWorld) return;

            string key = KeyOf(plr);
            // A window opens at most once per key until its record is cleared.
            if (Records.ContainsKey(key) || PendingByKey.ContainsKey(key)) return;

            PendingByKey[key] = new Pending
            {
                ClientId = plr.playerId.id,
                Origin = plr.body.transform.position,
                StartTime = Time.realtimeSinceStartup
            };
            Plugin.Logger.LogInfo("Loadout window opened for " + plr.playerName + " (" + key + ") at " + plr.body.transform.position + ".");
        }

        public static void OnNewWorld()
        {
            // A new world drops all records, so every player can take a loadout again.
            Records.Clear();
            PendingByKey.Clear();
        }

        private static JToken HandleBuy(uint sender, JToken payload)
        {
            if (!Net.IsServer) return null;
            ScavPlayer plr = FindPlayer(sender);

            // Exceptions become an error reply instead of propagating into the network handler.
            try
            {
                string error = TryBuy(plr, payload);
                // The reply carries a fresh status so the client updates its menu state without
                // another poll.
                return new JObject { ["ok"] = error == null, ["error"] = error, ["status"] = BuildStatus(plr) };
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("Loadout purchase failed: " + e);
                return new JObject
                {
                    ["ok"] = false,
                    ["error"] = "Host error while spawning the loadout.",
                    ["status"] = BuildStatus(plr)
                };
            }
        }

        private static string TryBuy(ScavPlayer plr, JToken payload)
        {
            if (!Enabled) return "The host has turned the loadout menu off.";
            if (plr == null) return "Player not found on host.";

            string key = KeyOf(plr);
            // Closed or used keys are rejected before any payload parsing.
            if (Records.TryGetValue(key, out RecordState recordState))
                return recordState == RecordState.Used ? "Loadout already taken this campaign." : "Loadout window has closed.";

            if (!PendingByKey.TryGetValue(key, out Pending pending))
                return "Loadout is not available yet.";

            string reason = Evaluate(pending, plr, out _, out _);
            if (reason != null)
            {
                Expire(key, plr.playerName, reason);
                return "Loadout window has closed: " + reason + ".";
            }
            // Needed because Evaluate returns null when the body is missing.
            if (plr.body == null || !plr.body.alive)
                return "Your character is not in the world.";

            // Expected shape maps catalog ids to counts, for example {"items": {"id": 3}}.
            JObject items = payload?["items"] as JObject;
            if (items == null || !items.HasValues)
                return "Nothing selected.";

            List<KeyValuePair<string, int>> selection = new List<KeyValuePair<string, int>>();
            foreach (JProperty prop in items.Properties())
            {
                int count;
                // A non-integer value aborts the whole purchase, naming the item by catalog name
                // when known.
                try { count = prop.Value.Value<int>(); }
                catch { return "Bad amount for " + (LoadoutCatalog.TryGet(prop.Name, out CatalogEntry bad) ? bad.Name : prop.Name); }
                selection.Add(new KeyValuePair<string, int>(prop.Name, count));
            }

            // Build rejects unknown or unspawnable ids, counts over 50, totals over 200 and costs
            // over budget; zero or negative counts are skipped.
            string error = LoadoutOrder.Build(selection, out List<LoadoutOrder.Line> order, out long cost, out int total);
            if (error != null) return error;

            LoadoutOrder.Spawn(plr.body, order);

            // The window is consumed only after spawning returns without throwing.
            PendingByKey.Remove(key);
            Records[key] = RecordState.Used;

            string desc = string.Format("{0} received a loadout ({1} items, cost {2}/{3}).", plr.playerName, total, cost, ModConfig.Budget.Value);
            Plugin.Logger.LogInfo(desc);
            // Also echoed to the in-game console when one exists.
            if (ConsoleScript.instance != null)
                ConsoleScript.instance.LogToConsole(desc);

            return null;
        }

        /// <summary>
        /// y/GiveLoadout path: needs the sv_cheats / AllowClientCheatCommands gate the console path runs through, but no budget or distance check.
        /// target is an optional player name or Steam ID; empty means the requester.
        /// </summary>
        private static JToken HandleGive(uint sender, JToken payload, bool fromHost)
        {
            if (!Net.IsServer) return null;
            ScavPlayer plr = FindPlayer(sender);

            string error = null;
            string message = null;
            // A null payload or missing target leaves the requester as the recipient.
            try { error = TryGive(plr, payload?.Value<string>("target"), fromHost, out message); }
            catch (Exception e)
            {
                Plugin.Logger.LogError("GiveLoadout failed: " + e);
                error = "Host error while granting the loadout.";
            }

            // Errors and exceptions both still return a status so the client stays in sync.
            return new JObject
            {
                ["ok"] = error == null,
                ["error"] = error,
                ["message"] = message,
                ["status"] = BuildStatus(plr)
            };
        }

        /// <summary>The sv_cheats / AllowClientCheatCommands gate, so GiveLoadout cannot be used where the server has switched cheats off.</summary>
        public static string CheatBlockReason(bool fromHost)
        {
            // sv_cheats applies to every request, host or client.
            if (!Multiplayer.rules.sv_cheats) return "Server rule 'sv_cheats' is disabled.";
            // Host-originated requests skip this second rule.
            if (!fromHost && !Multiplayer.rules.AllowClientCheatCommands) return "Server rule 'AllowClientCheatCommands' is disabled.";
            return null;
        }

        /// <summary>
        /// Clears the target's record and, when they already have a body, opens the window immediately;
        /// otherwise it opens on their next spawn.
        /// </summary>
        private static string TryGive(ScavPlayer requester, string target, bool fromHost, out string message)
        {
            message = null;
            if (!Enabled) return "The loadout menu is turned off on the host.";

            string cheat = CheatBlockReason(fromHost);
            if (cheat != null) return cheat;

            ScavPlayer plr = requester;
            if (!string.IsNullOrWhiteSpace(target))
            {
                // First player whose name matches case-insensitively or whose Steam ID string
                // matches exactly.
                plr = ScavPlayer.AllPlayers.FirstOrDefault(p => p != null && (string.Equals(p.playerName, target, StringComparison.OrdinalIgnoreCase) || p.SteamId.ToString() == target));
                if (plr == null) return "No player named '" + target + "'.";
            }
            // Reached when no target was given and the sender is not a known player.
            if (plr == null) return "Player not found on host.";

            string key = KeyOf(plr);
            // Removing both entries lets TryOpenWindow start fresh with a new origin and start
            // time.
            Records.Remove(key);
            PendingByKey.Remove(key);
            TryOpenWindow(plr);

            // No pending entry means the body was not ready; the next status request with "ready"
            // opens it.
            message = PendingByKey.ContainsKey(key)
                ? "Loadout menu granted to " + plr.playerName + "."
                : "Loadout menu granted to " + plr.playerName + "; it opens once they are in the world.";
            Plugin.Logger.LogInfo("GiveLoadout: " + message + " (requested by " + (requester?.playerName ?? "?") + ")");
            return null;
        }

        /// <summary>Snapshot for the troubleshooting commands.</summary>
        public static IEnumerable<string> DescribePlayers()
        {
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers.ToList())
            {
                if (plr == null) continue;
                string key = KeyOf(plr);
                string state;
                // Records win over pending windows, as in BuildStatus.
                if (Records.TryGetValue(key, out RecordState recordState))
                    state = recordState.ToString().ToLowerInvariant();
                else if (PendingByKey.TryGetValue(key, out Pending pending))
                    state = ModConfig.WindowSeconds.Value <= 0
                        ? "available (no time limit)"
                        : "available (" + Mathf.Max(0f, ModConfig.WindowSeconds.Value - (Time.realtimeSinceStartup - pending.StartTime)).ToString("0") + "s left)";
                else
                    state = "waiting for spawn";

                yield return plr.playerName + " [" + key + "] - " + state;
            }
        }

        /// <summary>Clears one player's record (by name or Steam ID, works on an offline player too) or everything; returns how many records were cleared.</summary>
        public static int Reset(string target)
        {
            // "all" is matched case-insensitively; the count adds both dictionaries.
            if (string.Equals(target, "all", StringComparison.OrdinalIgnoreCase))
            {
                int n = Records.Count + PendingByKey.Count;
                Records.Clear();
                PendingByKey.Clear();
                return n;
            }

            // Online matches supply the real key, for example "steam:123" for a player named Bob.
            HashSet<string> keys = new HashSet<string>();
            foreach (ScavPlayer plr in ScavPlayer.AllPlayers.ToList())
                if (plr != null && (string.Equals(plr.playerName, target, StringComparison.OrdinalIgnoreCase) || plr.SteamId.ToString() == target))
                    keys.Add(KeyOf(plr));
            // Raw key forms let an offline player be cleared, though the name form needs the exact
            // case.
            keys.Add("steam:" + target);
            keys.Add("name:" + target);

            // A key present in both dictionaries adds two to the count.
            int cleared = 0;
            foreach (string key in keys)
            {
                if (Records.Remove(key)) cleared++;
                if (PendingByKey.Remove(key)) cleared++;
            }
            return cleared;
        }

        private sealed class PlayersSaveProvider : ICustomSaveProvider
        {
            public int GetVersion() => 1;

            public JToken Capture()
            {
                // Clients of a running network session save nothing; the host or a non-networked
                // game saves records.
                if (Net.IsRunning && !Net.IsServer) return null;

                JObject players = new JObject();
                foreach (KeyValuePair<string, RecordState> kv in Records)
                    players[kv.Key] = kv.Value == RecordState.Used ? "used" : "expired";
                // Open windows are stored as expired, so loading a save never restores a
                // half-finished window.
                foreach (string key in PendingByKey.Keys)
                    if (players[key] == null)
                        players[key] = "expired";
                return new JObject { ["players"] = players };
            }

            public void Restore(JToken payload, int version, SaveRestoreContext context)
            {
                if (Net.IsRunning && !Net.IsServer) return;

                // A payload without a players object leaves all state unchanged.
                if (!(payload?["players"] is JObject players))
                    return;

                foreach (JProperty prop in players.Properties())
                {
                    // Any value other than "used" restores as Expired.
                    RecordState restored = prop.Value.Value<string>() == "used" ? RecordState.Used : RecordState.Expired;

                    // A record already marked as used is never overwritten by the save.
                    if (!(Records.TryGetValue(prop.Name, out RecordState existing) && existing == RecordState.Used))
                        Records[prop.Name] = restored;

                    // A saved record closes any window opened before the restore ran.
                    PendingByKey.Remove(prop.Name);
                }

                // The count includes records that existed before this restore.
                Plugin.Logger.LogInfo("Restored loadout records for " + Records.Count + " player(s).");
            }
        }
    }
}
