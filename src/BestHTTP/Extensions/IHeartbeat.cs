/*
 * Implementers receive one TimeSpan argument on each heartbeat update call and return nothing.
 */
using System;

namespace BestHTTP.Extensions
{
    public interface IHeartbeat
    {
        void OnHeartbeatUpdate(TimeSpan dif);
    }
}
