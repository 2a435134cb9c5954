using System;
using System.Collections.Generic;
using Together;
using UnityEngine;
using Newtonsoft.Json.Linq;
using CUCoreLib.Networking;

namespace CasPrepared
{
    /// <summary>
    /// Client side of the loadout menu with all state static. Tick drives status polling, Send
    /// routes each request either straight into LoadoutServer.HandleLocal (when this instance is
    /// the server) or over MultiplayerApi, and the reply handlers funnel into ApplyStatus, which
    /// stores Status and opens or closes the UI on state changes.
    /// </summary>
    internal static class LoadoutClient
    {
        // ---------------- state ----------------

        public static JObject Status { get; private set; }
        public static readonly ItemRules RemoteRules = new ItemRules();
        /// <summary>
        /// Only a pure client uses the rules received from the host; the host itself, and play with
        /// networking off, use the local store.
        /// </summary>
        public static ItemRules ActiveRules => (Net.IsRunning && !Net.IsServer) ? RemoteRules : ItemRulesStore.Local;

        /// <summary>
        /// Echoed to the host in every status request to report which rules version this client
        /// holds; set from the status that carried the rules and cleared by ResetLocal.
        /// </summary>
        private static string _remoteRulesHash = string.Empty;
        public static float StatusReceivedAt { get; private set; }
        /// <summary>
        /// -1 means not settled; otherwise the realtime at which the body was first seen loaded,
        /// alive and not jumping, in the current unbroken run.
        /// </summary>
        private static float _settledSince = -1f;
        private static Vector2? _lastBodyPos;
        private static bool _statusInFlight;
        private static float _statusSentAt;
        public static bool BuyInFlight { get; private set; }
        private static float _buySentAt;
        private static float _nextPoll;
        private static bool _wasRunning;
        /// <summary>
        /// Consecutive status timeouts counted only while no status has ever arrived; any reply
        /// resets it.
        /// </summary>
        private static int _missedReplies;
        public static bool HostLacksMod { get; private set; }

        private const float PollInterval = 2f;
        private const float IdlePollInterval = 10f;
        private const float RequestTimeout = 10f;
        private const int MissedRepliesForNoMod = 3;
        private const float NoModPollInterval = 60f;
        private const float SettleSeconds = 3f;
        private const float TeleportJump = 5f;

        /// <summary>
        /// Every status field is read with a fallback, so these are usable before the first reply,
        /// when State reads "waiting".
        /// </summary>
        public static string State => Status?.Value<string>("state") ?? "waiting";
        public static bool IsAvailable => State == "available";
        public static bool IsFinished => State == "used" || State == "expired";
        public static bool HasStatus => Status != null;
        public static bool IsDisabled => State == "disabled";

        public static int Budget => Status?.Value<int?>("budget") ?? 0;
        public static float Multiplier => Status?.Value<float?>("mult") ?? 1f;
        public static float MaxDistance => Status?.Value<float?>("maxDistance") ?? 0f;
        public static float Distance => Status?.Value<float?>("distance") ?? 0f;
        /// <summary>
        /// A negative "remaining" means no limit; a missing one reads as 0 and so counts as a limit
        /// that has already run out.
        /// </summary>
        public static bool HasTimeLimit => (Status?.Value<float?>("remaining") ?? 0f) >= 0f;
        /// <summary>
        /// Counts down locally from the last reply, e.g. remaining 30 received at 100s, now 112s,
        /// gives 18; clamped so it never goes below 0.
        /// </summary>
        public static float RemainingSeconds => Mathf.Max(0f, (Status?.Value<float?>("remaining") ?? 0f) - (Time.realtimeSinceStartup - StatusReceivedAt));

        // ---------------- polling ----------------

        public static void Tick()
        {
            if (!Net.IsRunning)
            {
                // Resets only on the frame networking stops, not on every idle frame.
                if (_wasRunning) ResetLocal();
                _wasRunning = false;
                return;
            }
            _wasRunning = true;

            if (!LoadoutServer.WorldReady()) return;

            ScavPlayer me = ScavPlayer.LocalPlayer;
            if (me == null || me.body == null)
            {
                // No body breaks the settled run, so polling waits another full SettleSeconds once
                // a body exists.
                _settledSince = -1f;
                return;
            }

            float now = Time.realtimeSinceStartup;
            UpdateSettled(me.body, now);

            // Clearing in-flight flags on timeout lets the next poll or purchase go out instead of
            // waiting forever.
            if (_statusInFlight && now - _statusSentAt > RequestTimeout) OnStatusTimeout(now);
            if (BuyInFlight && now - _buySentAt > RequestTimeout)
            {
                BuyInFlight = false;
                LoadoutUI.SetMessage("Host did not answer. Try again.");
            }

            // Poll until we learn whether this player is eligible — other players can join later.
            if (IsSettled(now) && !_statusInFlight && now >= _nextPoll)
            {
                // The next poll is scheduled before sending: 2s normally, 10s once finished or
                // disabled, while OnStatusTimeout may push it out to 60s.
                _nextPoll = now + ((IsFinished || IsDisabled) ? IdlePollInterval : PollInterval);
                RequestStatus();
            }

            // The key is ignored while the search box has focus so typing it does not close the
            // menu.
            if (Input.GetKeyDown(ModConfig.MenuKey.Value) && !LoadoutUI.IsSearchFocused) ToggleMenu();
        }

