using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Shows rewarded video ads through the Supersonic SDK and reports once per ad whether the reward
/// was earned.
/// </summary>
public class AdManager : MonoBehaviour
{

    public enum AdType
    {
        REVIVE = 0,
        ENERGY = 1,
        TREASUREBOX = 2,
        DEBUG = 3,
    }

    public static AdManager Instance;

    /// <summary>
    /// True from showing an ad until its callback has run.
    /// </summary>
    public bool AdInProgress;

    /// <summary>
    /// Holds one pending callback only; a second ShowVideoAd before the first ends replaces it.
    /// </summary>
    private KeyValuePair<string, UnityEngine.Events.UnityAction<bool>> callbacks;
    private bool watchedAdSuccessful;
    private AdType currentVideoAdType;


    internal void Awake()
    {
        Instance = this;
    }


    public void Init()
    {
        callbacks = new KeyValuePair<string, UnityAction<bool>>();

        watchedAdSuccessful = false;
        AdInProgress = false;

        Supersonic.Agent.start();
        string appKey = "YOUR_SUPERSONIC_APP_KEY";
        Supersonic.Agent.initRewardedVideo(appKey, PlayerDataManager.Instance.playerUUID);
    }

    internal void OnApplicationPause(bool isPaused)
    {
        if (isPaused)
        {
            Supersonic.Agent.onPause();
        }
        else
        {
            Supersonic.Agent.onResume();
        }
    }

    public bool VideoAdAvailable()
    {
        // Ads are never offered while a tutorial controller exists.
        if (TutorialController.Instance != null)
        {
            return false;
        }
        return PlayerDataManager.Instance.VideoAdsEnabled && Supersonic.Agent.isRewardedVideoAvailable();
    }

    public void ShowVideoAd(AdType adType, UnityAction<bool> callback)
    {
        if (!VideoAdAvailable())
        {
            // When no ad can be shown the callback runs at once with false, so callers always get
            // an answer.
            callback(false);
            return;
        }
        currentVideoAdType = adType;
        string itemName = adType.ToString();
        AdInProgress = true;
        // The item name is the enum name, e.g. "ENERGY", and is passed as the SDK placement.
        callbacks = new KeyValuePair<string, UnityAction<bool>>(itemName, callback);
        Analytics.RewardedVideoAdStarted(adType);
        CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
        Debug.Log("Starting video ad " + adType);
        SupersonicConfig.Instance.setItemName(itemName);
        Supersonic.Agent.showRewardedVideo(itemName);
    }

    #region SDK callbacks

    /// <summary>
    /// Listeners are added and removed with enable and disable so the static SDK events never call
    /// a disabled manager.
    /// </summary>
    internal void OnEnable()
    {
        Debug.Log("OnEnable - register event listeners");

        // Rewarded Video
        SupersonicEvents.onRewardedVideoInitSuccessEvent += RewardedVideoInitSuccessEvent;
        SupersonicEvents.onRewardedVideoInitFailEvent += RewardedVideoInitFailEvent;
        SupersonicEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
        SupersonicEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
        SupersonicEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;

        // events for both Interstitial and Rewarded video
        // only the later will these events play a role for
        // both Interstatial and Rewarded Video

        SupersonicEvents.onVideoAvailabilityChangedEvent += VideoAvailabilityChangedEvent;
        SupersonicEvents.onVideoStartEvent += VideoStartEvent;
        SupersonicEvents.onVideoEndEvent += VideoEndEvent;

    }

    internal void OnDisable()
    {
        Debug.Log("OnDisable - deregister event listeners");

        // Rewarded Video
        SupersonicEvents.onRewardedVideoInitSuccessEvent -= RewardedVideoInitSuccessEvent;
        SupersonicEvents.onRewardedVideoInitFailEvent -= RewardedVideoInitFailEvent;
        SupersonicEvents.onRewardedVideoAdOpenedEvent -= RewardedVideoAdOpenedEvent;
        SupersonicEvents.onRewardedVideoAdRewardedEvent -= RewardedVideoAdRewardedEvent;
        SupersonicEvents.onRewardedVideoAdClosedEvent -= RewardedVideoAdClosedEvent;

        // events for both Interstitial and Rewarded video
        // only the later will these events play a role for
        // both Interstatial and Rewarded Video
        SupersonicEvents.onVideoAvailabilityChangedEvent -= VideoAvailabilityChangedEvent;
        SupersonicEvents.onVideoStartEvent -= VideoStartEvent;
        SupersonicEvents.onVideoEndEvent -= VideoEndEvent;

    }

