/*
 * Declares the callback signatures an EventSource raises for general events, messages, state
 * changes, errors and named events, and the States it moves through. Each delegate takes the
 * EventSource first, and only the retry delegate returns a value.
 */
using BestHTTP.Extensions;
using BestHTTP.Logger;

namespace BestHTTP.ServerSentEvents
{
#region Delegates
    public delegate void OnGeneralEventDelegate(EventSource eventSource);
    public delegate void OnMessageDelegate(EventSource eventSource, Message message);
    public delegate void OnStateChangedDelegate(EventSource eventSource, States oldState, States newState);
    public delegate void OnErrorDelegate(EventSource eventSource, string error);
    public delegate void OnEventDelegate(EventSource eventSource, Message message);
    public delegate bool OnRetryDelegate(EventSource eventSource);
#endregion

    /// <summary>
    /// States run in declaration order from Initial at zero to Closed at five.
    /// </summary>
    public enum States
    {
        Initial,
        Connecting,
        Open, 
        Retrying, 
        Closing, 
        Closed
    };
}
