// Stand-in for BestHTTP's HTTPResponse: status, body and headers of a finished request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BestHTTP
{
    public sealed class HTTPResponse
    {
        private readonly byte[] data;
        private readonly Dictionary<string, List<string>> headers;
        private string dataAsText;

        internal HTTPResponse(int statusCode, byte[] data, IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            StatusCode = statusCode;
            this.data = data;
            this.headers = headers.GroupBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.SelectMany(h => h.Value).ToList(), StringComparer.OrdinalIgnoreCase);
        }

        public int StatusCode { get; }

        public bool IsSuccess => (StatusCode >= 200 && StatusCode < 300) || StatusCode == 304;

        public string DataAsText => dataAsText ??= data == null ? null : Encoding.UTF8.GetString(data);

        public List<string> GetHeaderValues(string name) => headers.TryGetValue(name, out var values) ? values : null;
    }
}
