/*
 * Checks the casprep console command: value parsing and the messages for refusals, the settings
 * lock during a run, item rules kept on disk, reset and giveloadout under the cheat rules, the
 * provider switch, Tab completion and the fx preview. xUnit builds a new instance for every test,
 * so the constructor starts the game once, turns the network off and resets all settings before
 * each test. Most asserts compare the first line Game.Type returns.
 */
using System.IO;
using CasPrepared.Interop;
using Together;
using Xunit;

namespace CasPrepared.Tests
{
    public class LoadoutCommandsTests
    {
        /// <summary>
        /// Runs before every test, so each test starts from the default settings with the network
        /// off.
        /// </summary>
        public LoadoutCommandsTests()
        {
            Game.Start();
            Net.IsRunning = false;
            Game.ResetSettings();
        }

        /// <summary>
        /// "no" counts as off, "off" gives a window of 0 seconds, "1,5" parses as 1.5, "sk" is
        /// accepted for StarterKits, and prices must lie from 0 to 1000000.
        /// </summary>
        [Theory]
        [InlineData("casprep enable no", "Loadout menu: OFF")]
        [InlineData("casprep enable maybe", "\"maybe\" is not on/off.")]
        [InlineData("casprep window off", "Window seconds: 0")]
        [InlineData("casprep mult 1,5", "Price multiplier: 1.5")]
        [InlineData("casprep budget abc", "\"abc\" is not a valid integer.")]
        [InlineData("casprep provider sk", "Item provider: StarterKits")]
        [InlineData("casprep setprice medkit", "Usage: casprep setprice <item> <price>")]
        [InlineData("casprep setprice nothing 5", "Unknown item 'nothing'. Type the start of its id and press Tab.")]
        [InlineData("casprep setprice medkit -3", "\"-3\" is not a valid price (0 - 1000000).")]
        [InlineData("casprep bogus", "Unknown command 'bogus'. Type: casprep help")]
        public void ValuesAreParsedOrRefusedWithTheirMessage(string line, string answer)
            => Assert.Equal(answer, Game.Type(line)[0]);

        [Fact]
        public void SettingsAreLockedInARunUntilCheatsAreOnAndForClients()
        {
            // Game.Run turns sv_cheats off, so the host's budget change is refused and Budget
            // keeps its default of 100.
            Game.Run();
            Assert.Equal(Text.SettingsLockedCampaign, Game.Type("casprep budget 5")[0]);
            Assert.Equal(100, ModConfig.Budget.Value);
            Game.Type("sv_cheats 1");
            Assert.Equal("Budget: 5", Game.Type("casprep budget 5")[0]);
            // A client run is refused as host-only, whatever the cheat rules say.
            Game.Run(client: true);
            Assert.Equal("Host only.", Game.Type("casprep budget 6")[0]);
        }

        [Fact]
        public void ItemRulesAreSavedAndReadBack()
        {
            Game.Type("casprep setprice medkit 80");
            Game.Type("casprep ban pistol");
            Game.Type("casprep additem keycard");
            // Empties the rules in memory, so that Load can only get them back from the file the
            // commands wrote.
            ItemRulesStore.Local.ReplaceWith(null);
            ItemRulesStore.Load();
            Assert.True(ItemRulesStore.Local.TryGetPrice("medkit", out float price) && price == 80);
            Assert.True(ItemRulesStore.Local.IsHidden("pistol"));
            Assert.Contains("keycard", ItemRulesStore.Local.Added);
            Assert.Contains("  Keycard (keycard)", Game.Type("casprep items"));
            // Clears the rules and saves the empty set so later tests do not inherit them.
            ItemRulesStore.Local.ReplaceWith(null);
            ItemRulesStore.Save();
        }

        [Fact]
        public void ResetByNameAndGiveloadoutFollowTheCheatRules()
        {
            Game.Run();
            Game.Click("Bandage");
            Game.Click("SPAWN");
            // giveloadout is refused while sv_cheats is off.
            Assert.Equal("Server rule 'sv_cheats' is disabled.", Game.Type("casprep giveloadout")[0]);
            Game.Type("sv_cheats 1");
            // With cheats on, resetting the host's record removes the one purchase; 300 frames
            // later the menu is offered again.
            Assert.Equal("Reset 1 record(s) for 'host'.", Game.Type("casprep reset host")[0]);
            Game.Frames(300);
            Assert.True(LoadoutClient.IsAvailable);
            Game.Run(client: true);
            // On a client, AllowClientCheatCommands is still off after Game.Run, so giveloadout is
            // refused by that rule.
            Game.Type("sv_cheats 1");
            Assert.Equal("Server rule 'AllowClientCheatCommands' is disabled.", Game.Type("casprep giveloadout")[0]);
        }

        [Fact]
        public void StarterKitsAsProviderKeepsTheMenuShut()
        {
            // Zero frames lets the provider switch happen before the menu would be offered.
            Game.Run(frames: 0);
            Game.Type("sv_cheats 1");
            Game.Type("casprep provider starterkits");
            Game.Frames(400);
            Assert.Equal(LoadoutInterop.ProviderStarterKits, LoadoutInterop.ItemProvider);
            // With Starter Kits as the provider, CasPrepared never offers its menu.
            Assert.False(LoadoutClient.IsAvailable);
        }

        /// <summary>
        /// Tab fills in "medkit" from the partial "me" using the setprice item hints.
        /// </summary>
        [Fact]
        public void TabCompletesTheSubcommandsValueFromItsHints()
            => Assert.Equal("casprep setprice medkit", Game.Console.Tab("casprep setprice me"));

        [Fact]
        public void FxPlaysTheDeliveryOnlyWithCheats()
        {
            Game.Run();
            // The delivery preview needs sv_cheats, like giveloadout.
            Assert.Equal("Server rule 'sv_cheats' is disabled.", Game.Type("casprep fx")[0]);
            Game.Type("sv_cheats 1");
            Assert.Equal("Delivery preview.", Game.Type("casprep fx")[0]);
        }
    }
}
