// Stand-in for the deltaDNA SDK's DeltaDNA: builds events as the SDK does and drops them.
using System.Collections.Generic;

namespace DeltaDNA
{
    public class DDNA
    {
        public static DDNA Instance { get; } = new DDNA();

        public string ClientVersion { get; set; }

        public PushNotifications AndroidNotifications { get; } = new PushNotifications();

        public void StartSDK(string envKey, string collectURL, string engageURL, string userID) { }

        public void NewSession() { }

        public void RecordEvent(GameEvent gameEvent) { }
    }

    public class PushNotifications
    {
        /// <summary>
        /// Does nothing in this stub, unlike the SDK, whose call asks the platform's push service
        /// to register the device.
        /// </summary>
        public void RegisterForPushNotifications() { }
    }

    public class GameEvent
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public GameEvent(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public GameEvent AddParam(string key, object value)
        {
            parameters[key] = value;
            return this;
        }

        public Dictionary<string, object> AsDictionary() =>
            new Dictionary<string, object> { { "eventName", Name }, { "eventParams", parameters } };
    }
}
