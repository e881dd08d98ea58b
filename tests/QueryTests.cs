/*
 * Checks the plugin's store queries: the PB multiplier taken from a player's purchases, refreshing
 * single cache entries, and the bulk and generic queries. In each case a wrong or empty key makes
 * the plugin fall back to nothing or to the default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TebexPlus.Types;
using TebexPlus.WebAPI;
using Xunit;

namespace TebexPlus.Tests;

public class QueryTests
{
    [Fact]
    public void TheMultiplierIsTheHighestBoughtOr1()
    {
        TestHost.Store.RecordPurchase(601, 2);
        TestHost.Store.RecordPurchase(601, 3);
        TestHost.Store.RecordPurchase(602, 1);
        TestHost.Start();

        // Player 601's purchases of products 2 and 3 are expected to give 2. Product 1 gives 1,
        // the same as a player who bought nothing.
        Assert.Equal(2, PluginMain.TryGetPBMultiplierExternal(601));
        Assert.Equal(1, PluginMain.TryGetPBMultiplierExternal(602));
        Assert.Equal(1, PluginMain.TryGetPBMultiplierExternal(603));

        TestHost.Start(apiKey: "");
        Assert.Equal(1, PluginMain.TryGetPBMultiplierExternal(601));
    }

    [Fact]
    public void ARefreshPutsABuyerIntoTheCacheAndTakesOutAPlayerWhoBoughtNothing()
    {
        TestHost.Start();
        // The purchase is recorded after the start, so only the refresh below can bring it into
        // the cache.
        TestHost.Store.RecordPurchase(611, 1);
        // This seeds an entry for a player with no purchases, so the refresh can be seen removing
        // it.
        PluginMain.PlayerDataCache[612] = new PlayerData(612);

        new PlayerData(611).RefreshCacheEntry();
        new PlayerData(612).RefreshCacheEntry();

        // The refreshes finish in the background, so the test waits for both changes.
        TestHost.WaitUntil(() => PluginMain.PlayerDataCache.ContainsKey(611) && !PluginMain.PlayerDataCache.ContainsKey(612));
        Assert.Equal(1, PluginMain.PlayerDataCache[611].PurchasedProducts.Single().ProductId);
    }

    [Fact]
    public async Task AllPlayerDataAndQueryApiAnswerFromTheStoreAndAWrongKeyGivesNothing()
    {
        var host = TestHost.Start();
        TestHost.Store.RecordPurchase(621, 3);

        Assert.Contains(await Query.GetAllPlayerData(), p => p.SteamId == 621);
        Assert.Equal(3, (await Query.QueryApi<List<ProductData>>("/query/products")).Count);
        host.Plugin.Config.ApiKey = "wrong-key";
        Assert.Null(await Query.QueryApi<List<ProductData>>("/query/products"));
    }
}
