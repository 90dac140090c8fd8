// Stand-in for the outside servers the game calls, on 127.0.0.1: a Blockfrost-style chain API
// (/api/v0/), an IPFS gateway (/ipfs/<cid>) and the blob store (/nftgallery/storage/<name>).
// Usage: StubServer <port> <data.json> <folder>. The data file is read afresh on each request; the
// gateway serves <folder>/ipfs/<cid>; blobs are kept in <folder>/storage/.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public class Server
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly string _folder;

        public Server(int port, string dataFile, string folder)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _dataFile = dataFile;
            _folder = folder;
        }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1], args[2]);
            server.Start();
            Console.WriteLine($"Stub server on http://127.0.0.1:{args[0]}/");
            Task.Delay(-1).Wait();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var (status, body, type) = Answer(context.Request);
                response.StatusCode = status;
                response.ContentType = type;
                response.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception e)
            {
                response.StatusCode = 500;
                var body = Json(new JObject { ["status_code"] = 500, ["error"] = "Internal Server Error", ["message"] = e.Message });
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }

        private static byte[] Json(JToken token)
        {
            return Encoding.UTF8.GetBytes(token.ToString(Formatting.None));
        }

        private static (int, byte[], string) NotFound(string message)
        {
            return (404, Json(new JObject { ["status_code"] = 404, ["error"] = "Not Found", ["message"] = message }), "application/json");
        }

        private (int, byte[], string) Answer(HttpListenerRequest request)
        {
            string[] parts = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts.Length == 2 && parts[0] == "ipfs" && request.HttpMethod == "GET")
            {
                return File(Path.Combine(_folder, "ipfs"), parts[1]);
            }
            if (parts.Length == 3 && parts[0] == "nftgallery" && parts[1] == "storage")
            {
                string storage = Path.Combine(_folder, "storage");
                if (request.HttpMethod == "PUT")
                {
                    // Only the blob-type header is checked and no key or signature is asked for,
                    // whereas Azure Blob Storage refuses an unauthorised PUT.
                    if (request.Headers["x-ms-blob-type"] != "BlockBlob")
                    {
                        return (400, Encoding.UTF8.GetBytes("x-ms-blob-type: BlockBlob is required"), "text/plain");
                    }
                    Directory.CreateDirectory(storage);
                    using (var file = System.IO.File.Create(Path.Combine(storage, Path.GetFileName(parts[2]))))
                    {
                        request.InputStream.CopyTo(file);
                    }
                    return (201, new byte[0], "text/plain");
                }
                return File(storage, parts[2]);
            }
            // No project_id header is asked for, whereas Blockfrost refuses a request that lacks
            // one.
            if (parts.Length > 2 && parts[0] == "api" && parts[1] == "v0" && request.HttpMethod == "GET")
            {
                return Chain(parts.Skip(2).ToArray(), request);
            }
            return NotFound("No such route");
        }

        private static (int, byte[], string) File(string folder, string name)
        {
            string path = Path.Combine(folder, Path.GetFileName(name));
            return System.IO.File.Exists(path) ? (200, System.IO.File.ReadAllBytes(path), "application/octet-stream") : NotFound(name + " not found");
        }

        /// <summary>The chain routes, from the data file's transactions, addresses and assets.</summary>
        private (int, byte[], string) Chain(string[] route, HttpListenerRequest request)
        {
            var data = JObject.Parse(System.IO.File.ReadAllText(_dataFile));
            JToken found = null;
            if (route.Length == 3 && route[0] == "txs" && route[2] == "utxos")
            {
                found = data["transactions"]?[route[1]];
                if (found != null)
                {
                    found = new JObject { ["hash"] = route[1], ["inputs"] = found["inputs"], ["outputs"] = found["outputs"] };
                }
            }
            else if (route.Length == 2 && route[0] == "addresses")
            {
                found = data["addresses"]?[route[1]];
                if (found != null)
                {
                    // Only address, stake_address and amount are returned, whereas Blockfrost's
                    // address record also carries type and script.
                    found = new JObject { ["address"] = route[1], ["stake_address"] = found["stake_address"], ["amount"] = found["amount"] };
                }
            }
            else if (route.Length == 2 && route[0] == "assets")
            {
                found = data["assets"]?[route[1]];
            }
            else if (route.Length == 4 && route[0] == "accounts" && route[2] == "addresses" && route[3] == "assets")
            {
                found = AccountAssets(data, route[1], request);
            }
            return found == null ? NotFound("The requested component has not been found.") : (200, Json(found), "application/json");
        }

        /// <summary>The assets held at every address of the stake, summed by unit, ordered by unit and paged.</summary>
        private static JToken AccountAssets(JObject data, string stake, HttpListenerRequest request)
        {
            var addresses = ((JObject)data["addresses"] ?? new JObject()).Properties().Where(p => (string)p.Value["stake_address"] == stake).ToList();
            if (addresses.Count == 0)
            {
                return null;
            }
            var units = addresses.SelectMany(a => a.Value["amount"] ?? new JArray())
                .Where(a => (string)a["unit"] != "lovelace")
                .GroupBy(a => (string)a["unit"])
                .Select(g => new JObject { ["unit"] = g.Key, ["quantity"] = g.Sum(a => decimal.Parse((string)a["quantity"])).ToString() });
            units = request.QueryString["order"] == "desc" ? units.OrderByDescending(u => (string)u["unit"], StringComparer.Ordinal) : units.OrderBy(u => (string)u["unit"], StringComparer.Ordinal);
            int count = int.TryParse(request.QueryString["count"], out var c) ? Math.Clamp(c, 1, 100) : 100;
            int page = int.TryParse(request.QueryString["page"], out var p) ? Math.Max(p, 1) : 1;
            return new JArray(units.Skip((page - 1) * count).Take(count));
        }
    }
}