        public static void ToggleMenu()
        {
            if (LoadoutUI.IsOpen)
            {
                LoadoutUI.Close();
                return;
            }
            if (IsAvailable) LoadoutUI.Open();
            else Alert(HostLacksMod && !HasStatus ? "The host does not have CasPrepared 1.1.0 installed."
                : IsDisabled ? "The host has turned the loadout menu off."
                : State == "used" ? "Loadout already taken this campaign."
                : State == "expired" ? "Loadout window has closed."
                : "Loadout is not available yet.");
        }

        // ---------------- requests ----------------

        public static void RequestStatus()
        {
            // The flag is set before Send because on the host the reply callback runs inside Send
            // and clears it again.
            _statusInFlight = true;
            _statusSentAt = Time.realtimeSinceStartup;
            JObject payload = new JObject
            {
                ["ready"] = true,
                ["rulesHash"] = Net.IsServer ? ItemRulesStore.Local.Hash : _remoteRulesHash
            };
            // On a failed send the flag is cleared so Tick retries at the scheduled time.
            if (!Send("casprepared.v2.status", payload, OnStatus)) _statusInFlight = false;
        }

        private static bool LocalLoadingDone()
        {
            WorldGeneration wg = WorldGeneration.world;
            if (wg == null || !wg.worldExists || wg.generatingWorld) return false;
            if (wg.loadingObject != null && wg.loadingObject.activeSelf) return false;
            return true;
        }

        // Teleporting into another scav or a loading screen reads as a movement blip here.
        private static void UpdateSettled(Body body, float now)
        {
            Vector2 pos = body.transform.position;
            // Compared against the previous call's position; the first sample after a reset never
            // counts as a jump, and only moves over 5 units do.
            bool moved = _lastBodyPos.HasValue && Vector2.Distance(pos, _lastBodyPos.Value) > TeleportJump;
            _lastBodyPos = pos;

            bool ready = LocalLoadingDone() && body.alive;
            if (!ready || moved)
            {
                _settledSince = -1f;
                return;
            }
            // Keeps the start of the run, so IsSettled needs 3 continuous seconds of loaded, alive
            // and still play.
            if (_settledSince < 0f) _settledSince = now;
        }

        private static bool IsSettled(float now) => _settledSince >= 0f && now - _settledSince >= SettleSeconds;

        public static void Buy(Dictionary<string, int> selection)
        {
            if (BuyInFlight) return;
            JObject items = new JObject();
            // Zero and negative quantities are dropped from the request.
            foreach (KeyValuePair<string, int> kv in selection) if (kv.Value > 0) items[kv.Key] = kv.Value;

            // Set before Send for the same reason as in RequestStatus: on the host OnBuy runs
            // synchronously and clears it.
            BuyInFlight = true;
            _buySentAt = Time.realtimeSinceStartup;
            if (!Send("casprepared.v2.buy", new JObject { ["items"] = items }, OnBuy))
            {
                BuyInFlight = false;
                LoadoutUI.SetMessage("Could not reach the host.");
            }
        }

        /// <summary>
        /// Returns false only when the host has no local player or RequestServer returns false; on
        /// the host the callback has already run by the time it returns true.
        /// </summary>
        private static bool Send(string channel, JObject payload, Action<JToken> onResponse)
        {
            if (Net.IsServer)
            {
                ScavPlayer me = ScavPlayer.LocalPlayer;
                if (me == null) return false;
                onResponse(LoadoutServer.HandleLocal(channel, me.playerId.id, payload));
                return true;
            }
            return MultiplayerApi.RequestServer(channel, payload, onResponse, true);
        }

        private static void OnStatusTimeout(float now)
        {
            _statusInFlight = false;
            // Once any status has arrived, later timeouts never count toward deciding the host
            // lacks the mod.
            if (HasStatus) return;

            _missedReplies++;
            // On the third consecutive timeout the flag is raised; the !HostLacksMod check makes
            // the alert fire once.
            if (_missedReplies >= MissedRepliesForNoMod && !HostLacksMod)
            {
                HostLacksMod = true;
                Alert("The host does not have CasPrepared 1.1.0 (missing or another version). Loadout menu is unavailable.");
            }
            // Overrides the interval Tick set, slowing retries to once a minute while the mod
            // seems absent.
            if (HostLacksMod) _nextPoll = now + NoModPollInterval;
        }

