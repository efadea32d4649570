/*
 * Collects timestamped combat events in memory and turns them into JSON on demand. Creating a
 * CombatLog replaces the static Instance and records a START event that names the enemy ship.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class CombatLog
{
    public enum EventType
    {
        ASSIGN, SHOOT, DAMAGE, DESTROY, START, DEBUG, EVENT, PREMIUM_ABILTIY, REVIVE
    }

    [Serializable]
    public class CombatLogEvent
    {
        public DateTime date;
        public EventType eventType;
        public bool isPlayer;
        public string msg;

        public CombatLogEvent(EventType eventTypeIn, bool isPlayerIn, string msgIn)
        {
            eventType = eventTypeIn;
            isPlayer = isPlayerIn;
            msg = msgIn;
            date = TitanTime.TitanUtcNow();
        }
    }

    static public CombatLog Instance { get; private set; }

    private readonly List<CombatLogEvent> log;

    /// <summary>
    /// SceneController's EnemyShip must already be set, because the START entry reads its ShipId.
    /// </summary>
    public CombatLog()
    {
        Instance = this;
        log = new List<CombatLogEvent>();
        Log(EventType.START, true, "enemy:" + SceneController.Instance.EnemyShip.ShipController.ShipId);
    }

    public void Log(EventType eventType, bool isPlayer, string message)
    {
        log.Add(new CombatLogEvent(eventType, isPlayer, message));
    }

    public void Print()
    {
        Debug.Log(SerializeLog());
    }

    public string SerializeLog()
    {
        // Serializes the whole event list with the shared CommunicationUtils converters, so dates
        // and enums follow those converters.
        return JsonConvert.SerializeObject(log, CommunicationUtils.converters);
    }
}
