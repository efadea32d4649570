// Stand-in for BestHTTP's HTTPManager and its HTTPUpdateDelegator: shared HttpClients, and a hidden component whose Update calls the finished requests' callbacks on the main loop.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using UnityEngine;

namespace BestHTTP
{
    public static class HTTPManager
    {
        private static readonly ConcurrentDictionary<TimeSpan, HttpClient> clients = new ConcurrentDictionary<TimeSpan, HttpClient>();
        private static readonly ConcurrentQueue<HTTPRequest> finished = new ConcurrentQueue<HTTPRequest>();
        private static HTTPUpdateDelegator delegator;

        /// <summary>
        /// Stored but read by nothing here; in BestHTTP it makes new requests use its alternate TLS
        /// handler.
        /// </summary>
        public static bool UseAlternateSSLDefaultValue { get; set; }

        internal static void Setup()
        {
            if (delegator != null)
                return;
            var go = new GameObject("HTTP Update Delegator");
            UnityEngine.Object.DontDestroyOnLoad(go);
            delegator = go.AddComponent<HTTPUpdateDelegator>();
        }

        internal static HttpClient Client(TimeSpan connectTimeout) => clients.GetOrAdd(connectTimeout, t => new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = t > TimeSpan.Zero ? t : System.Threading.Timeout.InfiniteTimeSpan,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.All
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan });

        internal static void Finished(HTTPRequest request) => finished.Enqueue(request);

        internal static void OnUpdate()
        {
            while (finished.TryDequeue(out var request))
            {
                try
                {
                    request.Callback?.Invoke(request, request.Response);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public sealed class HTTPUpdateDelegator : MonoBehaviour
    {
        private void Update() => HTTPManager.OnUpdate();
    }
}
