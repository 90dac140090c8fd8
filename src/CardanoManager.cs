/*
 * Sends GET requests to the Cardano mainnet Blockfrost API as coroutines and passes either the
 * response text or the request's error message to callbacks. Each API call goes through ApiGet,
 * which adds the project_id header; the public methods pick the path and turn the text into the
 * caller's type with Newtonsoft. GetAllWalletAssets chains ApiGet page by page and calls back once
 * with the whole list. ProcessDetails parses an asset's JSON without a request, and
 * GetImageTexture fetches any URL, handing GIFs back as raw bytes rather than a texture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace IxvoVo.Aquarium
{
    /// <summary>
    /// Asks a Blockfrost-style chain API for transactions, stake addresses, wallet assets and asset
    /// details, and fetches NFT images.
    /// </summary>
    public class CardanoManager : MonoBehaviour
    {
        public const string APIROOT = "https://cardano-mainnet.blockfrost.io/api/v0/";
        public static CardanoManager Instance { get; set; }

        /// <summary>
        /// The API key, sent as the project_id header.
        /// </summary>
        public string ProjectId;

        public CardanoManager()
        {
            Instance = this;
        }

        /// <summary>
        /// Nothing is sent until the enumerator is run as a coroutine or yielded from one. Then
        /// exactly one of the two callbacks runs, and an exception thrown in a callback ends that
        /// coroutine.
        /// </summary>
        private IEnumerator ApiGet(string path, Action<string> callback, Action<string> error)
        {
            var www = UnityWebRequest.Get(APIROOT + path);
            www.SetRequestHeader("project_id", ProjectId);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                error(www.error);
            }
            else
            {
                callback(www.downloadHandler.text);
            }
        }

        /// <summary>
        /// A JSON error in the deserialising lambda throws rather than reaching error.
        /// </summary>
        public IEnumerator GetTransactionUTXOs(string hash, Action<transaction> callback, Action<string> error)
        {
            return ApiGet($"txs/{hash}/utxos", text => callback(JsonConvert.DeserializeObject<transaction>(text)), error);
        }

        public IEnumerator GetWalletStakeFromAddress(string walletAddress, Action<string> callback, Action<string> error)
        {
            return ApiGet($"addresses/{walletAddress}", text => callback(JsonConvert.DeserializeObject<address>(text).stake_address), error);
        }

        public void GetAllWalletAssetListFromBlockchain(string stake, string order, Action<List<assetinfo>> callback)
        {
            StartCoroutine(GetAllWalletAssets(stake, order, callback));
        }

        /// <summary>
        /// Pages of 100 until one holds fewer. A failed page ends it without a call back, since an
        /// empty list would wipe the wallet's assets.
        /// </summary>
        private IEnumerator GetAllWalletAssets(string stake, string order, Action<List<assetinfo>> callback)
        {
            var assets = new List<assetinfo>();
            // With 250 assets, pages 1 and 2 return 100 each and page 3 returns 50, which ends the
            // loop with 250. With exactly 200, page 3 comes back empty and its count of 0 ends it.
            for (int page = 1; ; page++)
            {
                // Reset each page so that a failed request, which leaves it null, is told apart
                // from a page that arrived. A body of JSON null ends the listing the same way.
                List<assetinfo> pageAssets = null;
                yield return ApiGet($"accounts/{stake}/addresses/assets?order={order}&count=100&page={page}",
                    text => pageAssets = JsonConvert.DeserializeObject<List<assetinfo>>(text),
                    message => Debug.Log("Unable to list the assets of " + stake + ": " + message));
                if (pageAssets == null)
                {
                    yield break;
                }
                assets.AddRange(pageAssets);
                if (pageAssets.Count < 100)
                {
                    break;
                }
            }
            callback(assets);
        }

        public IEnumerator GetNFTInfoFromBlockchain(string asset, bool flag, Action<string> contents, Action<string, string> error)
        {
            return ApiGet($"assets/{asset}", contents, message => error?.Invoke(asset, message));
        }

        /// <summary>
        /// Calls back at once with the image's IPFS hash, the name, the on-chain metadata, the
        /// base64 of the first HTML file and the hash of the first video file.
        /// </summary>
        public void ProcessDetails(string assetJson, Action<string, string, JToken, string, string> callback)
        {
            // Without an onchain_metadata key the ?. chain yields nulls throughout, so the
            // callback gets a null hash, name, metadata, HTML and video. Invalid JSON throws from
            // JObject.Parse.
            JToken metadata = JObject.Parse(assetJson)["onchain_metadata"];
            JToken image = metadata?["image"];
            string ipfshash = image != null && image.Type == JTokenType.String ? IpfsHash(image.ToString()) : null;
            string name = metadata?["name"]?.ToString();

            string encodeddata = null;
            string videohash = null;
            JArray files = metadata?["files"] as JArray;
            foreach (JToken file in files ?? new JArray())
            {
                string mediaType = file["mediaType"]?.ToString() ?? "";
                string src = JoinSource(file["src"]);
                // Only the first HTML file given as a base64 data URI counts; the prefix is cut
                // and the rest stays encoded.
                if (encodeddata == null && mediaType == "text/html" && src.StartsWith("data:text/html;base64,"))
                {
                    encodeddata = src.Substring("data:text/html;base64,".Length);
                }
                if (videohash == null && mediaType.StartsWith("video/"))
                {
                    videohash = IpfsHash(src);
                }
            }
            callback(ipfshash, name, metadata, encodeddata, videohash);
        }

        /// <summary>
        /// Cardano metadata splits long strings into arrays of strings.
        /// </summary>
        private static string JoinSource(JToken src)
        {
            return src is JArray parts ? string.Concat(parts.Select(p => p.ToString())) : src?.ToString() ?? "";
        }

        private static string IpfsHash(string uri)
        {
            if (uri.StartsWith("ipfs://"))
            {
                uri = uri.Substring("ipfs://".Length);
            }
            return uri.StartsWith("ipfs/") ? uri.Substring("ipfs/".Length) : uri;
        }

        public IEnumerator GetImageTexture(string url, Action<Texture2D> callback, Action<byte[]> gif, Action<string> error)
        {
            var www = UnityWebRequest.Get(url);
            yield return www.SendWebRequest();
            if (www.result != UnityWebRequest.Result.Success)
            {
                error(www.error);
                yield break;
            }
            byte[] bytes = www.downloadHandler.data;
            // The first three bytes of a GIF are the signature "GIF". Such a download goes to gif,
            // and neither callback nor error runs.
            if (bytes.Length >= 3 && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F')
            {
                gif(bytes);
                yield break;
            }
            // The 2x2 size is only a start: LoadImage resizes the texture to the decoded PNG or
            // JPG and returns false for other data.
            Texture2D texture = new Texture2D(2, 2);
            if (texture.LoadImage(bytes))
            {
                callback(texture);
            }
            else
            {
                error("Not an image: " + url);
            }
        }
    }
}
