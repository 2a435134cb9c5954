/*
 * Checks that LoadoutOrder.Build refuses an empty selection with "Nothing selected." and returns
 * an empty order.
 */
using System.Collections.Generic;
using CasPrepared;
using Xunit;

public class LoadoutOrderTests
{
    public LoadoutOrderTests() => CasPrepared.Tests.Game.Start();

    [Fact]
    public void EmptyOrderIsRefused()
    {
        Assert.Equal("Nothing selected.", LoadoutOrder.Build(new Dictionary<string, int>(), 100, out var order, out long cost, out int total));
        Assert.Empty(order);
    }
}
