using System;
using System.IO;
using System.Threading;
using Xunit;
using Example;
using NLog;
using NLog.Targets;
using StoreStandIn;
using Torch;

namespace TebexPlus.Tests;

/// <summary>Starts the example host on a fresh plugin state, with the store stand-in this process runs.</summary>
public static class TestHost
{
    public static readonly StoreServer Store = new();
    public static readonly MemoryTarget Log = new() { Layout = "${message}" };

    static TestHost()
    {
        Environment.SetEnvironmentVariable(ExampleHost.ApiUrlVariable, Store.Url);
        // The plugin blocks pool threads on its HTTP calls, as a server with more cores would absorb.
        ThreadPool.SetMinThreads(16, 16);
        LogManager.Setup().LoadConfiguration(config => config.ForLogger().WriteTo(Log));
    }

    public static ExampleHost Start(string apiKey = null, bool whitelist = false, params PerkReward[] perks)
    {
        PluginMain.ProductDataCache = [];
        PluginMain.PlayerDataCache = null;
        PluginMain.ServerInfo = new();
        PluginMain.IsApiOk = false;
        Log.Logs.Clear();

        var storagePath = Path.Combine(Path.GetTempPath(), "tebexplus-tests", Guid.NewGuid().ToString());
        var config = new TebexPlusConfig { ApiKey = apiKey ?? Store.ApiKey };
        foreach (var perk in perks)
            config.PerkRewards.Add(perk);
        new Persistent<TebexPlusConfig>(Path.Combine(storagePath, "TebexPlusConfig.cfg"), config).Save();
        return new ExampleHost(storagePath, whitelist);
    }

    public static PerkReward Perk(int productId, string name, params Reward[] rewards)
    {
        var perk = new PerkReward { Product = new() { ProductId = productId, ProductName = name }, TimeRestriction = new() };
        foreach (var reward in rewards)
            perk.Rewards.Add(reward);
        return perk;
    }

    /// <summary>Joins a player and waits for the cache rebuild the join starts to finish.</summary>
    public static void Join(this ExampleHost host, ulong steamId, bool admin = false)
    {
        var before = PluginMain.PlayerDataCache;
        var buyers = WebAPI.Query.GetAllPlayers().Result.Count;
        host.Run($"join {steamId}{(admin ? " admin" : "")}");
        WaitUntil(() => PluginMain.PlayerDataCache != before && PluginMain.PlayerDataCache.Count >= buyers);
    }

    /// <summary>Runs a console line and joins its answers.</summary>
    public static string Say(this ExampleHost host, string line) => string.Join("\n", host.Run(line));

    public static void WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }
}
