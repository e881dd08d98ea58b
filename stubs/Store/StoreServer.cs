// Stand-in for the web store's API, a billing service that can't be reached from here: an HTTP server on
// 127.0.0.1 serving the routes the plugin's WebAPI calls. Its one key and its products come from
// store.json. It answers that nobody bought anything: only a test's own call to RecordPurchase records one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace StoreStandIn
{
    public class StoreServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _store;
        private readonly Dictionary<ulong, JArray> _purchases = new Dictionary<ulong, JArray>();
        private int _lastPurchasedProductId = 1000;

        public StoreServer()
        {
            _store = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "store.json")));
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>The base address, ending in a slash.</summary>
        public string Url { get; }
        public string ApiKey => (string)_store["apiKey"];

        /// <summary>Records that a player bought a product; returns the purchase's id.</summary>
        public int RecordPurchase(ulong steamId, int productId)
        {
            lock (_purchases)
            {
                if (!_purchases.TryGetValue(steamId, out var purchases))
                    _purchases[steamId] = purchases = new JArray();
                purchases.Add(new JObject { ["purchasedProductId"] = ++_lastPurchasedProductId, ["id"] = productId, ["lastClaimed"] = 0 });
                return _lastPurchasedProductId;
            }
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (HttpListenerException)
                {
                    return;
                }

                int status;
                JToken body;
                lock (_purchases)
                    (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private (int, JToken) Answer(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            ulong steamId;
            if (path.Length > 1 && path[1] == "query")
            {
                if (path[0] != ApiKey)
                    return (401, new JObject { ["error"] = "Invalid API key" });
                if (path.Length == 4 && path[2] == "player" && ulong.TryParse(path[3], out steamId))
                    return (200, Player(steamId));
                if (path.Length == 3 && path[2] == "players")
                    return (200, new JArray(_purchases.Keys.Select(Player)));
                if (path.Length == 3 && path[2] == "products")
                    return (200, _store["products"]);
            }
            else if (path.Length == 3 && path[0] == "player" && path[2] == "update" && request.HttpMethod == "POST" && ulong.TryParse(path[1], out steamId))
                return Update(steamId, ReadForm(request));
            return (404, new JObject { ["error"] = "Not found" });
        }

        private JObject Player(ulong steamId) => new JObject
        {
            ["steamId"] = steamId,
            ["purchasedProducts"] = _purchases.TryGetValue(steamId, out var purchases) ? purchases.DeepClone() : new JArray()
        };

        /// <summary>
        /// The hash is the SHA-256 of the data's top-level properties sorted by name, with line breaks and
        /// spaces taken out, followed by the key. The lastClaimed of each purchase sent is kept.
        /// </summary>
        private (int, JToken) Update(ulong steamId, Dictionary<string, string> form)
        {
            if (!form.TryGetValue("data", out var json) || !form.TryGetValue("hash", out var hash))
                return (400, new JObject { ["error"] = "data and hash are required" });
            var data = JObject.Parse(json);
            var canonical = new JObject(data.Properties().OrderBy(p => p.Name)).ToString()
                .Replace("\r\n", "").Replace("\n", "").Replace(" ", "") + ApiKey;
            using (var sha256 = SHA256.Create())
            {
                var expected = string.Concat(sha256.ComputeHash(Encoding.UTF8.GetBytes(canonical)).Select(b => b.ToString("x2")));
                if (hash != expected)
                    return (403, new JObject { ["error"] = "Invalid hash" });
            }

            if (_purchases.TryGetValue(steamId, out var purchases))
                foreach (var sent in data["purchasedProducts"] ?? new JArray())
                foreach (var purchase in purchases.Where(p => (int)p["purchasedProductId"] == (int)sent["purchasedProductId"]))
                    purchase["lastClaimed"] = sent["lastClaimed"];
            return (200, new JObject { ["success"] = true });
        }

        private static Dictionary<string, string> ReadForm(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd().Split('&').Select(pair => pair.Split(new[] { '=' }, 2))
                    .ToDictionary(pair => Decode(pair[0]), pair => pair.Length > 1 ? Decode(pair[1]) : "");
        }

        private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    }
}
