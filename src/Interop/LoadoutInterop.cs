/*
 * Exposes a static surface for other mods and for CasPrepared itself. Run rules are passed to
 * RunRules, and delivery reports are read from LoadoutReport. The item provider depends on the
 * network role: outside a running session it is none, a client takes it from LoadoutClient's copy
 * of the host's values, and the server works it out from its own run rules. Starter Kits detection
 * is read from the BepInEx chainloader and cached. LogChanges writes a line only when the provider
 * and physical-items pair changes.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using CasualtiesMP.Content;
using Together;
using UnityEngine;

namespace CasPrepared.Interop
{
    // Optional co-operation with other mods.
    //  - Loadout API: another mod reads our delivery report and sets the run rules.
    //  - Item provider: Starter Kits may give its role items itself instead of CasPrepared.
    public static class LoadoutInterop
    {
        public const int ApiVersion = 2;
        public const string ProviderNone = "none";
        public const string ProviderPending = "pending";
        public const string ProviderCasPrepared = "casprepared";
        public const string ProviderStarterKits = "starterkits";
        public const string StarterKitsGuid = "elvaria.casualtiesunknown.starterkits";

        public static bool SetRunRules(string rulesJson, out string error)
        {
            return RunRules.TrySet(rulesJson, out error);
        }

        public static void ClearRunRules()
        {
            RunRules.Clear();
        }

        public static string RunRulesHash { get { return RunRules.Hash; } }
        public static int DeliveredCount { get { return LoadoutReport.Count; } }
        /// <summary>
        /// Asks LoadoutReport for index Count - 1, so with three reports it reads index 2.
        /// </summary>
        public static string LastDeliveredJson { get { return DeliveredJson(DeliveredCount - 1); } }
        public static string DeliveredJson(int index) { return LoadoutReport.At(index); }

        private static bool? _starterKitsInstalled;
        public static readonly Version StarterKitsMinVersion = new Version(1, 2, 0);
        public static bool StarterKitsInstalled
        {
            get
            {
                // Worked out on the first read and cached; nothing in this class resets it, so
                // later plugin changes are not seen.
                if (_starterKitsInstalled == null)
                {
                    PluginInfo skInfo;
                    // A missing plugin, missing metadata or a null version all count as not
                    // installed; version 1.1.9 fails against 1.2.0.
                    _starterKitsInstalled = Chainloader.PluginInfos.TryGetValue(StarterKitsGuid, out skInfo)
                        && skInfo?.Metadata?.Version != null
                        && skInfo.Metadata.Version >= StarterKitsMinVersion;
                }
                return _starterKitsInstalled.Value;
            }
        }

        // Starter Kits present but older than StarterKitsMinVersion:
        // it steps aside and no provider choice is offered.
        internal static bool StarterKitsOutdated
        {
            // True only when the GUID is registered but failed the version check above.
            get { return !StarterKitsInstalled && Chainloader.PluginInfos.ContainsKey(StarterKitsGuid); }
        }

        public static string ItemProvider
        {
            get
            {
                if (!Net.IsRunning)
                {
                    return ProviderNone;
                }
                if (!Net.IsServer)
                {
                    // A client does not use its own config here and reports whatever the host
                    // sent.
                    return LoadoutClient.HostItemProvider;
                }
                return LocalItemProvider;
            }
        }

        public static bool AllowStarterKitsPhysical
        {
            get
            {
                if (!Net.IsRunning)
                {
                    return true;
                }
                if (!Net.IsServer)
                {
                    return LoadoutClient.HostAllowsStarterKitsPhysical;
                }
                return RunRules.Get<bool>(ModConfig.AllowStarterKitsPhysical);
            }
        }

        internal static string LocalItemProvider
        {
            get
            {
                // A disabled rule set wins over any provider choice.
                if (!RunRules.Get<bool>(ModConfig.Enabled))
                {
                    return ProviderNone;
                }
                // The Starter Kits choice takes effect only when a recent enough Starter Kits is
                // installed; otherwise CasPrepared stays the provider.
                if (StarterKitsInstalled
                    && RunRules.Get<ItemProviderChoice>(ModConfig.ItemProvider) == ItemProviderChoice.StarterKits)
                {
                    return ProviderStarterKits;
                }
                return ProviderCasPrepared;
            }
        }

        internal static bool CasPreparedGivesItems
        {
            // False both when the mod is disabled and when Starter Kits gives the items.
            get { return LocalItemProvider == ProviderCasPrepared; }
        }

        private static string _logged;

        internal static void LogChanges()
        {
            // The key joins both values, for example "casprepared/True". Because _logged starts
            // null, the first call always logs.
            string now = ItemProvider + "/" + AllowStarterKitsPhysical;
            if (now == _logged)
            {
                return;
            }
            _logged = now;
            Plugin.Logger.LogInfo("Interop: provider=" + ItemProvider
                + ", skPhysical=" + AllowStarterKitsPhysical
                + (StarterKitsInstalled ? " (Starter Kits installed)" : StarterKitsOutdated
                    ? " (Starter Kits older than " + StarterKitsMinVersion + ": it steps aside, no choice offered)" : string.Empty));
        }
    }
}
