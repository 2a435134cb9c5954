/*
 * Stand-in for CUCoreLib, the game's modding library: custom item definitions and their registry,
 * localised texts, console commands, the mod options menu, save providers, embedded sprites, and
 * networking that carries requests and broadcasts between the host's handlers and the clients of
 * one process. Not the library itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CUCoreLib.Data;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CUCoreLib.Data
{
    public class Recognition
    {
        public int level;
        public Recognition(int level) { this.level = level; }
    }

    public class ContainerProperties
    {
        public float Capacity;
        public float MaxWeightPerItem;
        public float EncumbranceReduction;
        public bool ItemsVisible;
    }

    /// <summary>A custom item's definition; the registry turns it into a game ItemInfo.</summary>
    public class CustomItemInfo : ItemInfo
    {
        public Recognition rec;
        public int SpawnFrequency;
        public ContainerProperties Container;
        public readonly List<Type> SpawnComponents = new List<Type>();

        public CustomItemInfo AddSpawnComponent<T>() where T : Component
        {
            var copy = (CustomItemInfo)MemberwiseClone();
            copy.SpawnComponents.Add(typeof(T));
            return copy;
        }
    }

    public struct ModDropdownChoice
    {
        public string Id;
        public string Label;
        public ModDropdownChoice(string id, string label) { Id = id; Label = label; }
    }

    /// <summary>One row of the mod options menu: its kind, range, value and change callback.</summary>
    public class ModOptionDefinition
    {
        public string Id, Label, Description, Tab, Kind;
        public float Min, Max;
        public object Value;
        public ModDropdownChoice[] Choices;
        public bool IsLocalOnly;
        public Func<float, string> Format;
        internal Action<object> Changed;

        private static ModOptionDefinition Make(string kind, string id, string label, string description, string tab, object value, Action<object> changed)
            => new ModOptionDefinition { Kind = kind, Id = id, Label = label, Description = description, Tab = tab, Value = value, Changed = changed };

        public static ModOptionDefinition Bool(string id, string label, string description, string tab, bool value, Action<bool> changed)
            => Make("bool", id, label, description, tab, value, v => changed(Convert.ToBoolean(v)));
        public static ModOptionDefinition Int(string id, string label, string description, string tab, int value, int min, int max, Action<int> changed)
        {
            var d = Make("int", id, label, description, tab, value, v => changed(Convert.ToInt32(v)));
            d.Min = min; d.Max = max;
            return d;
        }
        public static ModOptionDefinition Float(string id, string label, string description, string tab, float value, float min, float max, Action<float> changed, Func<float, string> format = null)
        {
            var d = Make("float", id, label, description, tab, value, v => changed(Convert.ToSingle(v)));
            d.Min = min; d.Max = max; d.Format = format;
            return d;
        }
        public static ModOptionDefinition Keybind(string id, string label, string description, string tab, KeyCode value, Action<KeyCode> changed)
            => Make("key", id, label, description, tab, value, v => changed((KeyCode)v));
        public static ModOptionDefinition Dropdown(string id, string label, string description, string tab, int value, ModDropdownChoice[] choices, Action<int> changed)
        {
            var d = Make("dropdown", id, label, description, tab, value, v => changed(Convert.ToInt32(v)));
            d.Choices = choices; d.Max = choices.Length - 1;
            return d;
        }

        public ModOptionDefinition LocalOnly() { IsLocalOnly = true; return this; }
    }
}

namespace CUCoreLib.Registries
{
    public static class ItemRegistry
    {
        private static readonly Dictionary<Item, Dictionary<string, object>> CustomData = new Dictionary<Item, Dictionary<string, object>>();

        /// <summary>Adds the item to the game's item table, with its sprite and spawn components.</summary>
        public static void Register(string id, CustomItemInfo info, Sprite sprite)
        {
            info.sprite = sprite;
            Item.GlobalItems[id] = info;
        }

        public static void SetCustomData(Item item, string key, object value)
        {
            if (!CustomData.TryGetValue(item, out var data)) CustomData[item] = data = new Dictionary<string, object>();
            data[key] = value;
        }

        public static bool TryGetCustomData<T>(Item item, string key, out T value)
        {
            value = default;
            if (item == null || !CustomData.TryGetValue(item, out var data) || !data.TryGetValue(key, out var v) || v is not T t) return false;
            value = t;
            return true;
        }
    }

    /// <summary>Texts by category and key; the English text given at the first lookup is kept.</summary>
    public static class LocaleRegistry
    {
        public static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();
        public static readonly Dictionary<string, string> Owners = new Dictionary<string, string>();
        private static string _owner;

        public static string Get(string category, string key, string fallback)
        {
            string full = category + "." + key;
            if (Texts.TryGetValue(full, out var text)) return text;
            Texts[full] = fallback;
            if (_owner != null) Owners[full] = _owner;
            return fallback;
        }

        public static IDisposable BeginOwnerRegistration(string owner)
        {
            _owner = owner;
            return new Scope();
        }

        private sealed class Scope : IDisposable
        {
            public void Dispose() => _owner = null;
        }
    }

    public static class ConsoleCommandRegistry
    {
        public static void Register(Command command) => ConsoleScript.Commands[command.name] = command;
    }

    /// <summary>The mod options menu: rows by id, each kept in the game's Settings.</summary>
    public static class ModOptionsRegistry
    {
        public static readonly List<ModOptionDefinition> Options = new List<ModOptionDefinition>();

        public static void Register(ModOptionDefinition definition)
        {
            if (Options.Count == 0) new GameObject("Mod options").AddComponent<ModOptionsMenu>();
            Options.Add(definition);
            Settings.Add(new Setting(definition));
        }
    }

    /// <summary>
    /// The menu itself, open while Escape has toggled it on as the game's pause menu does: a row a
    /// setting, its label and a field named by its id holding its value. Text typed there is read
    /// as the row's kind, kept in its range, and set as the row's control would.
    /// </summary>
    internal sealed class ModOptionsMenu : MonoBehaviour
    {
        private bool _open;

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) _open = !_open;
        }

        private void OnGUI()
        {
            if (_open) GUI.Window(0, new Rect(0, 0, 600, 900), _ => Rows(), "MOD OPTIONS");
        }

        private static void Rows()
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            foreach (ModOptionDefinition d in ModOptionsRegistry.Options)
            {
                Setting setting = Settings.Get<Setting>(d.Id);
                string shown = Convert.ToString(setting.Value, culture);
                GUILayout.Label(d.Label);
                GUI.SetNextControlName(d.Id);
                string typed = GUILayout.TextField(shown);
                if (typed == shown) continue;
                if (d.Kind == "bool" && bool.TryParse(typed, out bool b)) setting.SetValue(b);
                else if ((d.Kind == "int" || d.Kind == "dropdown") && int.TryParse(typed, out int i)) setting.SetValue((int)Mathf.Clamp(i, d.Min, d.Max));
                else if (d.Kind == "float" && float.TryParse(typed, System.Globalization.NumberStyles.Float, culture, out float f)) setting.SetValue(Mathf.Clamp(f, d.Min, d.Max));
                else if (d.Kind == "key" && Enum.TryParse(typed, true, out KeyCode k)) setting.SetValue(k);
            }
        }
    }

    public static class SaveRegistry
    {
        private static readonly Dictionary<string, Saving.ICustomSaveProvider> Providers = new Dictionary<string, Saving.ICustomSaveProvider>();

        public static void RegisterGlobalProvider(string key, Saving.ICustomSaveProvider provider) => Providers[key] = provider;

        /// <summary>What the game writes with a save: each provider's data and version.</summary>
        public static JObject CaptureAll()
        {
            var save = new JObject();
            foreach (var p in Providers)
            {
                JToken data = p.Value.Capture();
                if (data != null) save[p.Key] = new JObject { ["version"] = p.Value.GetVersion(), ["data"] = data };
            }
            return save;
        }

        public static void RestoreAll(JObject save)
        {
            foreach (var p in Providers)
                if (save[p.Key] is JObject entry)
                    p.Value.Restore(entry["data"], entry.Value<int>("version"), new Saving.SaveRestoreContext());
        }
    }
}

namespace CUCoreLib.Saving
{
    public class SaveRestoreContext { }

    public interface ICustomSaveProvider
    {
        int GetVersion();
        JToken Capture();
        void Restore(JToken payload, int version, SaveRestoreContext context);
    }
}

namespace CUCoreLib.Helpers
{
    public static class AssetLoader
    {
        /// <summary>Reads an embedded PNG of the assembly (the caller's when null) into a sprite.</summary>
        public static Sprite LoadEmbeddedSprite(string name, float pixelsPerUnit, Assembly assembly)
        {
            assembly ??= Assembly.GetCallingAssembly();
            string resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(name, StringComparison.Ordinal));
            if (resource == null) return null;
            using var stream = assembly.GetManifestResourceStream(resource);
            using var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var texture = new Texture2D(2, 2);
            if (!texture.LoadImage(bytes.ToArray())) return null;
            return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }
    }
}

namespace CUCoreLib.Networking
{
    /// <summary>
    /// The wire between peers. Every message waits in a queue until Engine.Frame calls Pump, once
    /// a frame; the server's handlers then run as the server, with the sending client's id.
    /// </summary>
    public static class MultiplayerApi
    {
        internal static readonly Dictionary<string, Func<uint, JToken, JToken>> ServerHandlers = new Dictionary<string, Func<uint, JToken, JToken>>();
        private static readonly Dictionary<string, Action<JToken>> ClientHandlers = new Dictionary<string, Action<JToken>>();
        private static readonly Queue<Action> Wire = new Queue<Action>();

        public static void RegisterClientHandler(string channel, Action<JToken> handler) => ClientHandlers[channel] = handler;

        public static bool RequestServer(string channel, JToken payload, Action<JToken> onResponse, bool reliable)
        {
            if (!Together.Net.IsRunning) return false;
            string wire = payload?.ToString(Newtonsoft.Json.Formatting.None);
            uint sender = Together.ScavPlayer.LocalPlayer?.playerId.id ?? 0;
            Wire.Enqueue(() =>
            {
                JToken answer = ServerHandlers.TryGetValue(channel, out var h) ? AsServer(() => h(sender, wire == null ? null : JToken.Parse(wire))) : null;
                string back = answer?.ToString(Newtonsoft.Json.Formatting.None);
                Wire.Enqueue(() => onResponse(back == null ? null : JToken.Parse(back)));
            });
            return true;
        }

        public static void Broadcast(string channel, JToken payload, bool includeSelf, bool reliable)
        {
            string wire = payload?.ToString(Newtonsoft.Json.Formatting.None);
            Wire.Enqueue(() =>
            {
                if (ClientHandlers.TryGetValue(channel, out var h)) h(wire == null ? null : JToken.Parse(wire));
            });
        }

        /// <summary>Delivers what is on the wire now; answers sent meanwhile wait for the next call.</summary>
        internal static void Pump()
        {
            for (int n = Wire.Count; n > 0; n--) Wire.Dequeue()();
        }

        private static JToken AsServer(Func<JToken> handler)
        {
            bool wasServer = Together.Net.IsServer;
            Together.Net.IsServer = true;
            try { return handler(); }
            finally { Together.Net.IsServer = wasServer; }
        }
    }

    public static class MultiplayerBridge
    {
        public static void RegisterServerHandler(string channel, Func<uint, JToken, JToken> handler) => MultiplayerApi.ServerHandlers[channel] = handler;
    }
}
