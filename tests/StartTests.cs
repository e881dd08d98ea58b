using System.Linq;
using Torch;
using Xunit;

namespace TebexPlus.Tests;

public class StartTests
{
    [Fact]
    public void InitLoadsProductsAndServerIdAndTheSessionFillsThePlayerCache()
    {
        // Recorded before Start so the session's load puts it into the player cache.
        TestHost.Store.RecordPurchase(301, 2);

        TestHost.Start();

        Assert.True(PluginMain.IsApiOk);
        Assert.Equal(["Starter Pack", "Supporter", "Elite"], PluginMain.ProductDataCache.Select(p => p.ProductName));
        Assert.Equal(42, PluginMain.ServerInfo.ServerId);
        Assert.Equal(2, PluginMain.PlayerDataCache[301].PurchasedProducts.Single().ProductId);
    }

    [Fact]
    public void AWrongKeyFailsTheConnectionAndLoadsNoProducts()
    {
        TestHost.Start("wrong-key");

        Assert.Contains("API Connection failed! Please notify velmetia on the Torch Discord!", TestHost.Log.Logs);
        Assert.False(PluginMain.IsApiOk);
        Assert.Empty(PluginMain.ProductDataCache);
    }

    [Fact]
    public void WithTheWhitelistOnOnlyBuyersOfAWhitelistPerkAreAdded()
    {
        TestHost.Store.RecordPurchase(311, 1);
        TestHost.Store.RecordPurchase(312, 2);
        var whitelisted = TestHost.Perk(1, "Starter Pack");
        whitelisted.GrantsWhitelist = true;

        TestHost.Start(whitelist: true, perks: [whitelisted, TestHost.Perk(2, "Supporter")]);

        Assert.Contains(311UL, TorchBase.Instance.Config.Whitelist);
        Assert.DoesNotContain(312UL, TorchBase.Instance.Config.Whitelist);
    }

    [Fact]
    public void APlayerWhoJoinsHavingBoughtNothingGetsAnEmptyEntry()
    {
        var host = TestHost.Start();
        // The assertion reads the dictionary held before the join, so the join must add to it
        // rather than replace it.
        var cacheAtJoin = PluginMain.PlayerDataCache;

        host.Join(321);

        Assert.Empty(cacheAtJoin[321].PurchasedProducts);
    }
}
