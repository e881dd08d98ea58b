/*
 * Runs a Torch server plugin that loads its config, checks the store web API, caches the store's
 * products and players, and turns purchases into whitelist entries and programmable block
 * multipliers. Init loads the config, tests the API with the key, fills ProductDataCache once,
 * takes the server id from the products and then subscribes to session state changes. When a
 * session is loading, the player cache is built. Once it has loaded, each player join and a
 * repeating timer rebuild the cache, and unloading stops the timer. The caches are static fields
 * that the query and write code also reads, and BuildPlayerCacheTask publishes each rebuild as a
 * fresh dictionary.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using NLog;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using TebexPlus.Types;
using TebexPlus.WebAPI;
using Timer = System.Timers.Timer;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.Session;
using VRage.Game.Entity;
using VRage.Game.ModAPI;

namespace TebexPlus 
{
    public class PluginMain : TorchPluginBase, IWpfPlugin
    {
        /// <summary>
        /// Combined with the plugin's StoragePath in SetupConfig to locate the config file.
        /// </summary>
        private static readonly string CONFIG_FILE_NAME = "TebexPlusConfig.cfg";
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // static state
        public static PluginMain Instance;
        /// <summary>
        /// Loaded once in Init and never rebuilt; it stays an empty list when no key is set or the
        /// API test fails, and TryGetPBMultiplierExternal reads it on every call.
        /// </summary>
        public static List<Types.ProductData> ProductDataCache = new List<Types.ProductData>();
        /// <summary>
        /// Null until the first cache build runs; readers such as CheckProductData assume a build
        /// has happened.
        /// </summary>
        public static Dictionary<ulong,Types.PlayerData> PlayerDataCache;
        /// <summary>
        /// ServerId starts at 0 and is filled in Init from the product list; Write sends it as the
        /// serverId form field with each update.
        /// </summary>
        public static Types.ServerInfo ServerInfo = new Types.ServerInfo();
        /// <summary>
        /// Set only in Init by the connection test; when false, BuildPlayerCacheTask skips the
        /// player query and the timer's handler is never attached.
        /// </summary>
        public static bool IsApiOk = false;
        /// <summary>
        /// Interval of 300000 ms, that is five minutes; the timer is started only when a session
        /// reaches Loaded.
        /// </summary>
        public Timer PlayerCacheTimer = new Timer(300000);

        // private variables
        private TebexPlusControl _control;

        // not static
        private Persistent<TebexPlusConfig> _config;
        /// <summary>
        /// Creates the WPF control on the first request and returns that same instance afterwards.
        /// </summary>
        public UserControl GetControl() => _control ?? (_control = new TebexPlusControl(this));
        /// <summary>
        /// Null until SetupConfig has assigned _config.
        /// </summary>
        public TebexPlusConfig Config => _config?.Data;

        // Loaded when Torch starts the plugin
        public override void Init(ITorchBase torch)
        {
            base.Init(torch);

            // Assigned first because the Query calls below build their URLs from
            // PluginMain.Instance.Config.
            Instance = this;
            SetupConfig();

            // With no key, the API test, the product load and the session subscription are all
            // skipped, so none of the session hooks ever builds the player cache.
            if (string.IsNullOrEmpty(_config.Data.ApiKey))
            {
                Log.Error("No API key set, please set one in the config file!");
            }
            else
            {
                
                // Blocks Init until the async test finishes; an exception not caught inside
                // TestApiConnection surfaces here wrapped in an AggregateException.
                IsApiOk = Task.Run(async () => await Query.TestApiConnection()).Result;
                if (!IsApiOk)
                {
                    Log.Error("API Connection failed! Please notify velmetia on the Torch Discord!");
                }
                else
                {
                    // The handler is attached only after a passing test; the timer itself is
                    // started later, in SessionChanged.
                    PlayerCacheTimer.Elapsed += BuildPlayerCacheTimerElapsed;
                    Log.Info("API Connection successful!");
                }

                if (IsApiOk)
                {
                    // GetAllProducts returns null on a null response or HTTP error; the cache is
                    // then left empty, and the Count check below reports that.
                    ProductDataCache = Task.Run(async () =>
                        await Query.GetAllProducts()).Result ?? new List<Types.ProductData>();
                }

                if (ProductDataCache.Count != 0)
                {
                    Log.Info("found " + ProductDataCache.Count + " products from API");
                    foreach (var productData in ProductDataCache)
                    {
                        // Only the first product with a nonzero BelongsToServer sets ServerId; for
                        // example, products from servers 7 and then 9 leave ServerId at 7.
                        if (ServerInfo.ServerId == 0)
                        {
                            ServerInfo.ServerId = productData.BelongsToServer;
                        }
                        Log.Info(
                            $"Product: {productData.ProductName} - {productData.ProductId} | multiplier: {productData.ProgrammableBlockMultiplier}");
                    }
                }
                else
                {
                    Log.Error("No products found from API!");
                }
                
                
                // Subscribed only when a key is set; every later cache build is driven by these
                // session changes.
                var sessionManager = Torch.Managers.GetManager<TorchSessionManager>();
                if (sessionManager != null)
                    sessionManager.SessionStateChanged += SessionChanged;
                else
                    Log.Warn("No session manager loaded!");
            }
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the periodic rebuild runs
        /// off the game thread.
        /// </summary>
        private void BuildPlayerCacheTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            BuildPlayerCacheTask();
        }

        public void SaveConfig()
        {
            _config.Save();
        }

        /// <summary>
        /// Drives the cache lifecycle from session state; any state other than Loading, Loaded and
        /// Unloading falls through the switch untouched.
        /// </summary>
        private void SessionChanged(ITorchSession session, TorchSessionState state)
        {
            // Fetched before the switch, although only the Loaded case uses it.
            var multiplayerManager = Torch.CurrentSession.Managers.GetManager<IMultiplayerManagerServer>();
            switch (state)
            {
                case TorchSessionState.Loading:
                    // Runs synchronously on this thread, so the session load waits until the API
                    // answers or fails.
                    BuildPlayerCacheTask();
                    break;
                case TorchSessionState.Loaded:
                    // Delegates run in subscription order: CheckProductData first adds a
                    // placeholder entry to the current cache, then BuildPlayerCache starts a
                    // background rebuild that replaces the whole dictionary.
                    multiplayerManager.PlayerJoined += CheckProductData;
                    multiplayerManager.PlayerJoined += BuildPlayerCache;
                    // AutoReset makes the timer fire every interval instead of just once.
                    PlayerCacheTimer.AutoReset = true;
                    PlayerCacheTimer.Start();
                    MyEntities.OnEntityAdd += MyEntities_OnEntityAdd;
                    break;
                case TorchSessionState.Unloading:
                    PlayerCacheTimer.Stop();
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the cache for all players, not just the one joining, and runs on the thread
        /// pool so the join event returns at once.
        /// </summary>
        public static void BuildPlayerCache(IPlayer obj)
        {
            Task.Run(BuildPlayerCacheTask);
        }

        /// <summary>
        /// Fetches every player from the API, keys the records by SteamId and, when Torch's
        /// whitelist is enabled, adds each player who holds a whitelist-granting product. It reads
        /// the config through Instance, so Init must have run first.
        /// </summary>
        public static void BuildPlayerCacheTask()
        {
            try
            {
                if (Instance.Config.DebugMode)
                    Log.Info("Building PlayerCache");
                
                if (string.IsNullOrEmpty(Instance.Config.ApiKey))
                {
                    Log.Error("No API key set, please set one in the config file!");
                    return;
                }

                var playerData = new List<Types.PlayerData>();
                // A new dictionary is assigned before the query, so readers see an empty cache
                // until the rebuild finishes, and keep it empty if the query returns null. The
                // rebuild fills a dictionary of its own and publishes it whole, so it never writes
                // to one that the join handler or the hangar patch uses on the game thread.
                PlayerDataCache = new Dictionary<ulong, Types.PlayerData>();
                // When the API test failed, playerData stays an empty list, so an empty cache is
                // published and no one is whitelisted.
                if (IsApiOk)
                {
                    // Blocks this thread until the query ends; GetAllPlayers returns null on an
                    // HttpRequestException or a null body, which ends the rebuild at the next
                    // check.
                    playerData  = Task.Run(async () => await Query.GetAllPlayers()).Result;
                }

                if (playerData == null) return;
                var playerDataCache = new Dictionary<ulong, Types.PlayerData>();
                var idsToWhitelist = new List<ulong>();
                foreach (var data in playerData)
                {
                    // When a SteamId appears more than once, the first record is kept; two rows
                    // for id 42 store only the first.
                    if (playerDataCache.ContainsKey(data.SteamId) == false)
                        playerDataCache.Add(data.SteamId, data);

                    if(TorchBase.Instance.Config.EnableWhitelist == false)
                        continue;
                    
                    if (ShouldUserBeWhitelisted(data.PurchasedProducts) == false)
                        continue;
                    
                    // Keeps each id in the queue once, even when duplicate records both qualify.
                    if(idsToWhitelist.Contains(data.SteamId))
                        continue;
                        
                    idsToWhitelist.Add(data.SteamId);
                }
                // Published in one assignment, after the dictionary has been fully built.
                PlayerDataCache = playerDataCache;
                    
                if(TorchBase.Instance.Config.EnableWhitelist == false)
                    return;
                    
                // Ids already on Torch's whitelist are filtered out when this sequence is
                // enumerated.
                foreach (var id in idsToWhitelist.Where(id => !TorchBase.Instance.Config.Whitelist.Contains(id)))
                {
                    // The whitelist change is queued onto Torch's main thread through Invoke
                    // instead of being made from this background thread.
                    TorchBase.Instance.Invoke(()=>
                    {
                        Log.Info($"Adding {id} to whitelist");
                        TorchBase.Instance.Config.Whitelist.Add(id);
                    });
                }
                
            }
            catch (Exception e)
            {
                // Failures are logged only in debug mode; otherwise they pass silently and
                // PlayerDataCache keeps whatever value it was last assigned.
                if (Instance.Config.DebugMode)
                    Log.Error(e);
            }
        }

        /// <summary>
        /// Loads the config from the plugin's storage folder. When the load throws, the error is
        /// logged, and that case is handled like a file with no data: a default config is created
        /// and written there.
        /// </summary>
        private void SetupConfig()
        {
            var configFile = Path.Combine(StoragePath, CONFIG_FILE_NAME);

            try
            {
                _config = Persistent<TebexPlusConfig>.Load(configFile);
            }
            catch (Exception e)
            {
                Log.Warn(e);
            }

            if (_config?.Data != null)
                return;

            Log.Info("Create Default Config, because none was found!");

            _config = new Persistent<TebexPlusConfig>(configFile, new TebexPlusConfig());
            _config.Save();
        }

        /// <summary>
        /// Unlike SaveConfig, this catches IO errors and logs the outcome either way.
        /// </summary>
        public void Save()
        {
            try
            {
                _config.Save();
                Log.Info("Configuration Saved.");
            }
            catch (IOException e)
            {
                Log.Warn(e, "Configuration failed to save");
            }
        }

        private void MyEntities_OnEntityAdd(MyEntity obj)
        {
            if (obj is MyCharacter character)
            {
            }
        }

        /// <summary>
        /// Returns true when any purchased product matches a PerkRewards entry by ProductId and
        /// that entry has GrantsWhitelist set. Only the first perk matching each product is
        /// checked, and an empty purchase list returns false.
        /// </summary>
        private static bool ShouldUserBeWhitelisted(List<Types.PurchasedProduct> purchasedProducts)
        {
            var perkRewards = Instance.Config.PerkRewards;
            foreach (var purchasedProduct in purchasedProducts)
            {
                var perk = perkRewards.FirstOrDefault(x => x.Product.ProductId == purchasedProduct.ProductId);
                if (perk == null)
                    continue;
                
                if (perk.GrantsWhitelist)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Adds an empty PlayerData for a joining player the cache doesn't know yet, so lookups for
        /// that player find an entry before the next rebuild.
        /// </summary>
        private static void CheckProductData(IPlayer player)
        {
            // Read once, as a rebuild on another thread may replace the cache meanwhile.
            var playerDataCache = PlayerDataCache;
            if(playerDataCache.ContainsKey(player.SteamId) == false)
            {
                playerDataCache.Add(player.SteamId, new Types.PlayerData(player.SteamId));
            }
        }

        /// <summary>
        /// Returns the largest ProgrammableBlockMultiplier among the products the player owns, or 1
        /// when the player isn't cached or owns no product above 1. The result is never null
        /// despite the nullable type.
        /// </summary>
        public static double? TryGetPBMultiplierExternal(ulong steamId)
        {
            double? valueMult = 1;

            if (PlayerDataCache == null || !PlayerDataCache.TryGetValue(steamId, out var playerData)) return valueMult;

            // Sorted ascending so that the last owned match, the largest, wins; a player owning
            // products at 1.5 and 2 gets 2, and one owning only the 1.5 product gets 1.5.
            List<Types.ProductData> list = ProductDataCache.Where(x => x.ProgrammableBlockMultiplier > 1)
                .OrderBy(x => x.ProgrammableBlockMultiplier).ToList();
            foreach (var productData in list)
            {
                if (!playerData.CheckPlayerForProductsQuick(new List<int> { productData.ProductId })) continue;
                valueMult = productData.ProgrammableBlockMultiplier;
            }

            return valueMult;
        }
    }
}
