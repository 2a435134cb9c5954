/*
 * Drives the client half of a loadout purchase from a per-frame Tick. Tick tracks whether the
 * local body has settled, then polls the host's status channel. Each reply goes through
 * ApplyStatus, which updates Status, the copied item rules and the menu. Requests go through Send,
 * which answers in-process on a hosted server and otherwise goes over MultiplayerApi. In-flight
 * flags with send times let Tick treat a silent host as a timeout, and repeated status timeouts
 * before any status has arrived mark the host as lacking the mod and slow polling. Leaving a
 * session calls ResetLocal after saving an unsent client selection, which RestoreSelection reloads
 * once the host offers the menu again.
 */
using System.Collections.Generic;
using System.Linq;
using CasPrepared.Interop;
using CUCoreLib.Networking;
using Newtonsoft.Json.Linq;
using UnityEngine;
using static CasPrepared.LoadoutProtocol;

namespace CasPrepared
{
    /// <summary>
    /// Client side of the loadout: polls the host for the window, and sends the
    /// player's selection if the server accepts it.
    /// </summary>
    internal static class LoadoutClient
    {
        /// <summary>
        /// Seconds between status polls while the window may still open or is open; Tick switches
        /// to IdlePollInterval once the state is finished or disabled.
        /// </summary>
        private const float PollInterval = 2f;
        private const float IdlePollInterval = 10f;
        /// <summary>
        /// Seconds after sending before a status or buy request with no reply is treated as lost,
        /// measured on Unity's realtime clock so it is not slowed by the game's time scale.
        /// </summary>
        private const float RequestTimeout = 10f;

        // After this many polls with no answer, the host is treated as running
        // a build without the mod (or not having it loaded). Polling then drops
        // to quiet keep-alives instead of a burst on every respawn.
        private const int MissedRepliesForNoMod = 3;
        /// <summary>
        /// OnStatusTimeout uses this to push the next poll this many seconds away once HostLacksMod
        /// is set.
        /// </summary>
        private const float NoModPollInterval = 60f;

        // The body has to stay alive and in place this long before the host is asked.
        private const float SettleSeconds = 3f;

        // A move further than this between frames is a teleport, not walking.
        private const float TeleportJump = 5f;

        /// <summary>
        /// Body position seen on the previous settle check; it is null after a reset, so the first
        /// check after a reset can never count as a jump.
        /// </summary>
        private static Vector2? _lastBodyPos;

        /// <summary>
        /// Set while a status request awaits a reply, and it blocks new polls so at most one is
        /// outstanding.
        /// </summary>
        private static bool _statusInFlight;
        private static float _statusSentAt;
        private static float _buySentAt;
        /// <summary>
        /// Realtime of the next allowed poll; zero means poll as soon as the body counts as
        /// settled.
        /// </summary>
        private static float _nextPoll;

        /// <summary>
        /// Whether the previous Tick saw a running session, so leaving one is handled once rather
        /// than every frame.
        /// </summary>
        private static bool _wasRunning;

        // How many polls have come back with nothing, in a row.
        private static int _missedReplies;

        /// <summary>
        /// Limits the quickstart crate alert to one per session; ResetLocal clears it.
        /// </summary>
        private static bool _quickstartAlerted;
        /// <summary>
        /// Role recorded at the last running Tick, so the disconnect branch can tell whether this
        /// side was a client.
        /// </summary>
        private static bool _wasClient;

        // A client's unsent selection, kept when the session drops so it can be
        // put back once the host offers the menu again.
        private static Dictionary<string, int> _lostSelection;

        /// <summary>
        /// Last status object from the host, or null before any reply and after ResetLocal; every
        /// derived property below falls back to its default while it is null.
        /// </summary>
        public static JObject Status { get; private set; }

