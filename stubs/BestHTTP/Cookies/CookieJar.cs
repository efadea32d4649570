// Stand-in for BestHTTP's BestHTTP.Cookies.CookieJar: keeps the cookies servers set and sends them with later requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BestHTTP.Cookies
{
    public static class CookieJar
    {
        /// <summary>
        /// Memory only in this stub; BestHTTP also saves cookies to disk, so they outlive a
        /// restart.
        /// </summary>
        private static CookieContainer cookies = new CookieContainer();

        public static void Clear() => cookies = new CookieContainer();

        internal static void Set(Uri uri, List<string> setCookies)
        {
            foreach (string value in setCookies ?? new List<string>())
            {
                try { cookies.SetCookies(uri, value); }
                catch (CookieException) { }
            }
        }

        internal static string Header(Uri uri, string own)
        {
            var names = own.Split(';').Select(p => p.Split('=')[0].Trim()).ToHashSet();
            var all = new[] { own }.Concat(cookies.GetCookies(uri).Where(c => !names.Contains(c.Name)).Select(c => c.Name + "=" + c.Value));
            return string.Join("; ", all.Where(s => s.Length > 0));
        }
    }
}
