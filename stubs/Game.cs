/*
 * Stand-in for the game's own classes (its Assembly-CSharp): the item table and item prefabs,
 * bodies, containers, guns and ammo, the world generator, camera alerts, the console with its
 * commands, sounds, talkers and the settings store. It keeps the game's state in memory and does
 * the plain work the names say; it is not the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Data;
using UnityEngine;

public class ItemInfo
{
    public string fullName;
    public string description;
    public string category;
    public float slotRotation;
    public bool usable;
    public bool usableOnLimb;
    public float weight;
    public int value;
    public bool untradeable;
    public bool secret;
    public bool wearable;
    public bool destroyAtZeroCondition;
    public float decayMinutes;
    public string tags;
    public Sprite sprite;

    /// <summary>The trader value of the item.</summary>
    public int DefaultValue() => value;
}

public class Item : MonoBehaviour
{
    public static Dictionary<string, ItemInfo> GlobalItems = new Dictionary<string, ItemInfo>();
    public string Name;
    public ItemInfo Value;
    public float condition = 1f;
    public bool canGetWet = true;
    public float wetTime;
}

/// <summary>
/// The game's content a run needs: a few items its traders sell and one they don't, each with
/// its prefab in Resources, and the watch, whose talker the game copies for spoken lines.
/// </summary>
public static class GameContent
{
    public static void Load()
    {
        foreach (var (id, name, value, category) in new[] { ("bandage", "Bandage", 20, "medical"), ("pistol", "Pistol", 150, "weapon"),
            ("pistolammo", "Pistol ammo", 40, "ammo"), ("waterbottle", "Water bottle", 30, "water"), ("medkit", "Medkit", 120, "medical"), ("keycard", "Keycard", 60, "key") })
        {
            Item.GlobalItems[id] = new ItemInfo { fullName = name, value = value, weight = 1f, category = category, untradeable = id == "keycard" };
            Resources.Assets[id] = Utils.Create(id, Vector2.zero, 0f);
            ((GameObject)Resources.Assets[id]).SetActive(false);
        }
        var balloon = new GameObject("balloon");
        balloon.SetActive(false);
        var watch = new GameObject("watch");
        watch.AddComponent<Talker>().textPrefab = balloon;
        watch.SetActive(false);
        Resources.Assets["watch"] = watch;
    }

    /// <summary>
    /// Starts a run of a session: a new world and the local player spawned in it, the host or a
    /// client whose requests cross the network.
    /// </summary>
    public static Together.ScavPlayer StartRun(bool client)
    {
        Together.Net.IsRunning = true;
        Together.Net.IsServer = !client;
        Together.ScavPlayer.AllPlayers.Clear();
        Together.ScavPlayer.ClientIdToPlayerDict.Clear();
        new GameObject("World").AddComponent<WorldGeneration>();
        var body = new GameObject("Player").AddComponent<Body>();
        Together.ScavPlayer.LocalPlayer = Together.ScavPlayer.Join(client ? (ushort)2 : (ushort)1, client ? "Client" : "Host", client ? 2UL : 1UL, body);
        PlayerCamera.main = new GameObject("Camera").AddComponent<PlayerCamera>();
        PlayerCamera.main.body = body;
        return Together.ScavPlayer.LocalPlayer;
    }
}

public class Body : MonoBehaviour
{
    public bool alive = true;
    public readonly List<Item> held = new List<Item>();

    public void PickUpItem(Item item) => held.Add(item);
}

public class Container : MonoBehaviour
{
    public float capacity = 100f;
    public readonly List<Item> items = new List<Item>();

    public bool CanHoldItem(Item item) => item != null && items.Sum(i => i.Value?.weight ?? 0f) + (item.Value?.weight ?? 0f) <= capacity;
    public void LoadItem(Item item) => items.Add(item);
}

public class AmmoScript : MonoBehaviour
{
    public enum AmmoItemType { Loose, Magazine }
    public AmmoItemType itemType;
    public GunScript.AmmoType ammoType;
    public int maxRounds;
    public int rounds;
}

public class GunScript : MonoBehaviour
{
    public enum AmmoType { Pistol, Rifle, Shotgun }
    public int roundsInMag;
}

public class WaterContainerItem : MonoBehaviour
{
    public List<float> stack = new List<float>();
    public float CurrentTotal => stack.Sum();
    public float CalculateDrain(float amount) => Mathf.Min(amount, CurrentTotal);
    public void Drain(float amount)
    {
        for (int i = stack.Count - 1; i >= 0 && amount > 0f; i--)
        {
            float take = Mathf.Min(stack[i], amount);
            stack[i] -= take;
            amount -= take;
        }
    }
}

public static class Utils
{
    /// <summary>Spawns an item of the table at pos: its Item component and its spawn components.</summary>
    public static GameObject Create(string id, Vector2 pos, float rotation)
    {
        if (id == null || !Item.GlobalItems.TryGetValue(id, out var info)) return null;
        var go = new GameObject(id);
        go.transform.position = pos;
        var item = go.AddComponent<Item>();
        item.Name = id;
        item.Value = info;
        if (info is CustomItemInfo custom)
        {
            if (custom.Container != null) go.AddComponent<Container>().capacity = custom.Container.Capacity;
            foreach (Type t in custom.SpawnComponents) go.AddComponent(t);
        }
        return go;
    }

    /// <summary>Spawns the prefab at path (or the item of that id) under parent.</summary>
    public static GameObject Create(string path, Transform parent)
    {
        if (Resources.Load(path) is GameObject prefab) return UnityEngine.Object.Instantiate(prefab, parent);
        var go = Create(path, parent.position, 0f);
        go?.transform.SetParent(parent);
        return go;
    }
}

public class WorldGeneration : MonoBehaviour
{
    public static WorldGeneration world;
    public int biomeDepth;
    public int debugStartDepth;
    public bool generatingWorld;
    public bool worldExists = true;
    public int endlessLoops;
    public GameObject loadingObject;

    private void Awake() => world = this;
    public Vector2 WorldToBlockPos(Vector2 pos) => new Vector2(Mathf.FloorToInt(pos.x), Mathf.FloorToInt(pos.y));
    /// <summary>The world is one chunk: its own object.</summary>
    public GameObject GetClosestChunk(Vector2 blockPos) => gameObject;
}

public static class WoundView
{
    public static int specimenId;
}

public static class PauseHandler
{
    public static bool paused;
}

public class SandboxCourse { }

public class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    public object activeCourse;
}

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
}

public static class SteamManager
{
    public static bool disableAchievements;
}

public static class SaveSystem
{
    public static bool loadedRun;
}

public class PlayerCamera : MonoBehaviour
{
    public enum UISoundType { SWISH_0 }
    public static PlayerCamera main;
    public Body body;

    public void DoAlert(string text, bool important) => ConsoleScript.Print("[alert] " + text);
    private void HandleInput() { }
}

public class Command
{
    public string name;
    public string description;
    public Action<string[]> action;
    public Dictionary<int, List<string>> argAutofill;
    public (string, string)[] argDescription;

    public Command(string name, string description, Action<string[]> action, Dictionary<int, List<string>> argAutofill, (string, string)[] argDescription)
    {
        this.name = name;
        this.description = description;
        this.action = action;
        this.argAutofill = argAutofill;
        this.argDescription = argDescription;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>();

    // The game's console sets the session's cheat rules: "sv_cheats 1", "AllowClientCheatCommands 0".
    private void Awake()
    {
        instance = this;
        Commands["sv_cheats"] = new Command("sv_cheats", "Allow cheat commands.", a => Together.Multiplayer.rules.sv_cheats = a.Length > 1 && a[1] == "1", null, null);
        Commands["AllowClientCheatCommands"] = new Command("AllowClientCheatCommands", "Allow clients cheat commands.", a => Together.Multiplayer.rules.AllowClientCheatCommands = a.Length > 1 && a[1] == "1", null, null);
    }

    public void LogToConsole(string text) => Print(text);

    internal static void Print(string text) => Engine.Log(text);

    /// <summary>
    /// Runs a typed line: the command named by its first word gets all its words, and what it
    /// throws is printed as its error.
    /// </summary>
    public void Submit(string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!Commands.TryGetValue(args[0], out var command)) LogToConsole("Unknown command: " + args[0]);
        else
            try { command.action(args); }
            catch (Exception e) { LogToConsole(e.Message); }
    }

    /// <summary>
    /// Tab on a partly typed line: prints the hint for the word being typed and the values that
    /// complete it from the command's autofill, and returns the line with a single match filled in.
    /// </summary>
    public string Tab(string line)
    {
        string[] args = line.Split(' ');
        HandleDescriptionText(args);
        TryFinishCommandPart(args);
        return string.Join(" ", args);
    }

    // The hint of the word being typed: slot 0 is the word after the command's name.
    private void HandleDescriptionText(string[] args)
    {
        int slot = args.Length - 2;
        if (Commands.TryGetValue(args[0], out var c) && c.argDescription != null && slot >= 0 && slot < c.argDescription.Length)
            Print($"{c.argDescription[slot].Item1}: {c.argDescription[slot].Item2}");
    }

    private void TryFinishCommandPart(string[] args)
    {
        if (!Commands.TryGetValue(args[0], out var c) || c.argAutofill == null || !c.argAutofill.TryGetValue(args.Length - 2, out var values)) return;
        var matches = values.Where(v => v.StartsWith(args[^1], StringComparison.OrdinalIgnoreCase)).ToList();
        if (matches.Count == 1) args[^1] = matches[0];
        else Print(string.Join(" ", matches));
    }
}

public class Talker : MonoBehaviour
{
    public GameObject textPrefab;
    public AudioClip talkSoundCustom;
    public bool isSoundGlobal;
    public Component text;

    // The speech balloon is made from the text prefab when the talker starts.
    private void Start() => text = textPrefab != null ? Instantiate(textPrefab).transform : null;

    public void Talk(string line, AudioClip sound, bool a, bool b) => ConsoleScript.Print("[talk] " + line);
}

public static class Sound
{
    public static AudioSource Play(AudioClip clip, Vector2 pos, bool a, bool b, Transform parent, float volume, float pitch, bool c, bool d)
    {
        var go = new GameObject("sound");
        var src = go.AddComponent<AudioSource>();
        src.clip = clip;
        src.volume = volume;
        src.Play();
        return src;
    }
}

public class Setting
{
    public readonly ModOptionDefinition Definition;
    public object Value;
    public Setting(ModOptionDefinition definition) { Definition = definition; Value = definition.Value; }

    /// <summary>Moves the row to the value, and its option hears of the change.</summary>
    public void SetValue(object value)
    {
        Value = value;
        Definition.Changed?.Invoke(value);
    }
}

public static class Settings
{
    private static readonly Dictionary<string, Setting> All = new Dictionary<string, Setting>();
    public static int Saves;

    public static void Add(Setting setting) => All[setting.Definition.Id] = setting;
    public static T Get<T>(string id) where T : Setting => All.TryGetValue(id, out var s) ? s as T : null;
    public static void SaveSettings() => Saves++;
}

namespace CasualtiesTogetherUtils
{
    public static class Util
    {
        public static void PlayUISound(PlayerCamera.UISoundType type, float volume, float pitch) => ConsoleScript.Print("[sound] " + type);
    }
}