        // What the menu may build from. Singleplayer and a hosted server use this
        // game's own rules; a client uses what the host sent.
        public static ItemRules ActiveRules => Together.Net.IsRunning && !Together.Net.IsServer ? RemoteRules : RunRules.Items;

        /// <summary>Received from the host, so every client enforces the same rules.</summary>
        public static readonly ItemRules RemoteRules = new ItemRules();
        /// <summary>
        /// Hash of the rules currently held in RemoteRules, sent with each client status poll; it
        /// stays empty until the host sends rules.
        /// </summary>
        private static string _remoteRulesHash = string.Empty;

        /// <summary>Realtime when Status last arrived, so the countdown keeps moving between polls.</summary>
        public static float StatusReceivedAt { get; private set; }

        /// <summary>
        /// True from Buy until OnBuy or the timeout in Tick; Buy ignores calls while it is set, and
        /// ApplyStatus does not close the menu while it is set.
        /// </summary>
        public static bool BuyInFlight { get; private set; }

        /// <summary>
        /// True once the host has been asked several times without answering, that
        /// is, it is running something else, or has not loaded the mod. The menu
        /// keeps its button: the log and this flag say which.
        /// </summary>
        public static bool HostLacksMod { get; private set; }

        /// <summary>
        /// Reads as waiting while no status has arrived or the host sent no state.
        /// </summary>
        public static string State
            => Status?.Value<string>(KeyState) ?? StateWaiting;

        public static bool IsAvailable => State == StateAvailable;
        /// <summary>
        /// Both finished states switch polling to the idle interval and make RestoreSelection drop
        /// a saved selection.
        /// </summary>
        public static bool IsFinished => State == StateUsed || State == StateExpired;

        /// <summary>True once the host has actually answered, as opposed to us
        /// polling blind.</summary>
        public static bool HasStatus => Status != null;

        /// <summary>
        /// True when the host has turned the menu off.
        /// </summary>
        public static bool IsDisabled => State == StateDisabled;

        /// <summary>"casprepared", "starterkits" or "none" from the host's
        /// point of view.
        ///
        /// "pending" until the first answer; "none" when the host has no mod.</summary>
        public static string HostItemProvider
        {
            get
            {
                // Without a status, the no-mod flag decides between none and pending.
                if (!HasStatus) return HostLacksMod ? LoadoutInterop.ProviderNone : LoadoutInterop.ProviderPending;

                var provider = Status.Value<string>(KeyProvider);
                // A status with no provider field is read as this mod's menu unless the host
                // reports disabled.
                return provider ?? (IsDisabled ? LoadoutInterop.ProviderNone : LoadoutInterop.ProviderCasPrepared);
            }
        }

        /// <summary>False only when the host says it is off. A status that cannot
        /// say either defaults to allowing it.</summary>
        public static bool HostAllowsStarterKitsPhysical
        {
            get
            {
                // Before any answer the result follows HostLacksMod: false while still waiting,
                // true once the host is judged to lack the mod.
                if (!HasStatus) return HostLacksMod;
                return Status.Value<bool?>(KeySkPhysical) ?? true;
            }
        }

        /// <summary>
        /// Chooses between the two disabled texts by whether the host reports the other kit
        /// provider.
        /// </summary>
        private static string DisabledMessage => HostItemProvider == LoadoutInterop.ProviderStarterKits ? Text.HostStarterKits : Text.HostTurnedOff;

        public static int Budget => Status?.Value<int?>(KeyBudget) ?? 0;
        public static bool IsRepeat => Status?.Value<bool?>(KeyRepeat) ?? false;
        public static int NextLayer => Status?.Value<int?>(KeyNextLayer) ?? 0;
        public static float Multiplier => Status?.Value<float?>(KeyMultiplier) ?? 1f;
        /// <summary>
        /// Used when the status omits a limit: 50 per item here and 200 in total below.
        /// </summary>
        public static int HostMaxPerItem => Status?.Value<int?>(KeyMaxPerItem) ?? LoadoutCatalog.DefaultMaxPerItem;
        public static int HostMaxTotalItems => Status?.Value<int?>(KeyMaxTotalItems) ?? LoadoutCatalog.DefaultMaxTotalItems;
        public static float MaxDistance => Status?.Value<float?>(KeyMaxDistance) ?? 0f;
        public static float Distance => Status?.Value<float?>(KeyDistance) ?? 0f;

