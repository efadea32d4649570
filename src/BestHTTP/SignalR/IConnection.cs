/*
 * Defines the members of a SignalR connection: its negotiation result and a settable JSON encoder,
 * hooks that report messages, transport start, reconnect and abort, and errors, and helpers that
 * build request URIs, prepare requests and parse responses.
 */
using System;

using BestHTTP.SignalR.JsonEncoders;
using BestHTTP.SignalR.Messages;
using BestHTTP.SignalR.Transports;

namespace BestHTTP.SignalR
{
    public interface IConnection
    {
        NegotiationData NegotiationResult { get; }

        IJsonEncoder JsonEncoder { get; set; }

        void OnMessage(IServerMessage msg);

        void TransportStarted();

        void TransportReconnected();

        void TransportAborted();

        void Error(string reason);

        Uri BuildUri(RequestTypes type);
        
        /// <summary>
        /// This overload also takes the TransportBase that the URI is built for.
        /// </summary>
        Uri BuildUri(RequestTypes type, TransportBase transport);

        HTTPRequest PrepareRequest(HTTPRequest req, RequestTypes type);

        string ParseResponse(string responseStr);
    }
}
