// Stand-in for Unity's WWW and WWWForm: fetches for real over HTTP with HttpClient on a background task.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;
        string failure;
        byte[] body = new byte[0];
        Dictionary<string, string> headers = new Dictionary<string, string>();
        AssetBundle bundle;
        Texture2D image;

        public WWW(string url) : this(url, null, null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            var request = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
            if (postData != null)
            {
                request.Content = new ByteArrayContent(postData);
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
            }
            if (headers != null)
                foreach (var header in headers)
                {
                    if (request.Content != null && header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                    {
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    else request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            Task.Run(() => Fetch(request));
        }

        async Task Fetch(HttpRequestMessage request)
        {
            try
            {
                using (HttpResponseMessage response = await client.SendAsync(request, cancel.Token))
                {
                    body = await response.Content.ReadAsByteArrayAsync();
                    var read = new Dictionary<string, string>();
                    read["STATUS"] = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    foreach (var header in response.Headers) read[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
                    foreach (var header in response.Content.Headers) read[header.Key.ToUpperInvariant()] = string.Join(", ", header.Value);
                    headers = read;
                    if (!response.IsSuccessStatusCode) failure = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                failure = e.Message;
            }
            finally
            {
                request.Dispose();
                done = true;
            }
        }

        public string url { get; }
        public bool isDone { get { return done; } }
        public string error { get { return done ? failure : null; } }
        public byte[] bytes { get { return done ? body : new byte[0]; } }
        public string text { get { return done ? Encoding.UTF8.GetString(body) : ""; } }
        public Dictionary<string, string> responseHeaders { get { return done ? headers : new Dictionary<string, string>(); } }
        /// <summary>
        /// Unlike Unity, which builds the bundle from the downloaded data, a successful download
        /// here gives an empty AssetBundle, made once and kept; a failed or unfinished download
        /// gives null.
        /// </summary>
        public AssetBundle assetBundle { get { return done && failure == null ? bundle ?? (bundle = new AssetBundle()) : null; } }
        /// <summary>
        /// The body is never decoded: texture is always the same 1×1 Texture2D named after the url,
        /// even before the download ends or after it fails. Unity builds the texture from the
        /// downloaded image data.
        /// </summary>
        public Texture2D texture { get { return image ?? (image = new Texture2D(1, 1) { name = url }); } }
        public override bool keepWaiting { get { return !done; } }

        /// <summary>
        /// The version is ignored and nothing is cached, so every call starts a new download,
        /// unlike Unity, which can serve a cached copy for the same url and version.
        /// </summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }

        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }

        public void Dispose() { if (!done) cancel.Cancel(); }
    }

    public class WWWForm
    {
        readonly StringBuilder fields = new StringBuilder();

        public void AddField(string fieldName, string value)
        {
            if (fields.Length > 0) fields.Append('&');
            fields.Append(WebUtility.UrlEncode(fieldName)).Append('=').Append(WebUtility.UrlEncode(value));
        }

        public byte[] data { get { return Encoding.UTF8.GetBytes(fields.ToString()); } }
    }
}