        /// <summary>
        /// A missing remaining field reads as 0, which still counts as a time limit; only a
        /// negative value from the host means none.
        /// </summary>
        public static bool HasTimeLimit => (Status?.Value<float?>(KeyRemaining) ?? 0f) >= 0f;

        /// <summary>What is actually on screen, which is what matters: the status
        /// it ticks down from was received a fraction of a second ago.</summary>
        public static float RemainingSeconds
            => Mathf.Max(0f, (Status?.Value<float?>(KeyRemaining) ?? 0f)
                              - (Time.realtimeSinceStartup - StatusReceivedAt));

        /// <summary>Called once per frame. No-op when not in a session.</summary>
        public static void Tick()
        {
            // Outside a session only the step out of one matters, because the rest of Tick needs a
            // network.
            if (!Together.Net.IsRunning)
            {
                if (_wasRunning)
                {
                    // The selection is saved only for a client whose window was open and who had
                    // picked something, before ResetLocal clears it.
                    if (_wasClient && IsAvailable && LoadoutUI.HasSelection)
                        _lostSelection = LoadoutUI.SelectionSnapshot();

                    ResetLocal();
                }

                _wasRunning = false;
                return;
            }

            _wasRunning = true;
            _wasClient  = !Together.Net.IsServer;

            // Runs on every frame in a session, but does nothing until a status has arrived and a
            // selection is saved.
            RestoreSelection();

            // Dedicated servers start without LoadingObserver, so its flag is stuck.
            if (!LoadoutServer.WorldReady()) return;

            var player = Together.ScavPlayer.LocalPlayer;
            // Without a local body the settle clock restarts, so a respawn waits the full
            // SettleSeconds again.
            if (player == null || player.body == null)
            {
                _settledSince = -1f;
                return;
            }

            float now = Time.realtimeSinceStartup;
            // Updated before the timeout and poll checks so that IsSettled sees this frame's
            // position.
            UpdateSettled(player.body, now);

            // A lost status reply frees the slot for the next poll and counts toward the no-mod
            // decision.
            if (_statusInFlight && now - _statusSentAt > RequestTimeout)
                OnStatusTimeout(now);

            // A lost buy only clears the flag and tells the player; nothing here clears the
            // selection, so it can be sent again.
            if (BuyInFlight && now - _buySentAt > RequestTimeout)
            {
                BuyInFlight = false;
                LoadoutUI.SetMessage(Text.HostNoAnswer);
            }

            // Example: the body settles at t=100 and the first poll goes at t=103; with state
            // available the next poll is due at 105, with used or expired at 113.
            if (IsSettled(now) && !_statusInFlight && now >= _nextPoll)
            {
                _nextPoll = now + (IsFinished || IsDisabled ? IdlePollInterval : PollInterval);
                RequestStatus();
            }

            // The key is read before the body settles, so ToggleMenu can still say the menu is not
            // available yet.
            if (MenuKey.Consume())
                ToggleMenu();
        }

        private static void RestoreSelection()
        {
            // Waits for the host's first answer in the new session before deciding anything.
            if (_lostSelection == null || !HasStatus) return;

            // The saved selection is discarded when it can no longer apply: this side is now the
            // host, the window is finished or off, or the player has already picked again.
            if (Together.Net.IsServer || IsFinished || IsDisabled || LoadoutUI.HasSelection)
            {
                _lostSelection = null;
                return;
            }

            // Otherwise it is kept, for example while the state is still waiting or the catalog
            // has not loaded, and is tried again next frame.
            if (IsAvailable && LoadoutCatalog.IsLoaded)
            {
                LoadoutUI.LoadSelection(_lostSelection);
                _lostSelection = null;
            }
        }

