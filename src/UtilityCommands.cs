/*
 * Admin chat commands for inspecting and rebuilding the plugin's static caches: two dump every
 * public property of each cached player or product record to the log, one triggers a player cache
 * rebuild, and one finds which player owns a given purchase id.
 */
using System.Collections.Generic;

using NLog;


using Torch.Commands;
using Torch.Commands.Permissions;


using TebexPlus.Types;

using VRage.Game.ModAPI;

namespace TebexPlus;

public class UtilityCommands : CommandModule
{
    
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    
    [Command("cache dump players", "Dumps the cache to the console")]
    [Permission(MyPromoteLevel.Admin)]
    public void CacheDump()
    {
        // The header goes out at Error level and each property at Warn level.
        Log.Error($"Player Data Cache Dump ({PluginMain.PlayerDataCache.Count} entries):");
        foreach (var value in PluginMain.PlayerDataCache)
        {
            var type = value.Value.GetType();

            // Properties are read by reflection from the runtime type, so new properties on the
            // record show up without changes here; a Dictionary<int, long> value also gets one
            // line per entry.
            foreach (var property in type.GetProperties())
            {
                var propertyValue = property.GetValue(value.Value);
                Log.Warn($"{property.Name}: {propertyValue}");
                
                if (propertyValue is Dictionary<int, long> dictValue)
                {
                    foreach (var dictEntry in dictValue)
                    {
                        Log.Warn($"DICT VALUES    {dictEntry.Key}: {dictEntry.Value}");
                    }
                }
            }
        }
    }
    
    [Command("cache dump products", "Dumps the cache to the console")]
    [Permission(MyPromoteLevel.Admin)]
    public void CacheDumpProducts()
    {
        Log.Error($"Product Data Cache Dump ({PluginMain.ProductDataCache.Count} entries):");
        foreach (var value in PluginMain.ProductDataCache)
        {
            var type = value.GetType();

            // Same reflection dump as for players, run over each product cache entry.
            foreach (var property in type.GetProperties())
            {
                var propertyValue = property.GetValue(value);
                Log.Warn($"{property.Name}: {propertyValue}");
                
                if (propertyValue is Dictionary<int, long> dictValue)
                {
                    foreach (var dictEntry in dictValue)
                    {
                        Log.Warn($"DICT VALUES    {dictEntry.Key}: {dictEntry.Value}");
                    }
                }
            }
        }
    }

    [Command("cache players rebuild", "Rebuilds the player cache")]
    [Permission(MyPromoteLevel.Admin)]
    public void CacheRebuildPlayers()
    {
        // The reply is sent as soon as BuildPlayerCacheTask returns.
        PluginMain.BuildPlayerCacheTask();
        Context.Respond("Player cache rebuilt");
    }

    [Command("cache players probe", "Get info about a specific purchased product id")]
    [Permission(MyPromoteLevel.Admin)]
    public void CachePurchasedProbe(int id)
    {
        // Scans every cached purchase of every player, replies with three lines per match, and
        // says nothing when no purchase has that id.
        foreach (var playerData in PluginMain.PlayerDataCache)
        {
            foreach (var purchasedProduct in playerData.Value.PurchasedProducts)
            {
                if (purchasedProduct.PurchasedProductId == id)
                {
                    Context.Respond($"Player id: {playerData.Value.SteamId}");
                    Context.Respond($"Purchased product: {purchasedProduct.ProductId}");
                    Context.Respond($"Last claim: {purchasedProduct.LastClaimed}");
                }
            }
        }
    }
}
