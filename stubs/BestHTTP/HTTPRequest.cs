// Stand-in for BestHTTP's HTTPRequest: sends for real through HttpClient on a background task; HTTPManager hands the callback to the main loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BestHTTP.Cookies;

namespace BestHTTP
{
    public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

    public sealed class HTTPRequest
    {
        private readonly Dictionary<string, List<string>> headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        public Uri Uri { get; private set; }
        public HTTPMethods MethodType { get; set; }
        public OnRequestFinishedDelegate Callback { get; set; }
        public byte[] RawData { get; set; }
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
        public HTTPRequestStates State { get; private set; }
        public Exception Exception { get; private set; }
        internal HTTPResponse Response { get; private set; }

        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = methodType;
            Callback = callback;
        }

        public void AddHeader(string name, string value)
        {
            if (!headers.TryGetValue(name, out var values))
                headers[name] = values = new List<string>();
            values.Add(value);
        }

        /// <summary>
        /// Sends at once on a thread-pool task, with no per-server connection limit as in
        /// BestHTTP's HTTPManager.
        /// </summary>
        public HTTPRequest Send()
        {
            HTTPManager.Setup();
            State = HTTPRequestStates.Processing;
            Exception = null;
            Response = null;
            Task.Run(Process);
            return this;
        }

        private async Task Process()
        {
            using var timeout = new CancellationTokenSource(Timeout);
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(MethodType.ToString().ToUpperInvariant()), Uri);
                if (RawData != null)
                    message.Content = new ByteArrayContent(RawData);
                foreach (var header in headers.Where(h => !h.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase)))
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                        message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                string cookies = CookieJar.Header(Uri, headers.TryGetValue("Cookie", out var own) ? string.Join("; ", own) : "");
                if (cookies.Length > 0)
                    message.Headers.TryAddWithoutValidation("Cookie", cookies);
                using var answer = await HTTPManager.Client(ConnectTimeout).SendAsync(message, timeout.Token);
                byte[] data = await answer.Content.ReadAsByteArrayAsync(timeout.Token);
                var response = new HTTPResponse((int)answer.StatusCode, data, answer.Headers.Concat(answer.Content.Headers));
                CookieJar.Set(Uri, response.GetHeaderValues("Set-Cookie"));
                Response = response;
                State = HTTPRequestStates.Finished;
            }
            catch (Exception e)
            {
                Exception = e;
                State = timeout.IsCancellationRequested ? HTTPRequestStates.TimedOut
                    : IsTimeout(e) ? HTTPRequestStates.ConnectionTimedOut : HTTPRequestStates.Error;
            }
            HTTPManager.Finished(this);
        }

        private static bool IsTimeout(Exception e)
        {
            for (; e != null; e = e.InnerException)
                if (e is TimeoutException)
                    return true;
            return false;
        }
    }
}