        public static void ToggleMenu()
        {
            if (LoadoutUI.IsOpen)
            {
                LoadoutUI.Close();
                return;
            }

            if (IsAvailable)
            {
                LoadoutUI.Open();
                return;
            }

            // The rule editor is offered only when the shop itself is not available.
            if (RuleEditor.CanEdit)
            {
                LoadoutUI.OpenEditor();
                return;
            }

            // Suffix naming the next purchase layer, appended only to the used and expired
            // messages.
            string next = NextLayer > 0 ? " " + Text.F(Text.NextPurchase, NextLayer) : string.Empty;

            // The no-mod message needs both flags; once any status has arrived, the state-based
            // messages take over.
            Alert(HostLacksMod && !HasStatus ? Text.F(Text.HostNoMod, "1.4.0")
                : IsDisabled ? DisabledMessage
                : State == StateUsed ? (NextLayer > 0 ? Text.AlreadyTaken : Text.AlreadyTakenCampaign) + next
                : State == StateExpired ? Text.WindowHasClosed + next
                : Text.NotAvailableYet);
        }

        public static void RequestStatus()
        {
            // Marked before sending, because on a hosted server Send runs OnStatus synchronously
            // and clears it again.
            _statusInFlight = true;
            _statusSentAt = Time.realtimeSinceStartup;

            var body = new JObject
            {
                [KeyReady] = true,
                // The hosted server already has its own, and asks nobody about it.
                [KeyRulesHash] = Together.Net.IsServer ? RunRules.Items.Hash : _remoteRulesHash,
                [KeySpecimen] = WoundView.specimenId
            };

            // A failed send clears the flag at once instead of waiting for the timeout, so it is
            // not counted as a missed reply.
            if (!Send(StatusChannel, body, OnStatus))
                _statusInFlight = false;
        }

        private static bool LocalLoadingDone()
        {
            var world = WorldGeneration.world;
            // The world must exist, must not be generating, and must have no active loading
            // object.
            if (world == null || !world.worldExists || world.generatingWorld) return false;

            if (world.loadingObject != null && world.loadingObject.activeSelf) return false;
            return true;
        }

        private static void UpdateSettled(Body body, float now)
        {
            var pos = (Vector2)body.transform.position;

            // A move of more than TeleportJump units between two checks restarts the settle clock,
            // so a teleport or a respawn elsewhere must wait again.
            bool jumped = _lastBodyPos.HasValue && Vector2.Distance(pos, _lastBodyPos.Value) > TeleportJump;
            _lastBodyPos = pos;

            if (!LocalLoadingDone() || !body.alive || jumped)
            {
                _settledSince = -1f;
                return;
            }

            // Only the first settled frame stamps the time; later still frames leave it, so
            // IsSettled measures the whole unbroken stretch.
            if (_settledSince < 0f)
            {
                _settledSince = now;
                // Poll as soon as the body has been still long enough, unless the host lacks the
                // mod and keeps its quiet keep-alive interval.
                if (!HostLacksMod) _nextPoll = 0f;
            }
        }

        private static bool IsSettled(float now)
            => _settledSince >= 0f && now - _settledSince >= SettleSeconds;

        public static void Buy(Dictionary<string, int> selection)
        {
            // A second click while a purchase is pending is dropped, not queued.
            if (BuyInFlight) return;

            var items = new JObject();
            // Zero and negative counts are left out of the request.
            foreach (var pair in selection.Where(p => p.Value > 0))
                items[pair.Key] = pair.Value;

            BuyInFlight = true;
            _buySentAt = Time.realtimeSinceStartup;

            var body = new JObject
            {
                [KeyItems] = items,
                [KeySpecimen] = WoundView.specimenId
            };

            // A hosted server answers inside Send, so OnBuy has already run by the time Send
            // returns true.
            if (!Send(BuyChannel, body, OnBuy))
            {
                BuyInFlight = false;
                LoadoutUI.SetMessage(Text.HostUnreachable);
            }
        }

