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
 *   screen            print the controls drawn in the last frame, then each container in the world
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
string line;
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
                Console.WriteLine($"{c.gameObject.name} at {c.transform.position}: {string.Join(", ", c.items.Select(i => i.Name))}");
            break;
        case "run": GameContent.StartRun(rest == "client"); Engine.Frame(); break;
        default: console.Submit(line); Engine.Frame(); break;
    }
}
