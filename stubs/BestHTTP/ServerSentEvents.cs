// Stand-in for BestHTTP's server-sent-events types that the linked EventSource.cs names, and no more.
namespace BestHTTP.ServerSentEvents
{
    public sealed class EventSource
    {
    }

    public sealed class Message
    {
    }
}
