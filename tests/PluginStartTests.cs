/*
 * Checks that starting the plug-in registers the casprep command, and that its help lists
 * giveloadout and setprice.
 */
using UnityEngine;
using Xunit;

namespace CasPrepared.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void AwakeRegistersCasprepAndHelpListsItsCommands()
        {
            Game.Start();
            Engine.Output.Clear();
            Game.Console.Submit("casprep help");
            Assert.Contains(Engine.Output, l => l.Contains("giveloadout"));
            Assert.Contains(Engine.Output, l => l.Contains("setprice"));
        }
    }
}
