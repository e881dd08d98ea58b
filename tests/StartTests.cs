/*
 * Tests the plugin's start: loading products and the server id, filling the player cache, failing
 * the API check on a wrong key or an unreachable store while the host still runs, adding
 * whitelisted buyers, and giving an empty entry to a player who joins without purchases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using Torch;
using Xunit;

namespace TebexPlus.Tests;

public class StartTests
{
    [Fact]
    public void InitLoadsProductsAndServerIdAndTheSessionFillsThePlayerCache()
    {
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

    /// <summary>The store's address is read once a process, so the example runs in a process of its own.</summary>
    [Fact]
    public void AnUnreachableStoreFailsTheConnectionAndTheHostStillStarts()
    {
        var folder = Path.Combine(Path.GetTempPath(), "tebexplus-tests", Guid.NewGuid().ToString());
        // The config holds the store's correct key, so only the address can make the connection
        // fail.
        new Persistent<TebexPlusConfig>(Path.Combine(folder, "Instance", "TebexPlusConfig.cfg"), new TebexPlusConfig { ApiKey = TestHost.Store.ApiKey }).Save();
        // Starting and then stopping a listener yields a loopback port with nothing listening on
        // it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll")])
            { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.Environment[ExampleHost.ApiUrlVariable] = $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}/";

        using var example = Process.Start(start);
        // The quit line ends the example host. The output is then read until the process closes.
        example.StandardInput.WriteLine("quit");
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Contains("API Connection failed! Please notify velmetia on the Torch Discord!", output);
        // An exit code of 0 shows the host started and shut down normally despite the failed
        // connection.
        Assert.Equal(0, example.ExitCode);
    }

    [Fact]
    public void WithTheWhitelistOnOnlyBuyersOfAWhitelistPerkAreAdded()
    {
        TestHost.Store.RecordPurchase(311, 1);
        // Product 2's perk grants no whitelist, so player 312 must stay off it.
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
        // The cache is captured before the join, so the assertion also requires the join to fill
        // this same dictionary rather than a new one.
        var cacheAtJoin = PluginMain.PlayerDataCache;

        host.Join(321);

        Assert.Empty(cacheAtJoin[321].PurchasedProducts);
    }
}
