/*
 * Starts the mod when the loader calls Awake. Awake sets up config, text, the settings menu,
 * stored item rules, the catalog's rules source, the crate, delivery, the server and commands in
 * that order, then applies the Harmony patches and hands two callbacks to ModRunner. Tick steps
 * the update-side services in a fixed sequence, and Gui draws the menu key, the HUD icon and the
 * loadout window. Each callback wraps its whole body in one try, so a throw skips the rest of that
 * call only, and logs at most once per five seconds.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace CasPrepared
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    [BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "com.casprepared.loadout";
        public const string ModName = "CasPrepared";
        public const string ModVersion = "1.4.0";

        /// <summary>
        /// Assigned at the start of Awake; it is static so that other classes, such as PresetStore,
        /// can log through the plugin's source.
        /// </summary>
        internal static ManualLogSource Logger;

        private readonly Harmony _harmony = new Harmony(ModGUID);

        // Cap error logging so a per-frame exception can't flood the log.
        private float _nextErrorLogTime;
        private float _nextGuiErrorLogTime;

        public void Awake()
        {
            Logger = base.Logger;
            ModConfig.Init(Config);
            Text.RegisterAll();
            SettingsMenu.Register();
            ItemRulesStore.Load();
            // The lambda is read on each use, so the catalog sees whichever rules LoadoutClient
            // holds at that moment rather than those present at startup.
            LoadoutCatalog.RulesProvider = () => LoadoutClient.ActiveRules;
            SupplyCrate.Register();
            Delivery.Init();
            LoadoutServer.Init();
            LoadoutCommands.Register();
            _harmony.PatchAll();

            ModRunner.Start(Tick, Gui);
            Logger.LogInfo($"{ModName} v{ModVersion} loaded.");
        }

        /// <summary>
        /// The order is fixed: a throw in an early service skips every service after it for that
        /// call.
        /// </summary>
        private void Tick()
        {
            try
            {
                LoadoutServer.Tick();
                RunRules.Tick();
                LoadoutClient.Tick();
                LoadoutUI.RangeTick();
                ItemCondition.Tick();
                Delivery.Tick();
                RuleEditor.Tick();
                Interop.LoadoutInterop.LogChanges();
                Updater.Tick();
            }
            catch (Exception e)
            {
                // The field starts at 0, so the first error logs at once. Errors within the next
                // five unscaled seconds are dropped; for example, errors at 10.0 s and 12.0 s log
                // once, and the next one logs at 15.0 s or later.
                if (UnityEngine.Time.unscaledTime >= _nextErrorLogTime)
                {
                    _nextErrorLogTime = UnityEngine.Time.unscaledTime + 5f;
                    Logger.LogError($"Tick failed: {e}");
                }
            }
        }

        private void Gui()
        {
            try
            {
                MenuKey.OnGui();
                HudIcon.Draw();
                LoadoutUI.Draw();
                Updater.DrawNotice();
            }
            catch (Exception e)
            {
                // This timer is separate from the Tick timer, so a repeating GUI error cannot
                // silence Tick errors.
                if (UnityEngine.Time.unscaledTime >= _nextGuiErrorLogTime)
                {
                    _nextGuiErrorLogTime = UnityEngine.Time.unscaledTime + 5f;
                    Logger.LogError($"GUI failed: {e}");
                }
            }
        }
    }
}
