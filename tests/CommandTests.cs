using System;
using System.Linq;
using System.Threading.Tasks;
using Example;
using Xunit;

namespace TebexPlus.Tests;

public class CommandTests
{
    /// <summary>
    /// This is the default reward for a perk. Its amount is drawn between 10 and 20, which is the
    /// range the claim test checks in the inventory.
    /// </summary>
    private static readonly Reward SteelPlates = new() { ItemName = "SteelPlate", ItemType = ItemType.Component, MinAmount = 10, MaxAmount = 20 };

    /// <summary>A host where the player bought the product, with a perk for it, and has joined.</summary>
    private static ExampleHost Bought(ulong steamId, PerkReward perk, bool admin = false)
    {
        // The purchase goes to the store before the host starts and the player joins, so it is
        // already there when the plugin loads that player's data.
        TestHost.Store.RecordPurchase(steamId, perk.Product.ProductId);
        var host = TestHost.Start(perks: perk);
        host.Join(steamId, admin);
        return host;
    }

    /// <summary>
    /// This builds a perk for product 1 with a cooldown of the given hours (12 by default). When no
    /// rewards are passed it falls back to SteelPlates.
    /// </summary>
    private static PerkReward Starter(int hours = 12, params Reward[] rewards)
    {
        var perk = TestHost.Perk(1, "Starter", rewards.Length == 0 ? [SteelPlates] : rewards);
        perk.TimeRestriction.Hour = hours;
        return perk;
    }

    /// <summary>
    /// This moves the cached first purchase's last claim back by the given hours plus one minute,
    /// so that whole periods have surely passed. For 12 hours that is now minus 43,260 seconds.
    /// Only the plugin's cache changes; the store's copy stays as it is.
    /// </summary>
    private static void ClaimedHoursAgo(ulong steamId, int hours) =>
        PluginMain.PlayerDataCache[steamId].PurchasedProducts[0].LastClaimed = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - hours * 3600 - 60;

    [Fact]
    public void PerksListShowsTheCallersPerksAndFromTheConsoleTheNamedPlayers()
    {
        var host = Bought(401, Starter());

        Assert.Equal("Perks you have access to:\nstarter pack\n - Time until next claim: Available to claim now\n\n", host.Say("401 !perks list"));
        Assert.StartsWith("Perks you have access to:\nstarter pack", host.Say("!perks list 401"));
        // From the console with no player named, the command gives no output.
        Assert.Empty(host.Run("!perks list"));
    }

    [Fact]
    public void OnlyAnAdminMayNameAnotherPlayer()
    {
        var host = Bought(405, Starter());
        host.Join(406);
        host.Join(407, admin: true);

        Assert.Equal("You do not have permission to use this command", host.Say("406 !perks list 405"));
        Assert.StartsWith("Perks you have access to:\nstarter pack", host.Say("407 !perks list 405"));
    }

    [Fact]
    public async Task PerksClaimPutsTheRewardsIntoTheInventoryAndStampsTheClaimAtTheStore()
    {
        var host = Bought(411, Starter());
        var purchase = PluginMain.PlayerDataCache[411].PurchasedProducts.Single();

        // The claim tag holds the purchase id the store assigned. That id is read from the cache
        // above because it depends on how many purchases earlier tests recorded.
        Assert.Equal($"Starter perks claimed, Check your character inventory! (Starter - {purchase.PurchasedProductId}-1)", host.Say("411 !perks claim"));
        var amount = int.Parse(host.Say("inventory 411").Replace("Component/SteelPlate x ", ""));
        Assert.InRange(amount, 10, 20);
        // The claim time reaches the store after the reply, so the test waits until the store's
        // value equals the cached one.
        TestHost.WaitUntil(() => WebAPI.Query.GetPlayerDataSingle(411).Result.PurchasedProducts.Single().LastClaimed == purchase.LastClaimed);

        host.Plugin.Config.ApiKey = "wrong-key";
        Assert.False(await WebAPI.Write.SendPlayerDataAsync(PluginMain.PlayerDataCache[411]));
    }

