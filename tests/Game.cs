using System.IO;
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
            new GameObject(typeof(Plugin).FullName).AddComponent<Plugin>();
        }
    }
}
