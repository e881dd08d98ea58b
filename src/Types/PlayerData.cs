using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TebexPlus.WebAPI;

namespace TebexPlus.Types
{
    /// <summary>
    /// One player's purchases, cached in PluginMain.PlayerDataCache under SteamId.
    /// </summary>
    public class PlayerData
    {
        [JsonProperty("steamId")]
        public ulong SteamId { get; set; }

        [JsonProperty("purchasedProducts")]
        public List<PurchasedProduct> PurchasedProducts { get; set; } = new List<PurchasedProduct>();

        /// <summary>
        /// With no parameterless constructor, Newtonsoft.Json fills steamId through this
        /// constructor by parameter name.
        /// </summary>
        public PlayerData(ulong steamId)
        {
            SteamId = steamId;
        }
        
        /// <summary>
        /// Updates the player data in the cache and sends it to the API.
        /// </summary>
        public void UpdatePlayer()
        {
            // The cache is replaced first so readers see the change at once. The send is not
            // awaited, and its failures are not seen here.
            PluginMain.PlayerDataCache[SteamId] = this;
            Task.Run(async () => await Write.SendPlayerDataAsync(this));
        }
        
        /// <summary>
        /// Refreshes the player data in the cache by querying the API.
        /// </summary>
        public void RefreshCacheEntry()
        {
            // Does nothing while the API is down, so the cached entry stays as it is.
            if (PluginMain.IsApiOk)
            {
                Task.Run(GetPlayerDataAsync);
            }
        }
        
        /// <summary>
        /// Quick check against the cached purchases. Only checks for IDs.
        /// </summary>
        public bool CheckPlayerForProductsQuick(List<int> products)
        {
            // An empty list returns false.
            return products.Any(product => PurchasedProducts.Any(x => x.ProductId == product));
        }
        
        /// <summary>
        /// Quick check against the cached purchases. Only checks for IDs.
        /// </summary>
        public bool CheckPlayerForProductQuick(int product)
        {
            return PurchasedProducts.Any(x => x.ProductId == product);
        }

        public List<PurchasedProduct> AffectedProducts { get; set; } = new List<PurchasedProduct>();
        private async Task GetPlayerDataAsync()
        {
            await Query.GetPlayerDataAsync(this);
        }
    }
}
