using System.IO;
using System.Linq;
using BepInEx;
using CasPrepared;
using UnityEngine;
using Xunit;

// The plug-in keeps its state in statics, as in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CasPrepared.Tests
{
    /// <summary>Starts the plug-in once, as the example host does, in a fresh game folder.</summary>
    internal static class Game
    {
        private static bool _started;
        public static ConsoleScript Console;

        public static void Start()
        {
            if (_started) return;
            _started = true;
            Paths.GameRootPath = Directory.CreateTempSubdirectory().FullName;
            Console = new GameObject("Console").AddComponent<ConsoleScript>();
            GameContent.Load();
            // Starter Kits and Daily Seeds stand in the chainloader's table before the plug-in
            // starts, as when they are installed; the plug-in looks each up once.
            BepInEx.Bootstrap.Chainloader.PluginInfos[Interop.LoadoutInterop.StarterKitsGuid] = new PluginInfo { Metadata = new BepInPlugin(Interop.LoadoutInterop.StarterKitsGuid, "Starter Kits", "1.2.0") };
            new GameObject("Daily Seeds").AddComponent<DailySeeds.DailySeedsPlugin>();
            new GameObject(typeof(Plugin).FullName).AddComponent<Plugin>();
        }

        /// <summary>
        /// A new run with the default settings and no cheats, played until the host offers the
        /// menu.
        /// </summary>
        public static Together.ScavPlayer Run(bool client = false, int frames = 400)
        {
            Start();
            Together.Multiplayer.rules.sv_cheats = Together.Multiplayer.rules.AllowClientCheatCommands = false;
            ResetSettings();
            var player = GameContent.StartRun(client);
            Frames(frames);
            return player;
        }

        /// <summary>Puts every setting back to its default, through the entries the plug-in bound.</summary>
        public static void ResetSettings()
        {
            foreach (var field in typeof(ModConfig).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
                if (field.GetValue(null) is BepInEx.Configuration.ConfigEntryBase entry) entry.BoxedValue = entry.DefaultValue;
        }

        public static void Frames(int n)
        {
            for (; n > 0; n--) Engine.Frame();
        }

        /// <summary>A console line; returns what it printed.</summary>
        public static System.Collections.Generic.List<string> Type(string line)
        {
            Engine.Output.Clear();
            Console.Submit(line);
            return new System.Collections.Generic.List<string>(Engine.Output);
        }

        public static void Click(string label)
        {
            Engine.PendingClick = label;
            Engine.Frame();
        }

        /// <summary>Clicks the named field, then types the text into it.</summary>
        public static void Enter(string field, string text)
        {
            Click(field);
            Engine.PendingText = text;
            Engine.Frame();
        }

        /// <summary>Clicks the nth button without a label ("#12") drawn after the label or field named so.</summary>
        public static void ClickIcon(string after, int nth = 0)
        {
            Engine.Frame();
            var lines = Engine.Screen.ConvertAll(l => l.Trim());
            int start = lines.FindIndex(l => l == after || l.StartsWith("field " + after + " "));
            Click(lines.Skip(start).Where(l => l.StartsWith("[#")).ElementAt(nth).Split(']')[0].Substring(1));
        }

        public static bool Shows(string line) => Engine.Screen.Exists(l => l.Trim() == line);
    }
}
