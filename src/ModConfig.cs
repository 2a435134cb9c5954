/*
 * Binds the mod's BepInEx settings to static ConfigEntry fields that other code reads directly.
 * Host-side options share one config section, and the menu key sits in a separate client section.
 * Init must run once before any field is read, because every field stays null until then.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CasPrepared
{
    internal static class ModConfig
    {
        public static ConfigEntry<bool>  Enabled;
        public static ConfigEntry<int>   Budget;
        public static ConfigEntry<float> PriceMultiplier;
        public static ConfigEntry<int>   WindowSeconds;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<int>   CrateLifetimeSeconds;
        public static ConfigEntry<KeyCode> MenuKey;

        private const string Section = "Host";
        private const string KeySection = "Client";

        /// <summary>
        /// Each section and key string pair names the entry in the config file, so renaming one
        /// stops saved values from being read back.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind(Section, "Enabled", true,
                "Loadout menu for multiplayer sessions you host. Also toggled from Together's Server " +
                "settings or with 'casprep enable'.");

            Budget = cfg.Bind(Section, "Budget", 100,
                new ConfigDescription("Loadout budget per player (in trader value units).",
                    new AcceptableValueRange<int>(0, 1000000)));

            PriceMultiplier = cfg.Bind(Section, "PriceMultiplier", 1f,
                new ConfigDescription("Multiplier applied to base trader prices.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // The upper bound of 86400 is one day in seconds.
            WindowSeconds = cfg.Bind(Section, "WindowSeconds", 300,
                new ConfigDescription("How long after spawning the loadout menu stays available. 0 = no time limit.",
                    new AcceptableValueRange<int>(0, 86400)));

            // The lower bound of 1 keeps the allowed distance above zero.
            MaxDistance = cfg.Bind(Section, "MaxDistance", 100f,
                new ConfigDescription("How far (tiles) a player may move from the spawn point before the menu closes.",
                    new AcceptableValueRange<float>(1f, 10000f)));

            // Unlike WindowSeconds, the floor here is 10, so the crate lifetime can never be zero.
            CrateLifetimeSeconds = cfg.Bind(Section, "CrateLifetimeSeconds", 300,
                new ConfigDescription("Supply crate lifetime. When it breaks, its contents drop on the floor.",
                    new AcceptableValueRange<int>(10, 86400)));

            MenuKey = cfg.Bind(KeySection, "MenuKey", KeyCode.F6, "Key that toggles the loadout menu.");
        }
    }
}
