/*
 * Lists the supported protocols; Unknown is zero, so it is the default value.
 */
namespace BestHTTP
{
    public enum SupportedProtocols
    {
        Unknown,
        HTTP,
        WebSocket,
        ServerSentEvents
    }
}