        /// <summary>
        /// Routes a request either to our own server (no round trip) or out
        /// over the network.
        /// </summary>
        private static bool Send(string channel, JObject payload, System.Action<JToken> onResponse)
        {
            // On the host the reply comes straight from LoadoutServer in the same frame, using the
            // local player's id; without a local player nothing is sent and the caller sees a
            // failure.
            if (Together.Net.IsServer)
            {
                var local = Together.ScavPlayer.LocalPlayer;
                if (local == null) return false;

                onResponse(LoadoutServer.HandleLocal(channel, local.playerId.id, payload));
                return true;
            }

            return MultiplayerApi.RequestServer(channel, payload, onResponse, true);
        }

        // -----------------------------------------------------------------
        // Responses.
        //
        // Status is what the host last sent. If the query fails, the player
        // is simply shown as not having it yet and the next poll tries again.

        private static void OnStatusTimeout(float now)
        {
            _statusInFlight = false;

            // Once any status has arrived, timeouts are not counted against the host.
            if (HasStatus) return;

            _missedReplies++;

            // Example: three straight timeouts with no status set the flag and alert once; a
            // fourth or later timeout only keeps the slow interval.
            if (_missedReplies >= MissedRepliesForNoMod && !HostLacksMod)
            {
                HostLacksMod = true;
                Alert(Text.F(Text.HostNoModLong, "1.4.0"));
            }

            // Replaces the normal poll time that Tick set just before sending.
            if (HostLacksMod)
                _nextPoll = now + NoModPollInterval;
        }

        private static void OnStatus(JToken response)
        {
            // Any reply, even one that is not an object, shows the host has the channel and clears
            // the no-mod state.
            _statusInFlight = false;
            _missedReplies = 0;
            HostLacksMod = false;

            if (response is JObject status)
                ApplyStatus(status);
        }

        private static void OnBuy(JToken response)
        {
            BuyInFlight = false;

            // A reply that is not an object ends the purchase without any message.
            if (!(response is JObject msg)) return;

            // BuyInFlight is already cleared, so a status that ends the window may close the menu
            // and alert before the result is read.
            if (msg[KeyStatus] is JObject status)
                ApplyStatus(status);

            if (msg.Value<bool?>(KeyOk) == true)
            {
                LoadoutUI.Close();
                LoadoutUI.ClearSelection();

                // When the host reports a delivery, no alert is shown here.
                if (msg.Value<bool?>(KeyDelivery) != true)
                    Alert(Text.Delivered);
            }
            else
                LoadoutUI.SetMessage(msg.Value<string>(KeyError) ?? Text.PurchaseFailed);
        }

