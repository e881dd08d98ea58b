/*
 * Wraps the store web API's read endpoints. Every URL is the base address, then the configured
 * key, then a query path, so each call needs PluginMain.Instance with its config loaded. Each call
 * opens its own HttpClient, reads the body as text and deserializes it with Json.NET into the
 * shared types, returning null or default when an HttpRequestException is caught.
 * TestApiConnection gates Init, GetAllProducts and GetAllPlayers feed PluginMain's caches, and
 * GetPlayerDataAsync edits one entry of PlayerDataCache in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using NLog;
using Sandbox.Game.Entities;
using Torch.API.Managers;
using Sandbox.Game.World;
using VRage.Game.Entity;
using Newtonsoft.Json;
using TebexPlus.Types;
using VRage.Game.ModAPI;

namespace TebexPlus.WebAPI
{
    public static class Query
    {

        /// <summary>
        /// The TEBEXPLUS_API_URL environment variable overrides the default base; it has to end
        /// with a slash, because the key is appended directly.
        /// </summary>
        public static readonly string API_URL = Environment.GetEnvironmentVariable("TEBEXPLUS_API_URL") ?? "https://torchapi.com/game-server/api/v3/";
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Returns true only when a body arrives and a second GET to the same URL answers 200 OK;
        /// player 0 is the id requested for this check.
        /// </summary>
        public static async Task<bool> TestApiConnection()
        {
            Log.Warn("Testing API connection for tebexplus");

            // Adjust the URL based on your API endpoint for testing connection
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/player/0";

            try
            {
                using (var client = new HttpClient())
                {
                    // Awaited, so a failed request throws its own exception; any failure other than
                    // HttpRequestException or TaskCanceledException is not caught here and
                    // propagates to the caller.
                    var response = await (await client.GetAsync(queryUrl)).Content.ReadAsStringAsync();
                    if (response is null)
                    {
                        return false;
                    }
                    // A second request is made to read the status code, so the test takes two
                    // round trips.
                    var responseCode = (await client.GetAsync(queryUrl)).StatusCode;
                    Log.Error($"Tebex API response code: {responseCode}");
                    if (responseCode != System.Net.HttpStatusCode.OK)
                    {
                        return false;
                    }
                }
            }
            catch (HttpRequestException)
            {
                // HttpClient reports a timeout as TaskCanceledException, so timeouts and network
                // failures both count as a failed test.
                Log.Fatal("Error while testing API connection");

                return false;
            }
            catch (TaskCanceledException)
            {
                Log.Fatal("Error while testing API connection");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does its work synchronously despite returning a Task: it blocks on the request, then
        /// stores the fetched record when the player has purchases and removes the cache entry
        /// otherwise. PlayerDataCache must already exist.
        /// </summary>
        public static Task GetPlayerDataAsync(PlayerData playerData)
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/player/" + playerData.SteamId;

            Log.Warn("checking player data for " + playerData.SteamId + "at " + API_URL);
            Task<string> response = null;
            try
            {
                using (var client = new HttpClient())
                {
                    // Blocks until the response headers arrive; the body is taken later through
                    // response.Result.
                    response = client.GetAsync(queryUrl).GetAwaiter().GetResult().Content.ReadAsStringAsync();
                    if (PluginMain.Instance.Config.DebugMode)
                        Log.Warn(response.Result ?? "");
                }
            }
            catch (HttpRequestException e)
            {
                Log.Warn(e.ToString());
            }

            // An empty or null answer keeps the given entry, as a failed request does.
            if(response is not null)
                playerData = JsonConvert.DeserializeObject<PlayerData>(response.Result) ?? playerData;

            // An entry with no purchased products is removed, so the cache keeps buyers only.
            if (playerData.PurchasedProducts.Count > 0)
            {
                PluginMain.PlayerDataCache[playerData.SteamId] = playerData;
                return Task.CompletedTask;
            }

            PluginMain.PlayerDataCache.Remove(playerData.SteamId);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Requests the same endpoint as GetAllPlayers, but without debug logging or an error
        /// message for a null body.
        /// </summary>
        public static async Task<List<PlayerData>> GetAllPlayerData()
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/players";
            var playerData = new List<PlayerData>();
            string response = null;
            try
            {
                using (var client = new HttpClient())
                    response = await (await client.GetAsync(queryUrl)).Content.ReadAsStringAsync();
                if (response == null)
                    return null;
                return JsonConvert.DeserializeObject<List<PlayerData>>(response);
            }
            catch (HttpRequestException e)
            {
                Log.Error(e.ToString());
                Log.Error(response);
                return null;
            }
        }

        /// <summary>
        /// Expects a JSON array of products; it returns null on a null body or an
        /// HttpRequestException.
        /// </summary>
        public static async Task<List<ProductData>> GetAllProducts()
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/products";
            string response = null;
            try
            {
                using (var client = new HttpClient())
                    response = await (await client.GetAsync(queryUrl)).Content.ReadAsStringAsync();
                if (PluginMain.Instance.Config.DebugMode)
                {
                    Log.Warn(response);
                }
                if (response != null)
                {
                    // Unknown JSON members are skipped instead of throwing, and null and default
                    // values in the JSON are assigned as given.
                    var settings = new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Include,
                        MissingMemberHandling = MissingMemberHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Include
                    };
                    return JsonConvert.DeserializeObject<List<ProductData>>(response,settings);
                }

                Log.Error("response was null from product query");
                return null;
            }
            catch (HttpRequestException e)
            {
                Log.Error(e.ToString());
                Log.Error(response);
                return null;
            }
        }

        /// <summary>
        /// Feeds BuildPlayerCacheTask; a body of the JSON literal null also deserializes to null,
        /// which ends that rebuild.
        /// </summary>
        public static async Task<List<PlayerData>> GetAllPlayers()
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/players";
            string response = null;
            try
            {
                using (var client = new HttpClient())
                    response = await (await client.GetAsync(queryUrl)).Content.ReadAsStringAsync();
                if(PluginMain.Instance.Config.DebugMode)
                    Log.Warn(response);
                
                if (response != null)
                {
                    return JsonConvert.DeserializeObject<List<PlayerData>>(response);
                }

                Log.Error("response was null from product query");
                return null;
            }
            catch (HttpRequestException e)
            {
                Log.Error(e.ToString());
                Log.Error(response);
                return null;
            }
        }

        /// <summary>
        /// Returns one player's record, or null on a null body or an HttpRequestException; the
        /// result is not cached.
        /// </summary>
        public static async Task<PlayerData> GetPlayerDataSingle(ulong steamId)
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + "/query/player/" + steamId;
            string response = null;
            try
            {
                using (var client = new HttpClient())
                    response = await (await client.GetAsync(queryUrl)).Content.ReadAsStringAsync();
                if (response != null)
                {
                    return JsonConvert.DeserializeObject<PlayerData>(response);
                }

                return null;
            }
            catch (HttpRequestException e)
            {
                Log.Error(e.ToString());
                Log.Error(response);
                return null;
            }
        }

        /// <summary>
        /// The endpoint is appended right after the key, so it must start with a slash, as in
        /// "/query/products". GetStringAsync throws HttpRequestException on a non-success status,
        /// which returns default here, as does an empty body.
        /// </summary>
        public static async Task<T> QueryApi<T>( string endpoint)
        {
            var queryUrl = API_URL + PluginMain.Instance.Config.ApiKey + endpoint;
            string response = null;
            try
            {
                using (var client = new HttpClient())
                    response = await client.GetStringAsync(queryUrl);
            }
            catch (HttpRequestException e)
            {
                Log.Error(e.ToString());
                Log.Error(response);
                return default;
            }

            if (!string.IsNullOrEmpty(response))
            {
                return JsonConvert.DeserializeObject<T>(response);
            }
            Log.Error("Response was null from " + endpoint);
            return default;
        }
    }
}
