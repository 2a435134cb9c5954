using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using CasPrepared;
using Xunit;

public class LoadoutOrderTests
{
    public LoadoutOrderTests() => ModConfig.Init(new ConfigFile(Path.GetTempFileName(), false));

    [Fact]
    public void EmptyOrderIsRefused()
    {
        Assert.Equal("Nothing selected.", LoadoutOrder.Build(new Dictionary<string, int>(), 100, out var order, out long cost, out int total));
        Assert.Empty(order);
    }
}
