/*
 * Declares the callback signatures a SignalR Connection raises and the ConnectionStates it moves
 * through. Each delegate takes the Connection first. State changes carry both the old and the new
 * ConnectionStates, and the prepare-request hook also receives the HTTPRequest and its
 * RequestTypes.
 */
using BestHTTP.Logger;
using BestHTTP.SignalR.JsonEncoders;

namespace BestHTTP.SignalR
{
#region Delegates

    public delegate void OnStateChanged(Connection connection, ConnectionStates oldState, ConnectionStates newState);
    public delegate void OnConnectedDelegate(Connection connection);
    public delegate void OnClosedDelegate(Connection connection);
    public delegate void OnNonHubMessageDelegate(Connection connection, object data);
    /// <summary>
    /// This is a separate type from the ServerSentEvents OnErrorDelegate because each sits in its
    /// own namespace.
    /// </summary>
    public delegate void OnErrorDelegate(Connection connection, string error);
    public delegate void OnPrepareRequestDelegate(Connection connection, HTTPRequest req, RequestTypes type);
    
#endregion

    public enum ConnectionStates
    {
        Initial, 
        Authenticating,
        Negotiating, 
        Connecting, 
        Connected, 
        Reconnecting,
        Closed
    }
}