    #region Rewarded Video callback handlers
    void RewardedVideoInitSuccessEvent()
    {
        Debug.Log("video init successful");
    }

    void RewardedVideoInitFailEvent(SupersonicError error)
    {
        Debug.Log("Init rewarded video error " + error);
    }
    /************* RewardedVideo A" Events *************/
    /// <summary>
    /// Invoked when the RewardedVideo ad view has opened.
    /// </summary>
    void RewardedVideoAdOpenedEvent()
    {
        Debug.Log("video opened");
    }

    /// <summary>
    /// Invoked when the user is about to return to the application after closing the RewardedVideo ad.
    /// </summary>
    void RewardedVideoAdClosedEvent()
    {
        Debug.Log("video closed");


        // The close and reward events can arrive in either order, so a close before the reward
        // waits for it.
        if (watchedAdSuccessful)
        {
            finishVideo();
        }
        else
        {
            StartCoroutine(WaitForRewardEvent());
        }
    }

    private void finishVideo()
    {
        Debug.Log(@"video finished success: " + watchedAdSuccessful);
        bool success = watchedAdSuccessful;
        AdInProgress = false;
        CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        // Reset before the callback runs so a new ad started from inside it begins clean.
        watchedAdSuccessful = false;

        callbacks.Value(success);
    }

    private IEnumerator WaitForRewardEvent()
    {
        Debug.Log(@"waiting for video reward event to happen");
        // Up to ten seconds of real time for the reward event, unaffected by timeScale.
        float waitUntil = Time.realtimeSinceStartup + 10f;
        while (!watchedAdSuccessful && Time.realtimeSinceStartup < waitUntil)
        {
            yield return null;
        }
        finishVideo();

    }

    /// <summary>
    /// Invoked when there is a change in the ad availability status.
    /// </summary>
    /// <param name="available"> 
    /// value will change to true when rewarded videos are available.
    /// You can then show the video by calling showRewardedVideo().
    /// Value will change to false when no videos are available.
    /// </param>
    void VideoAvailabilityChangedEvent(bool available)
    {
        bool isAds = available;
        Debug.Log("video avilable: " + isAds);

    }

    /// <summary>
    /// Invoked when the video ad first starts playing.
    /// </summary>
    void VideoStartEvent()
    {
        Debug.Log("video start event");
    }

    /// <summary>
    /// Invoked when the video ad finishes playing. 
    /// </summary>
    void VideoEndEvent()
    {
        Debug.Log("video end event");
    }


    /// <summary>
    /// Invoked when the video ad finishes playing and the user has been rewarded.
    /// </summary>
    /// <param name="placement"> The reward name and amount defined for this event.</param>
    void RewardedVideoAdRewardedEvent(SupersonicPlacement placement)
    {
        Debug.Log("RewardedVideoAdRewardedEvent - watchedAdSuccessful = true");

        // Only sets the flag; the callback runs later from the close handler or the wait loop.
        watchedAdSuccessful = AdInProgress;

        Loot rewardLoot = null;
        if (currentVideoAdType == AdType.TREASUREBOX)
        {
            // Only treasure box and energy ads report loot; other types report null.
            rewardLoot = FightController.Instance.treasureBoxLoot;
        }
        if (currentVideoAdType == AdType.ENERGY)
        {
            rewardLoot = new Loot
            {
                currency = new CurrencyBag
                {
                    uranium = GameSettingsManager.Instance.GameSettings.videoAdSettings.GetTotalRefilledEnergy()
                }
            };
        }

        Analytics.RewardedVideoAdCompleted(currentVideoAdType, rewardLoot);

        Debug.Log("Supersonic get advertiser id: " + Supersonic.Agent.getAdvertiserId());
    }

    #endregion
    #endregion

    public void ValidateVideoAdIntegration()
    {
        Supersonic.Agent.validateIntegration();
    }
}
