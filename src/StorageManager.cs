/*
 * Reads and writes text files in a blob storage container over HTTP, using Unity coroutines. The
 * file name is formatted into a write URL that carries a signed access query string, or into a
 * plain read URL. Callers must run both methods with StartCoroutine.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System;

namespace IxvoVo.Aquarium
{
    public class StorageManager : MonoBehaviour
    {
        /// <summary>
        /// Set to the most recently constructed instance.
        /// </summary>
        public static StorageManager Instance { get; set; }

        /// <summary>
        /// URLs with access tokens
        /// </summary>
        private const string PUTURL = "https://files.example/nftgallery/storage/{0}?sp=racw&st=2021-09-24T11:01:23Z&se=2121-09-24T19:01:23Z&spr=https&sv=2020-08-04&sr=c&sig=YOUR_SAS_SIGNATURE";
        private const string GETURL = "https://files.example/nftgallery/storage/{0}";

        public StorageManager()
        {
            Instance = this;
        }

        public IEnumerator PutFile(string fileName, string contents)
        {
            var url = string.Format(PUTURL, fileName);

            var www = UnityWebRequest.Put(url, contents);
            // Blob storage requires the blob type header on a whole-blob PUT. BlockBlob replaces
            // the stored file with the request body.
            www.SetRequestHeader("x-ms-blob-type", "BlockBlob");

            yield return www.SendWebRequest();

            // Failures are only logged, and the caller receives no result.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.Log(www.error);
            }
        }

        public IEnumerator GetFile(string filename, Action<bool, string> callback)
        {
            var www = UnityWebRequest.Get(string.Format(GETURL, filename));
            yield return www.SendWebRequest();

            var success = true;
            if (www.result != UnityWebRequest.Result.Success)
            {
                success = false;
                Debug.Log(www.error);
            }
            
            // The callback also runs on failure, with success set to false and whatever body text
            // was received.
            callback(success, www.downloadHandler.text);
        }
    }
}
