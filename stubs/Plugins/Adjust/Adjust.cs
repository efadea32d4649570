// Stand-in for the Adjust SDK's com.adjust.sdk: accepts the configuration and events and drops them.
using System;
using UnityEngine;

namespace com.adjust.sdk
{
    public enum AdjustEnvironment { Sandbox, Production }

    public class Adjust : MonoBehaviour
    {
        public string appToken;

        /// <summary>
        /// Empty in this stub: nothing reaches Adjust's servers, unlike the SDK, which sends
        /// sessions and events.
        /// </summary>
        public static void start(AdjustConfig adjustConfig) { }

        public static void trackEvent(AdjustEvent adjustEvent) { }
    }

    public class AdjustConfig
    {
        public AdjustConfig(string appToken, AdjustEnvironment environment) { }

        public void setAttributionChangedDelegate(Action<AdjustAttribution> attributionChangedDelegate, string sceneName = "Adjust") { }
    }

    public class AdjustEvent
    {
        public AdjustEvent(string eventToken) { }

        public void setRevenue(double amount, string currency) { }

        public void setTransactionId(string transactionId) { }
    }

    public class AdjustAttribution
    {
        public string network;
        public string adgroup;
        public string campaign;
        public string creative;
        public string trackerName;
        public string trackerToken;
    }
}
