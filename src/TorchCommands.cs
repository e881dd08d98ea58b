/*
 * Chat commands for listing and claiming store perks. A claim validates the plugin state and
 * caller, resolves the target steam id, loads the player's purchases from the shared cache or the
 * web API, picks a configured perk, then for each purchase of that product works out how many
 * reward rounds are due and gives the items to the caller's character. Player data lives in the
 * static PluginMain.PlayerDataCache, which this class reads, fills on cache misses and updates
 * after a claim. A per-instance list of steam ids blocks a second claim for the same player while
 * one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json;


using NLog;

using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;

using SpaceEngineers.ObjectBuilders.Definitions;

using Torch.Commands;
using Torch.Commands.Permissions;


using TebexPlus.Types;

using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;

using Logger = NLog.Logger;

namespace TebexPlus
{
    public class TorchCommands : CommandModule
    {
        /// <summary>
        /// Throws if Context.Plugin is of another plugin type.
        /// </summary>
        public PluginMain Plugin => (PluginMain)Context.Plugin;

        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Same dictionary object as PluginMain.PlayerDataCache, so entries added here are visible
        /// to the cache commands.
        /// </summary>
        public Dictionary<ulong, PlayerData> CachedPlayerData => PluginMain.PlayerDataCache;

        /// <summary>
        /// A steamId of 0 means the caller; a non-zero id lists another player's perks, which needs
        /// admin rank when a player runs it, while a console call must give an id.
        /// </summary>
        [Command("perks list", "Lists all available perks")]
        [Permission(MyPromoteLevel.None)]
        public void PerksList(ulong steamId = 0)
        {
            Log.Info("Checking for perks");
            try
            {
                // A console call with no id has nobody to look up.
                if (Context.Player == null && steamId == 0)
                {
                    Log.Error("Context.Player is null");
                    return;
                }

                steamId = ValidateAndGetSteamId(steamId);
                if (steamId == 0) return;

                // Only the cache is consulted here; unlike a claim, a missing player is not
                // fetched from the web API.
                if (!CachedPlayerData.TryGetValue(steamId, out var data))
                {
                    Context.Respond("Could not find perks for this user");
                    return;
                }

                var message = BuildPerksMessage(steamId, data.PurchasedProducts);
                Context.Respond(message);
            }
            catch (Exception ex)
            {
                Log.Error($"Error in PerksList: {ex}");
                Context.Respond($"An error occurred. Debug mode: {PluginMain.Instance.Config.DebugMode}");
            }
        }
        /// <summary>
        /// An empty packageName claims the first perk that has a never-claimed purchase; a name
        /// picks a perk by its product name. A console call is refused by the initial checks, even
        /// with an id.
        /// </summary>
        [Command("perks claim", "Perks for the elite!")]
        [Permission(MyPromoteLevel.None)]
        public void PerksClaim(string packageName = "", ulong steamId = 0)
        {
            if (!ValidateInitialConditions()) return;
            
            try
            {
                steamId = ValidateAndGetSteamId(steamId);
                if (steamId == 0) return;

                // Stops two claims for the same player from overlapping; the finally block takes
                // the id out again even when the claim throws.
                if (_tempClaimingCache.Contains(steamId))
                {
                    Context.Respond("You are already claiming tools");
                    return;
                }

                _tempClaimingCache.Add(steamId);
                try
                {
                    // When the player cannot be found the command ends without a reply.
                    if (GetPlayerData(steamId, out PlayerData data))
                    {
                        ProcessPerkClaim(data, packageName, steamId);
                    }
                }
                finally
                {
                    _tempClaimingCache.Remove(steamId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                Context.Respond("Something went wrong, please contact an admin");
            }
        }

        /// <summary>
        /// Picks the perk, then tries each purchase of its product in order and stops at the first
        /// one that is claimed.
        /// </summary>
        private void ProcessPerkClaim(PlayerData data, string packageName, ulong steamId)
        {
            PerkReward matchingPerk;
            var rewardsList = Plugin.Config.PerkRewards;

            if (string.IsNullOrEmpty(packageName))
            {
                matchingPerk = FindFirstUnclaimedPerk(data, rewardsList);
                if (matchingPerk == null)
                {
                    Context.Respond("You do not have any perks to claim, use '!perk list' to see when you can next claim a perk");
                    return;
                }
            }
            else
            {
                matchingPerk = FindSpecificPerk(packageName, rewardsList);
                if (matchingPerk?.Rewards == null)
                {
                    Context.Respond($"Could not claim perk rewards, no rewards found matching '{packageName}'");
                    return;
                }
            }

            // A player who bought the product twice has two purchases, each with its own
            // LastClaimed; if both are still on cooldown, the loop tries both and the player gets
            // the cooldown reply twice.
            var productList = data.PurchasedProducts
                .Where(x => x.ProductId == matchingPerk.Product.ProductId)
                .ToList();

            if (Plugin.Config.DebugMode)
                Log.Warn($"Checking {productList.Count} purchased products for perk {matchingPerk.Product.ProductName} ({matchingPerk.Product.ProductId})");

            foreach (var purchasedProduct in productList)
            {
                if (Plugin.Config.DebugMode)
                    Log.Warn($"Checking if player has claimed perk {matchingPerk.Product.ProductName} ({purchasedProduct.PurchasedProductId}) before");

                if (TryClaimPerk(steamId, matchingPerk, purchasedProduct))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Walks purchases in stored order, skipping any whose LastClaimed is not 0, and returns
        /// the first configured perk whose product id matches one of them; null when none match.
        /// </summary>
        private PerkReward FindFirstUnclaimedPerk(PlayerData data, System.Collections.ObjectModel.ObservableCollection<PerkReward> rewardsList)
        {
            foreach (var purchasedProduct in data.PurchasedProducts.Where(x => x.LastClaimed == 0))
            {
                if (Plugin.Config.DebugMode)
                    Log.Warn($"Processing {purchasedProduct.PurchasedProductId} with {purchasedProduct.LastClaimed} last claimed time");

                var matchingPerk = rewardsList.FirstOrDefault(perk => perk.Product.ProductId == purchasedProduct.ProductId);
                if (matchingPerk != null)
                    return matchingPerk;
            }
            return null;
        }

        private PerkReward FindSpecificPerk(string packageName, System.Collections.ObjectModel.ObservableCollection<PerkReward> rewardsList)
        {
            // The name match ignores case, and the first configured perk with that name wins.
            var perk = rewardsList.FirstOrDefault(perk => perk.Product.ProductName.Equals(packageName, StringComparison.OrdinalIgnoreCase));
            if (Plugin.Config.DebugMode && perk != null)
                Log.Warn("User is trying to claim a specific perk: " + packageName);
            return perk;
        }

        /// <summary>
        /// Returns true only when rewards were given and the purchase was stamped; the time is read
        /// before the rewards are handed out, and LastClaimed and the player record change only
        /// after every reward was given.
        /// </summary>
        private bool TryClaimPerk(ulong steamId, PerkReward matchingPerk, PurchasedProduct purchasedProduct)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var accumulations = CalculateAccumulations(purchasedProduct.LastClaimed, matchingPerk.TimeRestriction,
                matchingPerk.CanAccumulate, matchingPerk.SingleUse);

            if (accumulations == 0)
            {
                Context.Respond("You have already claimed perks, refer to '!perks list' to see when you can claim again");
                return false;
            }

            if (!ApplyRewards(matchingPerk.Rewards, accumulations))
            {
                Context.Respond("Failed to apply rewards");
                return false;
            }

            purchasedProduct.LastClaimed = now;
            // The indexer finds the player here because GetPlayerData already put them into the
            // cache.
            var pData = CachedPlayerData[steamId];
            pData.AffectedProducts.Add(purchasedProduct);
            pData.UpdatePlayer();

            Context.Respond(FormatClaimResponse(matchingPerk, purchasedProduct, accumulations));
            return true;
        }

        /// <summary>
        /// Returns how many times the rewards are given: 0 while on cooldown or for a used
        /// single-use perk, 1 on first claim. With accumulation it is elapsed over the cooldown,
        /// rounded down, e.g. 25 hours since the last claim against a 12-hour cooldown gives
        /// floor(2.08) = 2.
        /// </summary>
        private int CalculateAccumulations(double lastClaimTime, TimeRestriction timeRestriction, bool canAccumulate, bool isSingleUse = false)
        {
            // A never-claimed purchase gives one round, even for a single-use perk and whatever
            // the cooldown.
            if (lastClaimTime == 0)
                return 1;

            if (isSingleUse && lastClaimTime != 0)
                return 0;

            var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var elapsedTime = currentTime - lastClaimTime;
            // The restriction value is compared directly with elapsed seconds; e.g. 11 hours
            // elapsed against a 12-hour cooldown returns 0.
            var restrictionTime = Utilities.GetUnixValue(timeRestriction);

            if (elapsedTime < restrictionTime)
                return 0;

            if (canAccumulate)
                return (int)Math.Floor(elapsedTime / restrictionTime);

            // Without accumulation a long wait still gives one round: 25 hours against 12 returns
            // 1, not 2.
            return 1;
        }

        /// <summary>
        /// Runs every reward once per round, rolling each chance reward again each round, so 2
        /// rounds of 3 rewards means up to 6 gives. Items go to the caller's character, and the
        /// first failed give ends the run with false, keeping items already given.
        /// </summary>
        private bool ApplyRewards(VRage.Collections.ObservableCollection<Reward> rewards, int accumulations)
        {
            for (var i = 0; i < accumulations; i++)
            {
                foreach (var reward in rewards)
                {
                    if (!ShouldApplyReward(reward))
                        continue;

                    // Amount is picked between MinAmount and MaxAmount, both included.
                    var amount = RandomGen2.Next(reward.MinAmount, reward.MaxAmount + 1);
                    if (!Give(Context.Player.SteamUserId, reward.ItemType, reward.ItemName, amount))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A chance below 1 draws RandomGen2.NextDouble and gives the item when the draw is at or
        /// under it; with chance 0.25, a draw of 0.2 wins and 0.3 does not. Only these chance wins
        /// send the extra "You won" message.
        /// </summary>
        private bool ShouldApplyReward(Reward item)
        {
            if (item.ChanceToDrop >= 1)
                return true;
            
            double rolledChance = RandomGen2.NextDouble();

            if (rolledChance <= item.ChanceToDrop)
            {
                Context.Respond("You won " + item.ItemName + ", check your inventory!");
                return true;
            }

            return false;
        }

        /// <summary>
        /// One round gives the short reply; with 3 rounds the reply adds that 3x the rewards were
        /// received. Both end with the product name, purchase id and product id.
        /// </summary>
        private string FormatClaimResponse(PerkReward perk, PurchasedProduct product, int accumulations)
        {
            var baseResponse = $"{perk.Product.ProductName} perks claimed, Check your character inventory!";
            var receiptInfo = $"({perk.Product.ProductName} - {product.PurchasedProductId}-{perk.Product.ProductId})";

            return accumulations == 1
                ? $"{baseResponse} {receiptInfo}"
                : $"{baseResponse} With accumulation, you received {accumulations}x the rewards! {receiptInfo}";
        }


        /// <summary>
        /// Resolves whose perks a command acts on: 0 means the caller, which needs a player
        /// context; from the console a given id passes unchecked; from a player a different id
        /// needs the Admin flag. Returns 0 to reject, and callers stop on 0.
        /// </summary>
        private ulong ValidateAndGetSteamId(ulong steamId)
        {
            if (steamId == 0)
                return Context.Player.SteamUserId;

            if (Context.Player == null)
                return steamId;

            if (PluginMain.Instance.Config.DebugMode)
                Log.Warn($"User {Context.Player.SteamUserId} is listing perks for {steamId}");

            if (!Context.Player.PromoteLevel.HasFlag(MyPromoteLevel.Admin))
            {
                Context.Respond("You do not have permission to use this command");
                return 0;
            }

            return steamId;
        }

        /// <summary>
        /// Checks run in order: API status, player context, a non-empty player cache, then at least
        /// one configured perk. A console call fails at the second check with only a log line and
        /// no reply.
        /// </summary>
        private bool ValidateInitialConditions()
        {
            if (!PluginMain.IsApiOk)
            {
                Context.Respond("API is not available, please try again later");
                return false;
            }

            if (Context.Player == null)
            {
                Log.Error("Context.Player is null");
                return false;
            }

            if (!CachedPlayerData.Any())
            {
                Context.Respond("Player cache is empty, please try again in a moment");
                Log.Warn("Player cache was empty during perk claim attempt");
                return false;
            }

            if (Plugin.Config.PerkRewards == null || !Plugin.Config.PerkRewards.Any())
            {
                Context.Respond("No perk rewards configured");
                Log.Error("Perk rewards configuration is missing or empty");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks the cache first; on a miss the web query is run and waited on synchronously, and
        /// a non-null result is cached. A null result is not cached, so the next claim queries
        /// again.
        /// </summary>
        private bool GetPlayerData(ulong steamId, out PlayerData pData)
        {
            if (CachedPlayerData.ContainsKey(steamId))
            {
                pData = CachedPlayerData[steamId];
                return true;
            }

            var data = Task.Run(async () => await WebAPI.Query.GetPlayerDataSingle(steamId)).Result;

            if (data == null)
            {
                pData = null;
                return false;
            }

            CachedPlayerData.Add(steamId, data);
            pData = data;
            return true;
        }

        /// <summary>
        /// Starts with a header line and adds one block per purchase that yields text; if only the
        /// header remains, the no-perks reply is returned instead.
        /// </summary>
        private string BuildPerksMessage(ulong steamId, List<PurchasedProduct> purchasedProducts)
        {
            if (PluginMain.Instance.Config.DebugMode)
            {
                Log.Warn($"User has {purchasedProducts.Count} purchased products");
                Log.Warn($"Checking against {PluginMain.ProductDataCache.Count} products");
            }

            var perksMessages = new List<string> { "Perks you have access to:" };

            foreach (var product in purchasedProducts)
            {
                var perkInfo = GetPerkInfo(steamId, product);
                if (!string.IsNullOrEmpty(perkInfo))
                    perksMessages.Add(perkInfo);
            }

            return perksMessages.Count > 1
                ? string.Join("\n", perksMessages)
                : "You do not have any perks to claim";
        }

        /// <summary>
        /// A purchase is shown only if its product is in PluginMain.ProductDataCache and a
        /// configured perk has the same product id; otherwise the empty string makes the caller
        /// skip it.
        /// </summary>
        private string GetPerkInfo(ulong steamId, PurchasedProduct product)
        {
            if (PluginMain.Instance.Config.DebugMode)
                Log.Warn($"Checking product {product.ProductId}");

            var productData = PluginMain.ProductDataCache.FirstOrDefault(x => x.ProductId == product.ProductId);
            if (productData == null)
            {
                Log.Warn($"Product data not found for {product.ProductId}");
                return string.Empty;
            }

            var perk = Plugin.Config.PerkRewards.FirstOrDefault(x => x.Product.ProductId == product.ProductId);
            if (perk == null)
            {
                Log.Warn($"Perk not found for product {product.ProductId}");
                return string.Empty;
            }
             return FormatPerkMessage(product, productData, perk);
        }

        /// <summary>
        /// A claimed single-use perk returns an empty string, so it drops out of the list, and an
        /// unclaimed one shows its purchase id. Other perks show the time until the next claim,
        /// computed by Utilities from LastClaimed and the perk's cooldown.
        /// </summary>
        private string FormatPerkMessage(PurchasedProduct product, ProductData productData, PerkReward perk)
        {
            var secondLine = productData.ProductName.ToLower() + "\n";

            if (perk.SingleUse)
            {
                if (PluginMain.Instance.Config.DebugMode)
                    Log.Warn($"Last claimed time for {perk.Product.ProductName} ({product.ProductId}) is {product.LastClaimed}");

                return product.LastClaimed != 0
                    ? string.Empty
                    : $"{secondLine} - You have not claimed this perk yet (ID: {product.PurchasedProductId})\n";
            }

            var timeUntilNextClaim = Utilities.GetTimeUntilNextClaim(product.LastClaimed, perk.TimeRestriction);
            return $"{secondLine} - Time until next claim: {timeUntilNextClaim}\n\n";
        }

        /// <summary>
        /// Builds the item from the builder type mapped to the reward category, sets ItemName as
        /// its subtype and adds quantity items to the player's character inventory. Returns false
        /// when the player is missing or the builder is not a physical object.
        /// </summary>
        private bool Give(ulong steamId, ItemType type, string itemName, int quantity)
        {
            var plr = Utilities.TryGetPlayerBySteamId(steamId);
            if (plr == null)
            {
                Context.Respond("Player not found");
                Log.Error($"Failed to get player from steamId {steamId}");
                return false;
            }

            var itemObjectBuilder = MyObjectBuilderSerializer.CreateNewObject(
                (MyObjectBuilderType)RewardType.RewardTypeMap[type]
            );

            if (itemObjectBuilder == null)
            {
                Log.Error($"Failed to create object builder for {type}");
                return false;
            }

            if (itemObjectBuilder is not MyObjectBuilder_PhysicalObject itemObject)
            {
                Log.Error($"Failed to create physical object for {type}");
                return false;
            }

            itemObject.SubtypeName = itemName;

            var inventory = plr.Character.GetInventory();
            // The maximum volume read here is handed back to FixInventoryVolume after the item is
            // added.
            var maxVolume = inventory.MaxVolume;
            var inventoryItem = new MyPhysicalInventoryItem(quantity, itemObject);

            inventory.ResetVolume();
            inventory.Add(inventoryItem, quantity);
            inventory.FixInventoryVolume((float)maxVolume);

            return true;
        }
        
        /// <summary>
        /// Steam ids with a claim in progress; see the check in PerksClaim.
        /// </summary>
        private readonly List<ulong> _tempClaimingCache = new List<ulong>();
    }
}
