/*
 * Declares a callback type that takes a single ConnectionBase and returns nothing.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace BestHTTP
{
    internal delegate void HTTPConnectionRecycledDelegate(ConnectionBase conn);
}
