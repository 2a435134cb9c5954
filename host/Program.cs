/*
 * Example host: plays the game's part for the plug-in and no more. It loads CasPrepared.dll as
 * BepInEx's chainloader does (a GameObject with each plug-in class, whose Awake runs), runs frames
 * and reads lines from standard input until it ends:
 *   key F4            press a key, then run a frame
 *   click Buy         click the drawn control with that label, or the one under it, then a frame;
 *                     "click #12" clicks the 12th button (icons and rows show as [#12]), and a
 *                     click on a text field's name focuses it for "type"
 *   type some text    type into the focused text field, then run a frame
 *   frames 60         run 60 frames (60 a second)
 *   tab casprep se    press Tab in the console after that text: its hint, completions and the line
 *   run               start a run: a world, and the local player (the host) spawned in it
 *   run client        the same, with the local player a client whose requests cross the network
 *   run quickstart 3  a run that starts on that depth, as the game's quickstart does
 *   run sandbox       the sandbox: offline, with a sandbox course running
 *   layer 2           go down to that depth (WorldGeneration's biomeDepth), then a frame
 *   save              write the world's depth and each save provider's data to save.json in the
 *                     game folder
 *   load              start a new run loaded from save.json, as the game loads a run
 *   screen            print the controls drawn in the last frame, then each container in the world
 *                     with each item's condition (and when it got wet)
 *   # ...             a comment
 *   anything else     a line typed into the game console, such as "casprep help"
 * Patchers in BepInEx/patchers run first, as BepInEx's preloader runs them.
 * The first argument is the game folder (BepInEx/config and the rest); by default a temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CUCoreLib.Registries;
using Newtonsoft.Json.Linq;
using UnityEngine;

Paths.GameRootPath = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "casprep-game");
var console = new GameObject("Console").AddComponent<ConsoleScript>();
GameContent.Load();

// BepInEx's preloader runs each patcher's Initialize from BepInEx/patchers before plug-ins load.
if (Directory.Exists(Paths.PatcherPluginPath))
    foreach (string dll in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
        foreach (Type type in Assembly.LoadFrom(dll).GetExportedTypes())
            type.GetMethod("Initialize", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes)?.Invoke(null, null);

Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "CasPrepared.dll"));
foreach (Type type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
    new GameObject(type.FullName).AddComponent(type);

Engine.Frame();
string save = Path.Combine(Paths.GameRootPath, "save.json"), line;
while ((line = Console.ReadLine()) != null)
{
    string typed = line.TrimStart();
    line = line.Trim();
    string word = line.Split(' ')[0], rest = line.Substring(word.Length).Trim();
    Console.WriteLine("> " + line);
    switch (word)
    {
        case "": case "#": break;
        case "key": Engine.PressKey(Enum.Parse<KeyCode>(rest, true)); Engine.Frame(); break;
        case "click": Engine.PendingClick = rest; Engine.Frame(); if (!Engine.ClickTaken) Console.WriteLine("(nothing drawn is labelled " + rest + ")"); break;
        case "type": Engine.PendingText = rest; Engine.Frame(); break;
        case "tab": Console.WriteLine(console.Tab(typed.Substring(4))); break;
        case "frames": for (int i = int.Parse(rest); i > 0; i--) Engine.Frame(); break;
        case "screen":
            Engine.Screen.ForEach(Console.WriteLine);
            foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>())
                Console.WriteLine($"{c.gameObject.name} at {c.transform.position}: {string.Join(", ", c.items.Select(i => $"{i.Name} {i.condition * 100:0}%" + (i.wetTime > 0 ? $" wet at {i.wetTime:0.0}s" : "")))}");
            break;
        case "layer": WorldGeneration.world.biomeDepth = int.Parse(rest); Engine.Frame(); break;
        case "save": File.WriteAllText(save, new JObject { ["biomeDepth"] = WorldGeneration.world.biomeDepth, ["providers"] = SaveRegistry.CaptureAll() }.ToString()); break;
        case "load": case "run":
            SaveSystem.loadedRun = word == "load";
            TutorialHandler.main = null;
            GameContent.StartRun(rest == "client");
            if (rest.StartsWith("quickstart")) WorldGeneration.world.debugStartDepth = WorldGeneration.world.biomeDepth = int.Parse(rest.Substring(10));
            if (rest == "sandbox") { Together.Net.IsRunning = false; (TutorialHandler.main = new GameObject("Tutorial").AddComponent<TutorialHandler>()).activeCourse = new SandboxCourse(); }
            if (word == "load")
            {
                var saved = JObject.Parse(File.ReadAllText(save));
                WorldGeneration.world.biomeDepth = saved.Value<int>("biomeDepth");
                SaveRegistry.RestoreAll((JObject)saved["providers"]);
            }
            Engine.Frame();
            break;
        default: console.Submit(line); Engine.Frame(); break;
    }
}
