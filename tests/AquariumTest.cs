/*
 * Each test gets its own copy of the stub server's example data in a fresh temporary folder and
 * its own server on a free loopback port. The constructor walks up from the test binaries to the
 * folder holding Aquarium.sln, copies the example files, starts the server and points the host at
 * it and at a playfab subfolder through environment variables. Tests then call Start, or Login and
 * RegisterWithWallet, which call it, and drive the scenes with Do, reading or rewriting chain.json
 * and the saved files between steps. Parallel runs are off for the assembly because the engine and
 * the environment variables are shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets the example chain data and IPFS files in a temporary folder, the stub server on a
    /// free port, an empty PlayFab folder, and the host's scenes driven through the host's commands.
    /// </summary>
    public abstract class AquariumTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("aquarium").FullName;
        protected readonly StringWriter Output = new StringWriter();
        protected Host Host;
        private readonly StubServer.Server _server;

        protected AquariumTest()
        {
            var root = AppContext.BaseDirectory;
            // If no parent folder holds Aquarium.sln, root eventually becomes null and
            // Path.Combine throws, so the test fails in its constructor.
            while (!File.Exists(Path.Combine(root, "Aquarium.sln")))
            {
                root = Path.GetDirectoryName(root);
            }
            var example = Path.Combine(root, "stubs", "StubServer", "example");
            foreach (var file in Directory.GetFiles(example, "*", SearchOption.AllDirectories))
            {
                // Relative paths keep the example's folder layout, so chain.json lands directly in
                // Folder, where ChainFile looks for it.
                var target = Path.Combine(Folder, Path.GetRelativePath(example, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Port 0 asks the OS for any free port; the listener is stopped as soon as its number
            // is read, so the stub server can bind that same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new StubServer.Server(port, ChainFile, Folder);
            _server.Start();
            string server = $"http://127.0.0.1:{port}/";
            // Semicolon-separated pairs of a public URL prefix and the stub server address to use
            // in its place, covering the Blockfrost API, the IPFS gateway and the example file
            // host.
            Environment.SetEnvironmentVariable("AQUARIUM_URL_MAP", $"https://cardano-mainnet.blockfrost.io/api/v0/={server}api/v0/;https://infura-ipfs.io/={server};https://files.example/={server}");
            // Keeping the PlayFab folder inside Folder lets Saved and Save find its files and lets
            // Dispose delete them.
            Environment.SetEnvironmentVariable("AQUARIUM_PLAYFAB_DIR", Path.Combine(Folder, "playfab"));
        }

        protected string ChainFile { get { return Path.Combine(Folder, "chain.json"); } }

        /// <summary>Loads the host's scenes afresh, as a new page load would.</summary>
        protected void Start(string pageUrl = "https://aquarium.example/")
        {
            // This is set before the engine reset and the scene load, so each Start can load a
            // different page, such as one with the launchdemo query.
            Environment.SetEnvironmentVariable("AQUARIUM_PAGE_URL", pageUrl);
            Engine.Reset();
            Host = new Host(Output);
            Scenes.Load();
            Engine.RunFrame();
        }

        protected void Do(params string[] commands)
        {
            foreach (var command in commands)
            {
                Host.Execute(command);
            }
        }

        protected GameObject Find(string path) { return Host.Find(path); }
        protected T Get<T>(string path) { return Find(path).GetComponent<T>(); }
        protected string Text(string path) { return Get<TMP_Text>(path).text; }
        protected int Children(string path) { return Find(path).transform.childCount; }

        /// <summary>
        /// Unlike Login, this does not call Start, so it acts on whatever page is loaded; a second
        /// call in the same page types into both fields again.
        /// </summary>
        protected void Register(string user = "fishfan", string password = "secret123")
        {
            Do("wait 0.5", $"type Username {user}", $"type Password {password}", "click RegisterButton", "wait 4");
        }

        protected void Login(string user = "fishfan", string password = "secret123")
        {
            Start();
            Do("wait 0.5", $"type Username {user}", $"type Password {password}", "click LoginButton", "wait 4");
        }

        /// <summary>
        /// Every read parses chain.json afresh, so changes to the returned object reach the
        /// server's data only when the object is assigned back, as AddTransaction does.
        /// </summary>
        protected JObject Chain
        {
            get { return JObject.Parse(File.ReadAllText(ChainFile)); }
            set { File.WriteAllText(ChainFile, value.ToString()); }
        }

        protected void AddTransaction(string id, long lovelace, string from = "addr1qxexamplewalletone")
        {
            var chain = Chain;
            // The transaction has one input of 9000000 lovelace from the sender and one output of
            // the given amount to addr1qxaquarium; for lovelace 2000100 the output quantity is
            // '2000100'. Json.NET accepts the single quotes.
            chain["transactions"][id] = JObject.Parse($"{{'inputs':[{{'address':'{from}','amount':[{{'unit':'lovelace','quantity':'9000000'}}]}}],'outputs':[{{'address':'addr1qxaquarium','amount':[{{'unit':'lovelace','quantity':'{lovelace}'}}]}}]}}");
            Chain = chain;
        }

        /// <summary>Registers, then links the example's first wallet by sending the requested amount.</summary>
        protected void RegisterWithWallet(string from = "addr1qxexamplewalletone")
        {
            Start();
            Register();
            Do("click AccountButton");
            // The Amount field is in ADA; multiplying by one million and rounding gives lovelace,
            // so a field of 2.0001 makes a transaction of 2000100.
            AddTransaction("tx" + from, (long)Math.Round(double.Parse(Get<TMP_InputField>("Amount").text) * 1000000), from);
            Do("type Transaction tx" + from, "click LinkButton", "wait 3");
        }

        protected JObject Saved(string file)
        {
            // The file is looked up by name in every subfolder of playfab; Single throws unless
            // exactly one match exists.
            return JObject.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "playfab"), file, SearchOption.AllDirectories).Single()));
        }

        protected void Save(string file, object content)
        {
            var path = Directory.GetFiles(Path.Combine(Folder, "playfab"), file, SearchOption.AllDirectories).Single();
            // This overwrites the one existing copy in place; if the file has not been saved yet,
            // Single throws.
            File.WriteAllText(path, JToken.FromObject(content).ToString());
        }

        public void Dispose()
        {
            // The server is stopped before the folder it serves is deleted.
            _server.Stop();
            Engine.Reset();
            Directory.Delete(Folder, true);
        }
    }
}
