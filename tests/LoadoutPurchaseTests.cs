/*
 * Covers a purchase from start to end: menu clicks and SPAWN, the delivered crate, the report, the
 * refusal of a second buy, and refusals over budget. Also covers each reason the loadout window
 * closes, repeat purchases every N layers, a save restored into a new run, the quickstart crate
 * and random item condition. Tests play frames so the host and client exchange can finish, then
 * read the newest crate, Engine.Output or Engine.Screen.
 */
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace CasPrepared.Tests
{
    public class LoadoutPurchaseTests
    {
        /// <summary>
        /// Takes the last Container that FindObjectsOfType returns, used here as the delivered
        /// crate.
        /// </summary>
        private static Container LastCrate() => Object.FindObjectsOfType<Container>().Last();

        /// <summary>
        /// Runs as host and as client, so the same flow is checked on both sides of the exchange.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BoughtItemsLandInTheCrateAndASecondBuyIsRefused(bool client)
        {
            Game.Run(client);
            // The count before buying is the index of the report this purchase adds.
            int reports = LoadoutReport.Count;
            Game.Click("Bandage");
            Game.Click("Pistol ammo");
            Game.Click("SPAWN");
            Game.Frames(600);
            Assert.Equal(new[] { "bandage", "pistolammo" }, LastCrate().items.Select(i => i.Name));
            Assert.Equal(reports + 1, LoadoutReport.Count);
            // A bandage plus pistol ammo comes to 60 at the prices in use.
            Assert.Contains("\"cost\":60", LoadoutReport.At(reports));

            Engine.Output.Clear();
            Game.Console.Submit("casprep menu");
            // A second request for the menu in the same campaign is refused with an alert.
            Assert.Contains("[alert] Loadout already taken this campaign.", Engine.Output);
        }

        [Fact]
        public void HostRefusesAnOrderOverTheBudgetWithItsCost()
        {
            Game.Run();
            // Buy skips the menu: a medkit at 120 is over the default budget of 100, and one frame
            // is enough for the refusal to appear.
            LoadoutClient.Buy(new Dictionary<string, int> { ["medkit"] = 1 });
            Game.Frames(1);
            Assert.Contains("Loadout costs 120, budget is 100.", Engine.Screen.Select(l => l.Trim()));
            // Nothing was bought, so the menu stays available.
            Assert.True(LoadoutClient.IsAvailable);
        }

        /// <summary>
        /// Each row sets up one closing condition: x = 101 from spawn, a dead body, biome depth 1,
        /// or a 1-second window, each given 200 frames.
        /// </summary>
        [Theory]
        [InlineData("moved too far from spawn")]
        [InlineData("died")]
        [InlineData("went to another layer")]
        [InlineData("time ran out")]
        public void WindowClosesWhen(string reason)
        {
            var player = Game.Run();
            Engine.Output.Clear();
            if (reason == "moved too far from spawn") player.body.transform.position = new Vector3(101, 0, 0);
            if (reason == "died") player.body.alive = false;
            if (reason == "went to another layer") WorldGeneration.world.biomeDepth = 1;
            if (reason == "time ran out") ModConfig.WindowSeconds.Value = 1;
            Game.Frames(200);
            // The close message ends with ": " and then the reason and a full stop.
            Assert.Contains(Engine.Output, l => l.Contains("Loadout window closed for") && l.EndsWith($": {reason}."));
        }

        [Fact]
        public void WindowOpenedOnANewLayerBeforeTheNextTickStaysOpen()
        {
            var player = Game.Run();
            ModConfig.RepeatEnabled.Value = true;
            ModConfig.RepeatEveryLayers.Value = 1;
            Game.Click("Bandage");
            Game.Click("SPAWN");
            // The layer changes while the world is still generating, and nothing is sent for 60
            // frames.
            WorldGeneration.world.generatingWorld = true;
            WorldGeneration.world.biomeDepth = 1;
            Game.Frames(60);
            WorldGeneration.world.generatingWorld = false;
            Engine.Output.Clear();
            // Sends the client's ready status straight to the server, as if it came from the
            // player.
            LoadoutServer.HandleLocal("casprepared.v3.status", player.playerId.id, new Newtonsoft.Json.Linq.JObject { ["ready"] = true });
            Game.Frames(60);
            Assert.Contains(Engine.Output, l => l.Contains("(repeat purchase)"));
            // The repeat window opened for the new layer must not be closed by the change of
            // layer.
            Assert.DoesNotContain(Engine.Output, l => l.Contains("Loadout window closed for"));
        }

        [Fact]
        public void SavedRecordKeepsTheLoadoutTakenAfterLoading()
        {
            Game.Run();
            Game.Click("Bandage");
            Game.Click("SPAWN");
            // The snapshot is taken after the purchase and restored into a fresh run before any
            // frame plays.
            var save = SaveRegistry.CaptureAll();
            Game.Run(frames: 0);
            SaveRegistry.RestoreAll(save);
            Game.Frames(600);
            Assert.Equal("used", LoadoutClient.State);
        }

        [Fact]
        public void RepeatPurchaseOpensEveryNLayers()
        {
            Game.Run();
            ModConfig.RepeatEnabled.Value = true;
            ModConfig.RepeatEveryLayers.Value = 2;
            Game.Click("Bandage");
            Game.Click("SPAWN");
            // Every 2 layers: depth 1 keeps the state "used", and depth 2 reopens the menu as a
            // repeat.
            WorldGeneration.world.biomeDepth = 1;
            Game.Frames(600);
            Assert.Equal("used", LoadoutClient.State);
            WorldGeneration.world.biomeDepth = 2;
            Game.Frames(600);
            Assert.True(LoadoutClient.IsAvailable && LoadoutClient.IsRepeat);
        }

        [Fact]
        public void QuickstartRunGetsARandomCrateInsteadOfTheMenu()
        {
            Game.Run(frames: 0);
            // A start depth equal to the current depth of 3 is treated as a quickstart: a crate
            // with items is delivered and no menu is offered.
            WorldGeneration.world.debugStartDepth = WorldGeneration.world.biomeDepth = 3;
            Game.Frames(1000);
            Assert.Equal("used", LoadoutClient.State);
            Assert.NotEmpty(LastCrate().items);
        }

        [Fact]
        public void RandomConditionRollsEachItemWithinTheRange()
        {
            Game.Run();
            ModConfig.RandomCondition.Value = true;
            // Minimum and maximum both at 40 percent leave only 0.4 as a result, checked to 3
            // decimals.
            ModConfig.ConditionMinPercent.Value = ModConfig.ConditionMaxPercent.Value = 40;
            Game.Click("Bandage");
            Game.Click("SPAWN");
            Game.Frames(600);
            Assert.Equal(0.4f, LastCrate().items.Single().condition, 3);
        }
    }
}
