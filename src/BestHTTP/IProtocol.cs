/*
 * Exposes whether a protocol is closed, plus one method that handles its events.
 */
namespace BestHTTP
{
    public interface IProtocol
    {
        bool IsClosed { get; }

        void HandleEvents();
    }
}
