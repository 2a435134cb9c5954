/*
 * Builds a row in the CUCoreLib options menu for each ModConfig setting and keeps the two in step
 * both ways. A menu change calls FromMenu, which writes the config entry. A config change raises
 * SettingChanged, which calls ToMenu to move the row and save the menu settings. The shared
 * _syncing flag stops one direction from triggering the other. Lockable rows ask
 * LoadoutCommands.MenuLockReason before writing, and a refusal puts the old value back in the row
 * and shows the reason.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using CUCoreLib.Data;
using CUCoreLib.Registries;
using UnityEngine;

namespace CasPrepared;

// ModConfig in the CUCoreLib settings menu.
//
// Each side is synchronized after the other changes. Lockable changes refused while the settings are locked go
// back into the menu as they were, with a short notice.
internal static class SettingsMenu
{
    private const string Tab = "CasPrepared";
    private const string Prefix = "casprepared.";

    // Setting from the menu re-enters the entry's assignment; without this it would answer back.
    private static bool _syncing;

    /// <summary>
    /// A failure partway leaves the rows registered before it in place.
    /// </summary>
    public static void Register()
    {
        try { RegisterRows(); }
        catch (Exception error) { Plugin.Logger.LogError("Settings menu rows could not be registered: " + error); }
    }

    private static void RegisterRows()
    {
        Bool("enabled", "Loadout menu", "Loadout menu for multiplayer sessions you host.", ModConfig.Enabled);
        Int("budget", "Budget", "Loadout budget per player, in trader value units.", ModConfig.Budget, 0, 1000000);
        Float("mult", "Price multiplier", "Multiplier applied to trader prices.", ModConfig.PriceMultiplier, 0f, 5f,
            v => "x" + v.ToString("0.00", CultureInfo.InvariantCulture));
        Int("window", "Menu time limit (s)", "How long after spawning the menu stays available. 0 = no time limit.", ModConfig.WindowSeconds, 0, 86400);
        IntFromFloat("radius", "Spawn radius (tiles)", "How far a player may move from the spawn point before the menu closes.", ModConfig.MaxDistance, 1, 10000);
        Int("cratetime", "Crate lifetime (s)", "Supply crate lifetime. When it breaks, its contents drop on the floor.", ModConfig.CrateLifetimeSeconds, 10, 86400);
        Key("menukey", "Menu key", "Key that opens and closes the loadout menu.", ModConfig.MenuKey);

        // The icon settings pass lockable false, so they stay editable while settings are locked.
        Bool("hudicon", "Purchase icon", "Pulsing icon on the screen while a purchase is available and the menu is closed.", ModConfig.HudIconEnabled, false);
        Dropdown("hudcorner", "Purchase icon corner", "Screen corner of the purchase icon.", ModConfig.HudIconCorner, new[]
        {
            new ModDropdownChoice("topright", "Top right"),
            new ModDropdownChoice("topleft", "Top left"),
            new ModDropdownChoice("bottomright", "Bottom right"),
            new ModDropdownChoice("bottomleft", "Bottom left")
        }, false);

        Bool("randomcondition", "Random item condition", "Purchased items arrive worn, sometimes wet, with magazines and bottles partly filled.", ModConfig.RandomCondition);
        Int("conditionmin", "Condition min %", "Lowest item condition.", ModConfig.ConditionMinPercent, 0, 100);
        Int("conditionmax", "Condition max %", "Highest item condition.", ModConfig.ConditionMaxPercent, 0, 100);
        Int("wetchance", "Wet chance %", "Chance that an item that can get wet arrives wet.", ModConfig.WetChancePercent, 0, 100);
        Int("fillmin", "Fill min %", "Lowest fill of magazines, guns and liquid containers.", ModConfig.FillMinPercent, 0, 100);
        Int("fillmax", "Fill max %", "Highest fill of magazines, guns and liquid containers.", ModConfig.FillMaxPercent, 0, 100);
        Bool("delivery", "Delivery FX", "A visual effect and a line of dialogue from the scientists that accompanies the appearance of the crate.", ModConfig.DeliveryEffects);

        Bool("quickstartcrate", "Quickstart: random crate", "Runs that start deeper than the first layer (QoL Quickstart) skip the menu: every player gets a crate of random items worth the budget.", ModConfig.QuickstartCrate);
        Bool("quickstartcondition", "Quickstart: random condition", "Items of the Quickstart crate arrive in random condition.", ModConfig.QuickstartRandomCondition);
        Bool("repeat", "Menu every N layers", "Open the loadout menu again every N layers.", ModConfig.RepeatEnabled);
        Int("repeatlayers", "Every N layers", "Every how many layers the menu opens again.", ModConfig.RepeatEveryLayers, 1, 20);
        Int("repeatbudget", "Repeat budget", "Budget of a repeat purchase. 0 = same as the main budget.", ModConfig.RepeatBudget, 0, 1000000);

        // Row index and enum value are converted into each other directly, so the choice order
        // must follow the enum's numeric values.
        Dropdown("provider", "Starting items from", "Only with Starter Kits 1.2.0 or newer installed: which mod gives the starting items.", ModConfig.ItemProvider, new[]
        {
            new ModDropdownChoice("casprepared", Tab),
            new ModDropdownChoice("starterkits", "Starter Kits")
        });
        Bool("skphysical", "Starter Kits traits and body", "Only with Starter Kits 1.2.0 or newer: let it apply traits, body and skills while CasPrepared gives the items.", ModConfig.AllowStarterKitsPhysical);
    }

    private static void Bool(string key, string label, string description, ConfigEntry<bool> entry, bool lockable = true)
    {
        // The row starts at the entry's current value; lockable is true unless the caller says
        // otherwise.
        string id = Prefix + key;
        Add(ModOptionDefinition.Bool(id, label, description, Tab, entry.Value, v => FromMenu(id, entry, v, lockable)), id, entry);
    }

    private static void Int(string key, string label, string description, ConfigEntry<int> entry, int min, int max)
    {
        string id = Prefix + key;
        // The start value is clamped to the row's range so an out-of-range config value still
        // shows. The entry itself changes only when the menu reports a change.
        Add(ModOptionDefinition.Int(id, label, description, Tab, Mathf.Clamp(entry.Value, min, max), min, max, v => FromMenu(id, entry, v, true)), id, entry);
    }

    // A float setting the menu shows as a whole number of tiles.
    private static void IntFromFloat(string key, string label, string description, ConfigEntry<float> entry, int min, int max)
    {
        // Registered directly, because the row holds an int while the entry holds a float. A
        // config value of 12.6 shows as 13, and a menu value of 13 is written back as 13.0.
        string id = Prefix + key;
        ModOptionsRegistry.Register(ModOptionDefinition.Int(id, label, description, Tab, Mathf.Clamp(Mathf.RoundToInt(entry.Value), min, max), min, max,
            v => FromMenu(id, entry, v, true, Mathf.RoundToInt(entry.Value))).LocalOnly());
        entry.SettingChanged += (_, _) => ToMenu(id, Mathf.RoundToInt(entry.Value));
    }

    private static void Float(string key, string label, string description, ConfigEntry<float> entry, float min, float max, Func<float, string> format)
    {
        // Rounding happens before FromMenu compares. With the entry at 1.25, a slider value of
        // 1.2549 rounds to 1.25 and leaves the entry alone.
        string id = Prefix + key;
        // Rounded to two decimals.
        Add(ModOptionDefinition.Float(id, label, description, Tab, Mathf.Clamp(entry.Value, min, max), min, max,
            v => FromMenu(id, entry, (float) Math.Round(v, 2), true), format), id, entry);
    }

    private static void Key(string key, string label, string description, ConfigEntry<KeyCode> entry)
    {
        string id = Prefix + key;
        // The key row is never locked.
        Add(ModOptionDefinition.Keybind(id, label, description, Tab, entry.Value, v => FromMenu(id, entry, v, false)), id, entry);
    }

    private static void Dropdown<TEnum>(string key, string label, string description, ConfigEntry<TEnum> entry, ModDropdownChoice[] choices, bool lockable = true) where TEnum : struct, Enum
    {
        string id = Prefix + key;
        // The index clamp keeps an enum value outside the choices from pointing past the list: a
        // value of 7 with four choices shows as the last choice.
        ModOptionDefinition definition = ModOptionDefinition.Dropdown(id, label, description, Tab,
            Mathf.Clamp(Convert.ToInt32(entry.Value), 0, choices.Length - 1), choices, v => FromMenu(id, entry, (TEnum) Enum.ToObject(typeof(TEnum), v), lockable, Convert.ToInt32(entry.Value)));
        ModOptionsRegistry.Register(definition.LocalOnly());
        entry.SettingChanged += (_, _) => ToMenu(id, Convert.ToInt32(entry.Value));
    }

    /// <summary>
    /// Registers the row as local-only. Any later change to the entry, from any source, then flows
    /// back into the row.
    /// </summary>
    private static void Add<T>(ModOptionDefinition definition, string id, ConfigEntry<T> entry)
    {
        CUCoreLib.Registries.ModOptionsRegistry.Register(definition.LocalOnly());
        entry.SettingChanged += (_, _) => ToMenu(id, entry.Value);
    }

    // rowValue is the entry's value as the row holds it, for rows that hold another type.
    private static void FromMenu<T>(string id, ConfigEntry<T> entry, T value, bool lockable, object rowValue = null)
    {
        // Ignores calls made while ToMenu sets a row, and menu reports that already match the
        // entry.
        if (_syncing || Equals(entry.Value, value)) return;

        // Only lockable rows consult the lock; a non-null reason refuses the change.
        string locked = lockable ? LoadoutCommands.MenuLockReason() : null;
        if (locked != null)
        {
            // Puts the row back to the entry's value. This is not blocked, because _syncing is
            // false here.
            ToMenu(id, rowValue ?? entry.Value);
            Alert(locked);
            return;
        }

        // The flag stays set while the entry is written, so the SettingChanged it raises does not
        // push back into the row that just changed.
        _syncing = true;
        try { entry.Value = value; }
        finally { _syncing = false; }
    }

    private static void ToMenu(string id, object value)
    {
        // Skips while FromMenu is writing. It sets the flag itself so the row's own change
        // callback returns at once.
        if (_syncing) return;
        _syncing = true;
        try
        {
            Setting setting = Settings.Get<Setting>(id);
            // An id without a row is ignored; the finally block still clears the flag.
            if (setting == null) return;
            setting.SetValue(value);
            // The menu settings are saved on each pushed change.
            Settings.SaveSettings();
        }
        catch (Exception error) { Plugin.Logger.LogWarning("Could not update settings menu row " + id + ": " + error.Message); }
        finally { _syncing = false; }
    }

    private static void Alert(string text)
    {
        // Each target is used only when its instance exists.
        if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(text, false);
        if (ConsoleScript.instance != null) ConsoleScript.instance.LogToConsole("[CasPrepared] " + text);
    }
}