        private static void ApplyStatus(JObject status)
        {
            // Singleplayer and a hosted server keep their own rules; a client takes
            // a copy from the host.
            if (!Together.Net.IsServer && status[KeyRules] is JObject rules)
            {
                // A missing hash is stored as empty and sent back with the next poll.
                string hash = status.Value<string>(KeyRulesHash) ?? string.Empty;
                RemoteRules.ReplaceWith(rules, hash);
                _remoteRulesHash = hash;

                Plugin.Logger.LogInfo($"Item rules from the host: {RemoteRules.Prices.Count} custom prices, " +
                                      $"{(RemoteRules.HideAll ? "everything hidden except " + RemoteRules.Shown.Count() : RemoteRules.BannedCount.ToString())} hidden, {RemoteRules.AddedCount} added.");
            }

            // Availability is compared across the swap so that alerts fire only on a change, not
            // on every poll.
            bool wasAvailable = IsAvailable;
            Status = status;
            StatusReceivedAt = Time.realtimeSinceStartup;

            if (IsAvailable && !wasAvailable)
            {
                // A repeat window only alerts with its layer, key and budget; a first window also
                // opens the menu.
                if (IsRepeat)
                {
                    int layer = status.Value<int?>(KeyLayer) ?? 0;
                    Alert(Text.F(Text.RepeatAvailable, layer, ModConfig.MenuKey.Value, Budget));
                }
                else
                {
                    LoadoutUI.Open();
                    Alert(Text.F(Text.MenuAvailable, ModConfig.MenuKey.Value));
                }
            }
            else if (State == StateUsed && status.Value<string>(KeyReason) == ReasonQuickstart
                  && !_quickstartAlerted)
            {
                // Only for the quickstart kit. Someone who spent their own
                // loadout does not need telling they have spent it.
                _quickstartAlerted = true;
                Alert(Text.QuickstartCrate);
            }
            else if (wasAvailable && !IsAvailable && !BuyInFlight)
            {
                // This close is skipped while a purchase is pending, so that purchase's reply
                // decides what the player sees.
                LoadoutUI.Close();

                string reason = status.Value<string>(KeyReason);
                if (State == StateExpired)
                    Alert(string.IsNullOrEmpty(reason) ? Text.WindowClosed : Text.F(Text.WindowClosedReason, Text.Reason(reason)));
                else if (IsDisabled)
                    Alert(DisabledMessage);
            }
        }

        /// <summary>
        /// Host command entry point. A hosted server answers the request itself;
        /// a client sends it to the host.
        /// </summary>
        public static void Give(string target)
        {
            var payload = new JObject();
            // A blank or whitespace target is left out of the payload.
            if (!string.IsNullOrWhiteSpace(target)) payload[KeyTarget] = target.Trim();

            if (!Send(GiveChannel, payload, OnGive))
                Log("Could not reach the host.");
        }

        private static void OnGive(JToken response)
        {
            if (!(response is JObject msg)) return;

            if (msg.Value<bool?>(KeyOk) == true)
            {
                Log(msg.Value<string>(KeyMessage) ?? "Loadout menu granted.");
                _nextPoll = 0f; // pick up the new availability immediately
            }
            else
                Log("GiveLoadout failed: " + (msg.Value<string>(KeyError) ?? "unknown error"));

            if (msg[KeyStatus] is JObject status)
                ApplyStatus(status);
        }

        private static void Log(string text)
        {
            if (ConsoleScript.instance != null)
                ConsoleScript.instance.LogToConsole("[CasPrepared] " + text);
        }

        /// <summary>
        /// Alerts go both on screen and to the console, and each is skipped when its object does
        /// not exist.
        /// </summary>
        private static void Alert(string text)
        {
            if (PlayerCamera.main != null)
                PlayerCamera.main.DoAlert(text, false);

            if (ConsoleScript.instance != null)
                ConsoleScript.instance.LogToConsole("[CasPrepared] " + text);
        }

        public static void ResetLocal()
        {
            // The rules and hash are cleared too, so the next session's first client poll sends an
            // empty hash.
            Status = null;
            RemoteRules.ReplaceWith(null, null);
            _remoteRulesHash = string.Empty;

            _missedReplies = 0;
            HostLacksMod = false;
            _quickstartAlerted = false;
            _settledSince = -1f;
            _lastBodyPos = null;
            _statusInFlight = false;
            BuyInFlight = false;
            // Zero lets the first poll of the next session go out as soon as the body settles.
            _nextPoll = 0f;

            LoadoutUI.Close();
            LoadoutUI.ClearSelection();
        }

        /// <summary>
        /// Realtime when the body last became settled, or -1 while it is not; Tick, UpdateSettled,
        /// IsSettled and ResetLocal all share it.
        /// </summary>
        private static float _settledSince = -1f;
    }
}
