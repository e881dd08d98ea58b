/*
 * Posts a player's record back to the store API together with a hash. The record is serialized,
 * its top-level properties are sorted by name, whitespace is stripped and the key is appended. The
 * SHA-256 hex of that text is sent as the hash, alongside the unsorted JSON and the server id, as
 * form fields. The key never travels as a field or in the URL, only inside the hashed text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using Newtonsoft.Json;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;
using System.Net.Http;
using Torch.Managers.PatchManager;
using System.Timers;
using System.Collections.Generic;

namespace TebexPlus.WebAPI
{
    public static class Write
    {
        /// <summary>
        /// SendPlayerDataAsync replaces "##" with the player's Steam id to build the post address.
        /// </summary>
        public static readonly string API_URL = (Environment.GetEnvironmentVariable("TEBEXPLUS_API_URL") ?? "https://torchapi.com/game-server/api/v3/") + "player/##/update";
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        



        /// <summary>
        /// Sorts top-level properties only, so nested objects keep their order. JObject.ToString
        /// output is indented, which is why the caller strips line breaks and spaces afterwards.
        /// </summary>
        static string OrganizeJsonPropertiesAlphabetically(string json)
        {
            var jObject = JObject.Parse(json);
            var sortedObject = new JObject(jObject.Properties().OrderBy(property => property.Name));
            return sortedObject.ToString();
        }

        /// <summary>
        /// Lowercase hex with two characters per byte, so the result is always 64 characters.
        /// </summary>
        public static string CreateSHA256String(string input)
        {
            using (SHA256 sha256Hash = SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                

                return builder.ToString();
            }
        }
        
        /// <summary>
        /// Returns true when the server answers with a 2xx status and false on an
        /// HttpRequestException; in both cases AffectedProducts is emptied.
        /// </summary>
        public static async Task<bool> SendPlayerDataAsync(Types.PlayerData data)
        {
            var client = new HttpClient();

            var jsonData = JsonConvert.SerializeObject(data);

            var orderedJsonData = OrganizeJsonPropertiesAlphabetically(jsonData);
            orderedJsonData = orderedJsonData.Replace("\r\n", "").Replace("\n", "");
            // Removes every space, including those inside string values, so they are absent from
            // the hashed text as well.
            orderedJsonData = orderedJsonData.Replace(" ", "");
            // The key goes last; for example, sorted JSON {"a":1} with key K hashes the text
            // {"a":1}K.
            orderedJsonData += PluginMain.Instance.Config.ApiKey;

            var hash = CreateSHA256String(orderedJsonData);

            var content = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("serverId", PluginMain.ServerInfo.ServerId.ToString()),
                new KeyValuePair<string, string>("data", jsonData),
                new KeyValuePair<string, string>("hash", hash)
            });
            if (PluginMain.Instance.Config.DebugMode)
            {
                // Trims the key's length off the end so that the debug log shows the hashed text
                // without the key.
                Log.Error("ORDERED JSON: " + orderedJsonData.Substring(0, orderedJsonData.Length - (PluginMain.Instance.Config.ApiKey?.Length ?? 0)));
                Log.Warn(" content: " + content.ReadAsStringAsync().Result);
                // log all properties of object data
                foreach (var property in data.GetType().GetProperties())
                {
                    Log.Warn($"{property.Name}: {property.GetValue(data)}");

                    //if property is a dictionary of <int,long> log all key value pairs
                    if (property.GetValue(data) is Dictionary<int, long> dict)
                    {
                        foreach (var kvp in dict)
                        {
                            Log.Warn($"DICT VALUES    {kvp.Key}: {kvp.Value}");
                        }
                    }
                }
            }

            try
            {
                Log.Warn("Writing to " + API_URL.Replace("##", data.SteamId.ToString()));
                HttpResponseMessage response = await client.PostAsync(API_URL.Replace("##", data.SteamId.ToString()), content);

                if (PluginMain.Instance.Config.DebugMode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();
                    // In debug mode the raw reply is written to response.txt in the working
                    // directory, overwriting the previous one.
                    File.WriteAllText("response.txt", responseContent);
                }
                // A non-2xx reply throws here and is handled as a failure below.
                response.EnsureSuccessStatusCode();
                // Emptied after a successful send, so the next update starts with no affected
                // products.
                data.AffectedProducts.Clear();
            }
            catch (HttpRequestException e)
            {
                data.AffectedProducts.Clear();
                Log.Error(e, "Error while updating player data");
                return false;
            }

            return true;
        }

    }
}
