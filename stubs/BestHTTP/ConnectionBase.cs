// Stand-in for BestHTTP's ConnectionBase, named only by the linked HTTPConnectionRecycledDelegate.
namespace BestHTTP
{
    internal abstract class ConnectionBase
    {
    }
}
