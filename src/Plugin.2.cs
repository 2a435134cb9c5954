/*
 * Entry component loaded by BepInEx: Awake sets up logging, configuration, stored rules,
 * registrations and Harmony patches, then Update and OnGUI drive the server, client and UI every
 * frame. Exceptions from either loop are caught and logged at most once every five seconds per
 * loop.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CasPrepared
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.casprepared.loadout";
        public const string ModName = "CasPrepared";
        public const string ModVersion = "1.1.0";

        internal static ManualLogSource Logger;
        private readonly Harmony _harmony = new Harmony(ModGUID);
        private float _nextErrorLogTime;
        private float _nextGuiErrorLogTime;

        public void Awake()
        {
            // Set first so that the setup calls after it can log through Plugin.Logger.
            Logger = base.Logger;
            ModConfig.Init(Config);
            ItemRulesStore.Load();
            // The delegate reads ActiveRules each time it is invoked, not once at load.
            LoadoutCatalog.RulesProvider = delegate { return LoadoutClient.ActiveRules; };
            SupplyCrate.Register();
            LoadoutServer.Init();
            LoadoutCommands.Register();
            // Patching runs after everything else is registered.
            _harmony.PatchAll();
            Logger.LogInfo("CasPrepared v" + ModVersion + " loaded.");
        }

        public void Update()
        {
            // The three ticks share one try, so an exception in an earlier tick skips the later
            // ones for that frame.
            try { LoadoutServer.Tick(); LoadoutClient.Tick(); LoadoutUI.RangeTick(); }
            catch (Exception ex)
            {
                // The separate timers keep repeated GUI errors, since OnGUI runs several times per
                // frame, from hiding tick errors, and the other way round.
                if (Time.unscaledTime >= _nextErrorLogTime)
                {
                    _nextErrorLogTime = Time.unscaledTime + 5f;
                    Logger.LogError("Tick failed: " + ex);
                }
            }
        }

        public void OnGUI()
        {
            try { LoadoutUI.Draw(); }
            catch (Exception ex)
            {
                if (Time.unscaledTime >= _nextGuiErrorLogTime)
                {
                    _nextGuiErrorLogTime = Time.unscaledTime + 5f;
                    Logger.LogError("GUI failed: " + ex);
                }
            }
        }
    }
}
