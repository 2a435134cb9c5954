/*
 * Provides the plumbing around the loadout menu: the settings, detection of the menu key,
 * suppression of camera input, a per-frame driver and the button glyphs. ModConfig.Init must run
 * before MenuKey or anything else reads an entry's Value, because every entry stays null until
 * then. MenuKey sees a key press in two ways: Consume checks Input.GetKeyDown from the update
 * path, and OnGui records IMGUI key events. The two share frame counters so that one press toggles
 * at most once. ModRunner forwards Unity's Update and OnGUI calls to the delegates given to Start.
 * PixelIcons builds each glyph texture from its mask on first use and caches it.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CasPrepared
{
    /// <summary>
    /// Skips the camera's input handling while the loadout UI blocks game input.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    internal static class PlayerCamera_HandleInput_LoadoutPatch
    {
        /// <summary>
        /// Harmony skips the original HandleInput when a prefix returns false, so the camera
        /// ignores input for exactly as long as BlocksGameInput is true; the flag is read fresh on
        /// every call.
        /// </summary>
        private static bool Prefix()
        {
            return !LoadoutUI.BlocksGameInput;
        }
    }

    /// <summary>
    /// Merges the two ways a menu key press can arrive into at most one toggle per press.
    /// </summary>
    internal static class MenuKey
    {
        /// <summary>
        /// The sentinel -10 lies well below any real frame count. At frame 0, frame - _guiFrame is
        /// 10, so no press is reported, and none of the three counters can equal the current frame
        /// by chance.
        /// </summary>
        private static int _inputFrame = -10;
        private static int _guiFrame = -10;
        private static int _consumedFrame = -10;
        /// <summary>
        /// _held is set by each key-down event and cleared by key-up, which tells repeat events
        /// apart from fresh presses.
        /// </summary>
        private static bool _held;
        private static float _lastDown;

        /// <summary>
        /// Only records the frame of a new press in _guiFrame. Consume decides whether that press
        /// is used.
        /// </summary>
        public static void OnGui()
        {
            Event e = Event.current;
            KeyCode key = ModConfig.MenuKey.Value;
            // KeyCode.None disables the key entirely; events for other keys are ignored.
            if (key == KeyCode.None || e.keyCode != key)
            {
                return;
            }

            // A key-up re-arms the next key-down as a new press.
            if (e.type == EventType.KeyUp)
            {
                _held = false;
                return;
            }

            if (e.type == EventType.KeyDown)
            {
                // Key-down events repeat while the key is held; only a new press,
                // or one after a pause, counts as a new toggle.
                bool newPress = !_held || Time.unscaledTime - _lastDown > 1f;
                // _lastDown is refreshed by every repeat, so a held key keeps newPress false. Only
                // a gap of more than one second between key-down events (say 1.2 s) counts as a
                // new press when no key-up arrived.
                _held = true;
                _lastDown = Time.unscaledTime;
                // Update runs before OnGUI in a frame. If Consume at frame 100 already saw the key
                // through Input, this skips recording it. Otherwise _guiFrame would be 100, and at
                // frame 101 the check 101 - 100 > 1 would fail, letting a second toggle through.
                if (newPress && _inputFrame != Time.frameCount)
                {
                    _guiFrame = Time.frameCount;
                }
            }
        }

        /// <summary>
        /// True when the menu key was pressed this frame and the mod did not already use it
        /// (while a text field is focused the menu key is typed into the field instead,
        /// unless it is a function key).
        /// </summary>
        public static bool Consume()
        {
            int frame = Time.frameCount;
            // A second call in the same frame gets false, so two callers cannot both act on one
            // press.
            if (_consumedFrame == frame)
            {
                return false;
            }

            bool seenInInput = Input.GetKeyDown(ModConfig.MenuKey.Value);
            if (seenInInput)
            {
                _inputFrame = frame;
            }

            // A GUI-recorded press from frame f is accepted at frame f or f + 1. It is normally
            // picked up at f + 1, since OnGUI of frame f runs after that frame's Update.
            if (!seenInInput && frame - _guiFrame > 1)
            {
                return false;
            }

            // The press is spent here, before the focus check, so a press that goes into the
            // search field is not offered again next frame.
            _guiFrame = -10;
            _consumedFrame = frame;
            KeyCode key = ModConfig.MenuKey.Value;
            // Function keys F1 to F15 toggle even while the search field is focused.
            if (key >= KeyCode.F1 && key <= KeyCode.F15)
            {
                return true;
            }

            return !LoadoutUI.IsSearchFocused;
        }
    }

    /// <summary>
    /// Holds the BepInEx entries. Callers read .Value each time, so edits made at run time take
    /// effect. For entries bound with AcceptableValueRange, BepInEx clamps out-of-range values.
    /// </summary>
    internal static class ModConfig
    {
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<int> Budget;
        public static ConfigEntry<float> PriceMultiplier;
        public static ConfigEntry<int> WindowSeconds;
        public static ConfigEntry<float> MaxDistance;
        public static ConfigEntry<int> CrateLifetimeSeconds;
        public static ConfigEntry<KeyCode> MenuKey;
        public static ConfigEntry<ItemProviderChoice> ItemProvider;
        public static ConfigEntry<bool> AllowStarterKitsPhysical;
        public static ConfigEntry<bool> RandomCondition;
        public static ConfigEntry<int> ConditionMinPercent;
        public static ConfigEntry<int> ConditionMaxPercent;
        public static ConfigEntry<int> WetChancePercent;
        public static ConfigEntry<int> FillMinPercent;
        public static ConfigEntry<int> FillMaxPercent;
        public static ConfigEntry<bool> QuickstartCrate;
        public static ConfigEntry<bool> QuickstartRandomCondition;
        public static ConfigEntry<bool> DeliveryEffects;
        public static ConfigEntry<bool> RepeatEnabled;
        public static ConfigEntry<int> RepeatEveryLayers;
        public static ConfigEntry<int> RepeatBudget;
        public static ConfigEntry<bool> HudIconEnabled;
        public static ConfigEntry<HudCorner> HudIconCorner;
        public static ConfigEntry<bool> CheckForUpdates;
        /// <summary>
        /// Host settings and the client-side key are kept in separate sections.
        /// </summary>
        private const string Section = "Host";
        private const string KeySection = "Client";

        /// <summary>
        /// Must be called once before any entry is read; each Bind returns the entry for its
        /// section and key, with the given default when the file has none.
        /// </summary>
        public static void Init(ConfigFile cfg)
        {
            Enabled = cfg.Bind(
                Section,
                "Enabled",
                true,
                "Loadout menu for multiplayer sessions you host. Also toggled from Together's Server settings or with 'casprep enable'.");
            Budget = cfg.Bind(
                Section,
                "Budget",
                100,
                new ConfigDescription(
                    "Loadout budget per player (in trader value units).",
                    new AcceptableValueRange<int>(0, 1000000)));
            PriceMultiplier = cfg.Bind(
                Section,
                "PriceMultiplier",
                1.0f,
                new ConfigDescription(
                    "Multiplier applied to base trader prices.",
                    new AcceptableValueRange<float>(0f, 100f)));
            WindowSeconds = cfg.Bind(
                Section,
                "WindowSeconds",
                300,
                new ConfigDescription(
                    "How long after spawning the loadout menu stays available. 0 = no time limit.",
                    new AcceptableValueRange<int>(0, 86400)));
            MaxDistance = cfg.Bind(
                Section,
                "MaxDistance",
                100f,
                new ConfigDescription(
                    "How far (tiles) a player may move from the spawn point before the menu closes.",
                    new AcceptableValueRange<float>(1f, 10000f)));
            CrateLifetimeSeconds = cfg.Bind(
                Section,
                "CrateLifetimeSeconds",
                300,
                new ConfigDescription(
                    "Supply crate lifetime. When it breaks, its contents drop on the floor.",
                    new AcceptableValueRange<int>(10, 86400)));

            MenuKey = cfg.Bind(
                KeySection,
                "MenuKey",
                KeyCode.F6,
                "Key that toggles the loadout menu.");

            ItemProvider = cfg.Bind(
                "StarterKits",
                "ItemProvider",
                ItemProviderChoice.CasPrepared,
                "Only used when the Starter Kits mod is installed: which mod gives the starting items. "
                + "CasPrepared = this loadout menu, StarterKits = Starter Kits' full kit (this menu stays off). "
                + "In multiplayer the host's value applies.");
            AllowStarterKitsPhysical = cfg.Bind(
                "StarterKits",
                "AllowStarterKitsPhysical",
                true,
                "Only used when the Starter Kits mod is installed and CasPrepared gives the items: "
                + "let Starter Kits still apply traits, ailments, amputations, prostheses, vitals and skills.");

            // The key "Enabled" is reused across sections; section plus key identifies an entry,
            // so this is separate from the Host and EveryNLayers entries.
            RandomCondition = cfg.Bind(
                "ItemCondition",
                "Enabled",
                false,
                "Purchased items arrive in random condition: worn, sometimes wet, magazines and bottles partly filled.");
            ConditionMinPercent = cfg.Bind("ItemCondition", "ConditionMinPercent", 50, Percent("Lowest item condition."));
            ConditionMaxPercent = cfg.Bind("ItemCondition", "ConditionMaxPercent", 100, Percent("Highest item condition."));
            WetChancePercent = cfg.Bind(
                "ItemCondition",
                "WetChancePercent",
                10,
                Percent("Chance that an item that can get wet arrives wet (it dries like any wet item)."));
            FillMinPercent = cfg.Bind("ItemCondition", "FillMinPercent", 30, Percent("Lowest fill of magazines, guns and liquid containers."));
            FillMaxPercent = cfg.Bind("ItemCondition", "FillMaxPercent", 100, Percent("Highest fill of magazines, guns and liquid containers."));

            QuickstartCrate = cfg.Bind(
                "Quickstart",
                "RandomCrate",
                true,
                "When a run starts deeper than the first layer (QoL Quickstart), skip the menu and give every "
                + "player a crate of random items worth the budget right away.");
            QuickstartRandomCondition = cfg.Bind(
                "Quickstart",
                "RandomCondition",
                true,
                "Items of that crate arrive in random condition (uses the ItemCondition ranges).");

            DeliveryEffects = cfg.Bind(
                "Delivery",
                "Teleport",
                true,
                "The Corporation teleports the crate in: a voice line, then the teleport effect and the crate a few seconds later. "
                + "Off: the crate appears right away.");

            RepeatEnabled = cfg.Bind(
                "EveryNLayers",
                "Enabled",
                false,
                "Open the loadout menu again every N layers.");
            RepeatEveryLayers = cfg.Bind(
                "EveryNLayers",
                "Layers",
                3,
                new ConfigDescription("Every how many layers the menu opens again.", new AcceptableValueRange<int>(1, 20)));
            RepeatBudget = cfg.Bind(
                "EveryNLayers",
                "Budget",
                0,
                new ConfigDescription(
                    "Budget of a repeat purchase. 0 = same as the main budget.",
                    new AcceptableValueRange<int>(0, 1000000)));

            HudIconEnabled = cfg.Bind(
                "Hud",
                "Icon",
                true,
                "Show a pulsing icon with the menu key while a purchase is available and the menu is closed.");
            HudIconCorner = cfg.Bind("Hud", "IconCorner", HudCorner.TopRight, "Screen corner of that icon.");
            CheckForUpdates = cfg.Bind("Updates", "CheckForUpdates", true, "Look for a newer release a few seconds after the game starts.");
        }

        /// <summary>
        /// Gives the percent entries the range 0 to 100.
        /// </summary>
        private static ConfigDescription Percent(string text)
        {
            return new ConfigDescription(text, new AcceptableValueRange<int>(0, 100));
        }
    }

    /// <summary>
    /// A single hidden, persistent object that calls the static delegates each frame.
    /// </summary>
    internal sealed class ModRunner : MonoBehaviour
    {
        private static ModRunner _instance;
        private static Action _update;
        private static Action _gui;

        /// <summary>
        /// Each call replaces both delegates, but only the first call creates the object, so
        /// calling again never adds a second runner.
        /// </summary>
        public static void Start(Action update, Action gui)
        {
            _update = update;
            _gui = gui;
            if (_instance != null)
            {
                return;
            }

            GameObject go = new GameObject("CasPreparedRunner");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps it alive across scene loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ModRunner>();
        }

        private void Update()
        {
            // The null-conditional call does nothing until Start has supplied a delegate, or when
            // null was passed.
            _update?.Invoke();
        }

        private void OnGUI()
        {
            _gui?.Invoke();
        }
    }

    /// <summary>
    /// 9x9 pixel-art glyphs for the menu buttons, drawn as tinted textures with point
    /// filtering, so the style stays pixelated at any size.
    /// </summary>
    internal static class PixelIcons
    {
        public enum Icon
        {
            Load,
            Save,
            Delete,
            Eye,
            EyeOff,
            Plus
        }

        /// <summary>
        /// In each mask, '#' becomes an opaque white pixel and any other character a transparent
        /// one. All six Icon values have an entry, so the lookup in Get finds each of them.
        /// </summary>
        private static readonly Dictionary<Icon, string[]> Masks = new Dictionary<Icon, string[]>
        {
            { Icon.Eye, new[] {
                ".........",
                "..#####..",
                ".#.....#.",
                "#...#...#",
                "#..###..#",
                "#...#...#",
                ".#.....#.",
                "..#####..",
                "........." } },
            { Icon.EyeOff, new[] {
                "#........",
                ".######..",
                ".##....#.",
                "#..##...#",
                "#..###..#",
                "#...#...#",
                ".#....##.",
                "..#####.#",
                "........#" } },
            { Icon.Plus, new[] {
                ".........",
                "....#....",
                "....#....",
                "....#....",
                ".#######.",
                "....#....",
                "....#....",
                "....#....",
                "........." } },
            { Icon.Load, new[] {
                "...###...",
                "...###...",
                "...###...",
                ".#######.",
                "..#####..",
                "...###...",
                "....#....",
                "#.......#",
                "#########" } },
            { Icon.Save, new[] {
                "#######..",
                "#.#####.#",
                "#.#####.#",
                "#.......#",
                "#.......#",
                "#.#####.#",
                "#.#...#.#",
                "#.#####.#",
                "#########" } },
            { Icon.Delete, new[] {
                "...###...",
                "#########",
                ".........",
                ".#######.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#.#.#.#.",
                ".#######." } }
        };

        /// <summary>
        /// Built lazily by Get and kept for the life of the process.
        /// </summary>
        private static readonly Dictionary<Icon, Texture2D> Textures = new Dictionary<Icon, Texture2D>();

        /// <summary>
        /// Draws the glyph centered in <paramref name="rect"/>, scaled by the largest
        /// integer factor that keeps a margin: crisp pixel edges at any UI scale.
        /// </summary>
        public static void Draw(Rect rect, Icon icon, Color color)
        {
            // Drawing only on Repaint skips layout and input events, which would otherwise draw
            // nothing useful.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            Texture2D texture = Get(icon);
            // The glyph fills at most about 60% of the rect's shorter side. For a 40x30 rect, 30 *
            // 0.6 = 18 and 18 / 9 = 2, so the glyph is 18x18. For 20x20, 12 / 9 floors to 1.
            // Smaller rects still get scale 1, even if the glyph then overflows.
            int scale = Mathf.Max(1, Mathf.FloorToInt(Mathf.Min(rect.width, rect.height) * 0.6f / texture.width));
            float width = texture.width * scale;
            float height = texture.height * scale;
            // Rounding the position to whole pixels keeps the texel edges on screen pixels, so
            // scaled pixels stay sharp.
            Rect glyph = new Rect(
                Mathf.Round(rect.center.x - width / 2f),
                Mathf.Round(rect.center.y - height / 2f),
                width,
                height);
            // GUI.color tints the white pixels; the previous color is restored so later controls
            // are not tinted.
            Color previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(glyph, texture);
            GUI.color = previous;
        }

        private static Texture2D Get(Icon icon)
        {
            // Unity's overloaded null check is also true for a destroyed texture, so a destroyed
            // cache entry is rebuilt.
            if (Textures.TryGetValue(icon, out Texture2D texture) && texture != null)
            {
                return texture;
            }

            string[] rows = Masks[icon];
            int height = rows.Length;
            // The first row sets the width. Shorter rows are padded with transparent pixels by the
            // x < rows[row].Length check, and longer rows are cut off.
            int width = rows[0].Length;
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            Color[] pixels = new Color[width * height];
            for (int row = 0; row < height; row++)
            {
                // Pixel arrays run bottom-up; the mask rows are written top-down.
                int target = (height - 1 - row) * width;
                for (int x = 0; x < width; x++)
                {
                    pixels[target + x] = x < rows[row].Length && rows[row][x] == '#'
                        ? Color.white
                        : Color.clear;
                }
            }

            texture.SetPixels(pixels);
            // Apply uploads the pixels to the GPU; without it, the SetPixels data would not be
            // drawn.
            texture.Apply();
            Textures[icon] = texture;
            return texture;
        }
    }
}
