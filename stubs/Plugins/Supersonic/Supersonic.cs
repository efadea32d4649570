// Stand-in for the Supersonic ads SDK: starts, but no ad is ever available, so no ad event is ever raised.
using System;

public sealed class Supersonic
{
    public static Supersonic Agent { get; } = new Supersonic();

    public void start() { }

    public void initRewardedVideo(string appKey, string userId) { }

    public void onPause() { }

    public void onResume() { }

    public bool isRewardedVideoAvailable() => false;

    public void showRewardedVideo(string placementName) { }

    /// <summary>
    /// Always empty in this stub; the SDK returns the device's advertising identifier.
    /// </summary>
    public string getAdvertiserId() => string.Empty;

    public void validateIntegration() { }
}

public sealed class SupersonicConfig
{
    public static SupersonicConfig Instance { get; } = new SupersonicConfig();

    public void setItemName(string itemName) { }
}

public static class SupersonicEvents
{
    public static event Action onRewardedVideoInitSuccessEvent;
    public static event Action<SupersonicError> onRewardedVideoInitFailEvent;
    public static event Action onRewardedVideoAdOpenedEvent;
    public static event Action<SupersonicPlacement> onRewardedVideoAdRewardedEvent;
    public static event Action onRewardedVideoAdClosedEvent;
    public static event Action<bool> onVideoAvailabilityChangedEvent;
    public static event Action onVideoStartEvent;
    public static event Action onVideoEndEvent;
}

public sealed class SupersonicError
{
}

public sealed class SupersonicPlacement
{
}
