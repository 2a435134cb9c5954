/*
 * Drives the game through clicks, typed text and key presses to check the rule editor, the rules
 * library, loadout presets and the settings menu. Each test asserts on what the screen shows, on
 * the in-memory stores and on the files those stores write. The first two tests begin from
 * OpenEditor, the preset test needs only a run, and the settings test starts the game without one.
 * Tests that change rules clear them and save at the end, so later tests begin from empty rules.
 */
using System.IO;
using System.Linq;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace CasPrepared.Tests
{
    public class EditorAndMenusTests
    {
        // The host with cheats on, its loadout taken, so the menu key opens the rule editor.
        private static void OpenEditor()
        {
            Game.Run();
            Game.Type("sv_cheats 1");
            Game.Click("Bandage");
            Game.Click("SPAWN");
            Engine.PressKey(KeyCode.F6);
            Engine.Frame();
        }

        [Fact]
        public void RuleEditorSetsAPriceRefusesABadOneAndHidesAllOnlyOnASecondClick()
        {
            OpenEditor();
            Game.Click("Medkit");
            // "9x" is not a number, so SET must refuse it and show the allowed range instead of
            // saving.
            Game.Enter("casprep_rule_price", "9x");
            Game.Click("SET");
            Assert.True(Game.Shows("Price: 0 to 1000000."));
            Game.Enter("casprep_rule_price", "75");
            Game.Click("SET");
            // The file holds the price as a float, so 75 is written as 75.0.
            Assert.Contains("\"medkit\": 75.0", File.ReadAllText(ItemRulesStore.FilePath));
            // The add icon of another, unlisted item leaves the price field of the last one alone.
            Game.Click("Not sold");
            Game.ClickIcon("[Not sold]", 1);
            Assert.True(ItemRulesStore.Local.IsAdded("keycard") && !ItemRulesStore.Local.TryGetPrice("keycard", out _));

            // A single click leaves HIDE ALL off. After 200 frames the next click still leaves it
            // off, so the earlier click no longer counts, and only a second, prompt click sets it.
            Game.Click("HIDE ALL");
            Assert.False(ItemRulesStore.Local.HideAll);
            Game.Frames(200);
            Game.Click("HIDE ALL");
            Assert.False(ItemRulesStore.Local.HideAll);
            Game.Click("HIDE ALL");
            Assert.True(ItemRulesStore.Local.HideAll);
            // Clearing and saving keeps this test's price and hide-all out of the tests that
            // follow.
            ItemRulesStore.Local.ReplaceWith(null);
            ItemRulesStore.Save();
        }

        [Fact]
        public void RulesLibraryExportsListsWhatParsesAndLoadsOrDeletesOnASecondClick()
        {
            OpenEditor();
            Directory.CreateDirectory(RulesLibrary.Folder);
            // An unparsable file in the library folder must not be listed, which the check after
            // the export confirms.
            File.WriteAllText(Path.Combine(RulesLibrary.Folder, "broken.json"), "{ not json");
            Game.Click("Medkit");
            Game.Enter("casprep_rule_price", "75");
            Game.Click("SET");
            Game.Click("IMPORT / EXPORT >");
            Game.Enter("casprep_list_name", "cheap medkit");
            // The icon beside the name field exports the current rules under that name.
            Game.ClickIcon("casprep_list_name");
            Assert.True(File.Exists(Path.Combine(RulesLibrary.Folder, "cheap medkit.json")));
            Assert.False(Game.Shows("broken"));

            // Raising the price to 90 after the export lets the load below be seen bringing back
            // 75.
            Game.Enter("casprep_rule_price", "90");
            Game.Click("SET");
            Game.Click("cheap medkit");
            // Icon 0 loads and icon 1 deletes, and each acts only on a second click.
            Game.ClickIcon("cheap medkit", 0);
            Assert.True(Game.Shows("Click again to replace the current rules with 'cheap medkit'."));
            Game.ClickIcon("cheap medkit", 0);
            Assert.True(ItemRulesStore.Local.TryGetPrice("medkit", out float price) && price == 75);

            Game.ClickIcon("cheap medkit", 1);
            Game.ClickIcon("cheap medkit", 1);
            Assert.False(File.Exists(Path.Combine(RulesLibrary.Folder, "cheap medkit.json")));
            ItemRulesStore.Local.ReplaceWith(null);
            ItemRulesStore.Save();
        }

        [Fact]
        public void PresetsAreSavedLoadedAndDeletedOnDisk()
        {
            Game.Run();
            Game.Click("Bandage");
            Game.Click("Pistol ammo");
            Game.Click("PRESETS >");
            // The stored name has its outer spaces trimmed and inner runs collapsed, as the lookup
            // of "two items" shows.
            Game.Enter("casprep_preset_name", "  two   items ");
            Game.ClickIcon("casprep_preset_name");
            // CLEAR empties the selection, so the count of 2 can only come from loading the
            // preset.
            Game.Click("CLEAR");
            Game.Click("two items");
            Game.ClickIcon("two items", 0);
            Assert.Equal(2, LoadoutUI.SelectionSnapshot().Count);
            Assert.Contains("\"name\": \"two items\"", File.ReadAllText(PresetStore.FilePath));

            Game.ClickIcon("two items", 2);
            Assert.NotNull(PresetStore.Find("two items"));
            Game.ClickIcon("two items", 2);
            Assert.Null(PresetStore.Find("two items"));
            Assert.DoesNotContain("two items", File.ReadAllText(PresetStore.FilePath));
            // A name of only whitespace is refused with the need-name text.
            Assert.Equal(Text.PresetNeedName, PresetStore.Save(" \t", LoadoutUI.SelectionSnapshot()));
        }

        [Fact]
        public void SettingsMenuRowsFollowTheConfigAndALockedRowGoesBack()
        {
            Game.Start();
            Together.Net.IsRunning = false;
            Game.ResetSettings();
            Engine.PressKey(KeyCode.Escape);
            Game.Enter("casprepared.budget", "250");
            Assert.Equal(250, ModConfig.Budget.Value);
            // Setting the config directly and drawing a frame checks that the menu row follows the
            // config.
            ModConfig.WindowSeconds.Value = 60;
            Engine.Frame();
            Assert.True(Game.Shows("field casprepared.window {60}"));

            // Once a campaign run starts, the budget row is locked, so typing 40 keeps 250,
            // redraws the row and raises an alert.
            GameContent.StartRun(false);
            Engine.Output.Clear();
            Game.Enter("casprepared.budget", "40");
            Assert.Equal(250, ModConfig.Budget.Value);
            Assert.True(Game.Shows("field casprepared.budget {250}"));
            Assert.Contains("[alert] " + Text.SettingsLockedCampaign, Engine.Output);
            Engine.PressKey(KeyCode.Escape);
            Engine.Frame();
        }
    }
}
