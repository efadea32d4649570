/*
 * Lists the SignalR message kinds, from KeepAlive at zero through Progress at six.
 */
using System;

namespace BestHTTP.SignalR
{
    public enum MessageTypes
    {
        KeepAlive,
        Data,
        Multiple,
        Result,
        Failure,
        MethodCall,
        Progress
    }
}
