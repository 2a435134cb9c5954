/*
 * Exercises LoadoutInterop, the API other mods call, along with the Daily Seeds hook, through the
 * shared Game helper. A stub DailySeeds namespace declares just enough of that plug-in for
 * DailySeedsLink to find it: a BepInPlugin class that Game.Start adds to a GameObject, and a
 * static flag. All state here is static and survives between tests, so each test puts back what it
 * changes: run rules, the seeded flag, a locale text.
 */
using CasPrepared.Interop;
using CUCoreLib.Registries;
using Together;
using Xunit;

namespace DailySeeds
{
    /// <summary>The optional Daily Seeds plug-in, as far as DailySeedsLink reads it.</summary>
    [BepInEx.BepInPlugin("dailyseeds.cu", "Daily Seeds", "1.0.0")]
    public class DailySeedsPlugin : BepInEx.BaseUnityPlugin { }

    /// <summary>
    /// Stub API whose SeededRunActive flag the seeded-run test turns on and back off.
    /// </summary>
    public static class DailySeedsApi
    {
        public static bool SeededRunActive { get; set; }
    }
}

namespace CasPrepared.Tests
{
    // Called as another mod calls CasPrepared.
    public class InteropTests
    {
        /// <summary>
        /// Each row pairs rule JSON with the expected refusal text; null means the rules are
        /// accepted. The last row has no version field and is reported as version 0.
        /// </summary>
        [Theory]
        [InlineData("{\"version\":1,\"budget\":250,\"prices\":{\"medkit\":10}}", null)]
        [InlineData("{\"version\":1,\"budget\":-5}", "rule 'budget' must be in the range of the CasPrepared setting")]
        [InlineData("{\"version\":1,\"maxPerItem\":51}", "rule 'maxPerItem' must be between 1 and 50")]
        [InlineData("{\"version\":1,\"prices\":{\"nothing\":3}}", "unknown item 'nothing'")]
        [InlineData("{\"version\":1,\"allowOnly\":true}", "allowOnly needs at least one item in prices")]
        [InlineData("{\"version\":1,\"colour\":2}", "unknown rule 'colour'")]
        [InlineData("{\"budget\":5}", "rules version 0 is not supported (expected 1)")]
        public void RunRulesAreCheckedFieldByField(string json, string error)
        {
            // Zero frames: the run exists, but the menu has not been offered when the rules are
            // set.
            Game.Run(frames: 0);
            // SetRunRules is expected to return true exactly when it leaves refused null.
            Assert.Equal(error == null, LoadoutInterop.SetRunRules(json, out string refused));
            Assert.Equal(error, refused);
            if (error == null)
            {
                // The rule's 250 wins over the Budget setting while rules are active; that
                // setting's default is 100.
                Assert.Equal(250, RunRules.Get(ModConfig.Budget));
                Assert.True(RunRules.Items.TryGetPrice("medkit", out float price) && price == 10);
                // Active run rules make the settings lock report the rules reason.
                Assert.Equal(LoadoutCommands.ConfigLockReason(), Text.SettingsLockedRules);
            }
            // Clears the rules so later tests see only the settings.
            LoadoutInterop.ClearRunRules();
        }

        [Fact]
        public void ReportsAreReadBackByIndex()
        {
            Game.Run();
            Game.Click("Bandage");
            Game.Click("SPAWN");
            // DeliveredCount - 1 is the newest report, which must equal LastDeliveredJson.
            int last = LoadoutInterop.DeliveredCount - 1;
            Assert.Equal(LoadoutInterop.LastDeliveredJson, LoadoutInterop.DeliveredJson(last));
            Assert.Contains("\"items\":[{\"id\":\"bandage\",\"count\":1", LoadoutInterop.DeliveredJson(last));
            // One past the newest index yields null rather than throwing.
            Assert.Null(LoadoutInterop.DeliveredJson(last + 1));
        }

        [Fact]
        public void ItemProviderFollowsTheNetworkRole()
        {
            Game.Start();
            // With the network off before any run starts, no provider is chosen yet.
            Net.IsRunning = false;
            Assert.Equal(LoadoutInterop.ProviderNone, LoadoutInterop.ItemProvider);
            // As a client with no frames played, the provider is still pending; 400 frames settle
            // it on CasPrepared.
            Game.Run(client: true, frames: 0);
            Assert.Equal(LoadoutInterop.ProviderPending, LoadoutInterop.ItemProvider);
            Game.Frames(400);
            Assert.Equal(LoadoutInterop.ProviderCasPrepared, LoadoutInterop.ItemProvider);
            // True because Game.Start puts a Starter Kits entry in the chainloader table.
            Assert.True(LoadoutInterop.StarterKitsInstalled);
        }

        [Fact]
        public void ASeededDailySeedsRunLocksTheSettingsToTheDefaults()
        {
            Game.Run();
            Assert.False(RunRules.Active);
            DailySeeds.DailySeedsApi.SeededRunActive = true;
            // The seeded flag alone, with no run rules, locks the casprep settings; index 0 is the
            // first printed line.
            Assert.Equal(Text.SettingsLockedRules, Game.Type("casprep budget 5")[0]);
            DailySeeds.DailySeedsApi.SeededRunActive = false;
        }

        [Fact]
        public void TextsAreRegisteredUnderThePlugInAndFollowATranslation()
        {
            Game.Start();
            // The key's owner is recorded as the plug-in's id.
            Assert.Equal("com.casprepared.loadout", LocaleRegistry.Owners["other.casprepared.msg.taken"]);
            LocaleRegistry.Texts["other.casprepared.msg.taken"] = "Schon genommen.";
            // Text.AlreadyTaken picks up the overwritten registry entry, so it reads the registry
            // each time; the next line restores the English text.
            Assert.Equal("Schon genommen.", Text.AlreadyTaken);
            LocaleRegistry.Texts["other.casprepared.msg.taken"] = "Loadout already taken.";
        }
    }
}
