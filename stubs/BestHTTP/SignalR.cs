// Stand-in for BestHTTP's SignalR types that the linked SignalR files name, and no more.
namespace BestHTTP.SignalR
{
    public sealed class Connection
    {
    }

    public sealed class NegotiationData
    {
    }
}

namespace BestHTTP.SignalR.JsonEncoders
{
    public interface IJsonEncoder
    {
    }
}

namespace BestHTTP.SignalR.Messages
{
    public interface IServerMessage
    {
    }
}

namespace BestHTTP.SignalR.Transports
{
    public abstract class TransportBase
    {
    }
}