    [Fact]
    public void AClaimStillCountsAfterTheCacheIsRebuilt()
    {
        var host = Bought(415, Starter());
        host.Say("415 !perks claim");
        // Waiting for the store's stamp before the rebuild matters, because the rebuild reloads
        // the cache from the store and the claim would otherwise be lost.
        TestHost.WaitUntil(() => WebAPI.Query.GetPlayerDataSingle(415).Result.PurchasedProducts.Single().LastClaimed != 0);

        Assert.Equal("Player cache rebuilt", host.Say("!cache players rebuild"));
        Assert.StartsWith("You have already claimed perks", host.Say("415 !perks claim Starter"));
    }

    [Fact]
    public void ASingleUsePerkPaysOnce()
    {
        // With zero hours of cooldown, only SingleUse can refuse the second claim.
        var perk = Starter(0);
        perk.SingleUse = true;
        var host = Bought(421, perk);

        Assert.StartsWith("Starter perks claimed", host.Say("421 !perks claim Starter"));
        Assert.StartsWith("You have already claimed perks", host.Say("421 !perks claim Starter"));
    }

    [Fact]
    public void ACooldownRefusesThenPays()
    {
        var host = Bought(425, Starter());

        host.Say("425 !perks claim");
        Assert.StartsWith("You have already claimed perks", host.Say("425 !perks claim Starter"));
        // Twelve hours and one minute meets the 12-hour cooldown, so the next claim pays.
        ClaimedHoursAgo(425, 12);
        Assert.StartsWith("Starter perks claimed", host.Say("425 !perks claim Starter"));
    }

    [Fact]
    public void AccumulationPaysOnceForEachWholePeriodWithAmountsUpToTheMaximum()
    {
        var perk = Starter(1, new Reward { ItemName = "Ice", ItemType = ItemType.Ore, MinAmount = 1, MaxAmount = 2 });
        perk.CanAccumulate = true;
        var host = Bought(431, perk);

        // After one period, the claim pays once and the reply mentions no accumulation.
        ClaimedHoursAgo(431, 1);
        Assert.DoesNotContain("accumulation", host.Say("431 !perks claim Starter"));
        // After 100 whole one-hour periods, the reply reports a hundredfold payout.
        ClaimedHoursAgo(431, 100);
        Assert.Contains("you received 100x the rewards", host.Say("431 !perks claim Starter"));
        Assert.InRange(int.Parse(host.Say("inventory 431").Replace("Ore/Ice x ", "")), 102, 204);
    }

    [Fact]
    public void ClaimingAPackageNameThatMatchesNothingIsRefused()
    {
        var host = Bought(435, Starter());

        Assert.Equal("Could not claim perk rewards, no rewards found matching 'Nothing'", host.Say("435 !perks claim Nothing"));
    }

    [Fact]
    public void ARewardThatIsNoPhysicalItemFailsAndLeavesThePurchaseClaimable()
    {
        // A thruster is not an inventory item, so applying the reward fails.
        var host = Bought(441, Starter(12, new Reward { ItemName = "LargeThrust", ItemType = ItemType.Thruster, MinAmount = 1, MaxAmount = 1 }));

        Assert.Equal("Failed to apply rewards", host.Say("441 !perks claim"));
        // The failed claim stamped nothing, so the purchase still shows as claimable.
        Assert.Contains("Available to claim now", host.Say("441 !perks list"));
    }

    [Fact]
    public void CacheDumpsLogEachEntryAndProbeFindsAPurchase()
    {
        var host = Bought(451, Starter());
        var purchasedProductId = PluginMain.PlayerDataCache[451].PurchasedProducts[0].PurchasedProductId;

        host.Say("!cache dump players");
        host.Say("!cache dump products");

        Assert.Contains("SteamId: 451", TestHost.Log.Logs);
        Assert.Contains("Product Data Cache Dump (3 entries):", TestHost.Log.Logs);
        Assert.Contains("ProductName: Elite", TestHost.Log.Logs);
        // The probe finds the purchase by its store id. It reports product 1 and a last claim of 0
        // because nothing has been claimed yet.
        Assert.Equal($"Player id: 451\nPurchased product: 1\nLast claim: 0", host.Say($"!cache players probe {purchasedProductId}"));
    }
}