        private static void OnStatus(JToken response)
        {
            _statusInFlight = false;
            _missedReplies = 0;
            // Any reply, whatever its content, proves the host answers and clears the missing-mod
            // state.
            HostLacksMod = false;
            if (response is JObject status) ApplyStatus(status);
        }

        private static void OnBuy(JToken response)
        {
            BuyInFlight = false;
            if (!(response is JObject result)) return;
            // The status is applied first; BuyInFlight is already false here, so a move away from
            // available closes the menu.
            if (result["status"] is JObject status) ApplyStatus(status);

            if (result.Value<bool?>("ok") == true)
            {
                LoadoutUI.Close();
                LoadoutUI.ClearSelection();
                Alert("Supply crate delivered at your feet.");
            }
            else LoadoutUI.SetMessage(result.Value<string>("error") ?? "Purchase failed.");
        }

        private static void ApplyStatus(JObject status)
        {
            // The host never overwrites its rules from a status; a client replaces them only when
            // the status carries a rules object, with a missing hash stored as empty.
            if (!Net.IsServer && status["rules"] is JObject ruleJson)
            {
                string hash = status.Value<string>("rulesHash") ?? string.Empty;
                RemoteRules.ReplaceWith(ruleJson, hash);
                _remoteRulesHash = hash;
                Plugin.Logger.LogInfo($"Item rules from the host: {RemoteRules.Prices.Count} custom prices, {RemoteRules.BannedCount} hidden, {RemoteRules.AddedCount} added.");
            }

            // Captured before Status is replaced so the change of state can be detected.
            bool wasAvailable = IsAvailable;
            Status = status;
            StatusReceivedAt = Time.realtimeSinceStartup;

            if (IsAvailable && !wasAvailable)
            {
                LoadoutUI.Open();
                Alert($"Loadout menu available ({ModConfig.MenuKey.Value}).");
            }
            else if (wasAvailable && !IsAvailable && !BuyInFlight)
            {
                LoadoutUI.Close();
                string reason = status.Value<string>("reason");
                // Moving to "used" closes silently; only expiry and disabling raise an alert.
                if (State == "expired") Alert("Loadout window closed" + (string.IsNullOrEmpty(reason) ? "." : ": " + reason + "."));
                else if (IsDisabled) Alert("The host has turned the loadout menu off.");
            }
        }

        // ---------------- admin (server only acts) ----------------

        public static void Give(string target)
        {
            JObject payload = new JObject();
            // A blank or whitespace target leaves the field out of the payload entirely.
            if (!string.IsNullOrWhiteSpace(target)) payload["target"] = target.Trim();
            if (!Send("casprepared.v2.give", payload, OnGive)) Log("Could not reach the host.");
        }

        private static void OnGive(JToken response)
        {
            if (!(response is JObject result)) return;
            if (result.Value<bool?>("ok") == true)
            {
                Log(result.Value<string>("message") ?? "Loadout menu granted.");
                // Zero makes the next Tick poll as soon as the player is settled and no request is
                // pending.
                _nextPoll = 0f; // refresh status so the granted player sees the menu
            }
            else Log("GiveLoadout failed: " + (result.Value<string>("error") ?? "unknown error"));

            // Applied after logging, whether or not the grant succeeded.
            if (result["status"] is JObject status) ApplyStatus(status);
        }

        private static void Log(string text)
        {
            if (ConsoleScript.instance != null) ConsoleScript.instance.LogToConsole("[CasPrepared] " + text);
        }

        private static void Alert(string text)
        {
            // Alert goes on screen and to the console, Log only to the console; each output is
            // skipped when its object is absent.
            if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(text, false);
            if (ConsoleScript.instance != null) ConsoleScript.instance.LogToConsole("[CasPrepared] " + text);
        }

        // ---------------- lifecycle ----------------

        public static void ResetLocal()
        {
            // Returns every field to its first-join values and closes the UI; _wasRunning is left
            // to Tick.
            Status = null;
            RemoteRules.ReplaceWith(null, null);
            _remoteRulesHash = string.Empty;
            _missedReplies = 0;
            HostLacksMod = false;
            _settledSince = -1f;
            _lastBodyPos = null;
            _statusInFlight = false;
            BuyInFlight = false;
            _nextPoll = 0f;
            LoadoutUI.Close();
            LoadoutUI.ClearSelection();
        }
    }
}
