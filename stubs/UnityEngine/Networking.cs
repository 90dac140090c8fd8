// Stand-in for Unity's UnityWebRequest: real HTTP through HttpClient. AQUARIUM_URL_MAP maps URL
// prefixes to others ("from=to;from=to", first match wins), so outside servers can be replaced by a
// server on this machine. A request sent in one frame is complete at the next.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends each request on a worker task through one shared HttpClient, after rewriting its URL
    /// with MapUrl. The task fills in the response bytes, result and error, then marks the
    /// operation done. A status of 400 or higher gives ProtocolError, and a thrown exception gives
    /// ConnectionError.
    /// </summary>
    public class DownloadHandler
    {
        public byte[] data { get; internal set; } = new byte[0];
        public string text { get { return Encoding.UTF8.GetString(data); } }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal volatile bool done;
        public override bool isDone { get { return done; } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        /// <summary>
        /// Requests time out after 30 seconds here; Unity's default timeout of 0 means no limit.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private byte[] body;

        public string url { get; set; }
        public string method { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest { url = uri, method = "GET" };
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return new UnityWebRequest { url = uri, method = "PUT", body = Encoding.UTF8.GetBytes(bodyData) };
        }

        public void SetRequestHeader(string name, string value)
        {
            headers[name] = value;
        }

        internal static string MapUrl(string url)
        {
            foreach (var entry in (Environment.GetEnvironmentVariable("AQUARIUM_URL_MAP") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int split = entry.IndexOf('=');
                if (split > 0 && url.StartsWith(entry.Substring(0, split), StringComparison.Ordinal))
                {
                    return entry.Substring(split + 1) + url.Substring(split);
                }
            }
            return url;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            var message = new HttpRequestMessage(new HttpMethod(method), MapUrl(url));
            if (body != null)
            {
                message.Content = new ByteArrayContent(body);
            }
            foreach (var header in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            Engine.pendingRequests.Add(Task.Run(async () =>
            {
                try
                {
                    using (var response = await client.SendAsync(message))
                    {
                        int responseCode = (int)response.StatusCode;
                        downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                        result = responseCode >= 400 ? Result.ProtocolError : Result.Success;
                        error = responseCode >= 400 ? $"HTTP/1.1 {responseCode} {response.ReasonPhrase}" : null;
                    }
                }
                catch (Exception e)
                {
                    result = Result.ConnectionError;
                    error = "Cannot connect to destination host: " + e.Message;
                }
                operation.done = true;
            }));
            return operation;
        }

        public void Dispose()
        {
        }
    }
}
