/*
 * Sends gameplay, economy and session events from static entry points to several analytics back
 * ends. Many calls go through the DeltaTrack overloads and DDNARecordEvent to the DeltaDNA SDK,
 * and some also call Event or log Facebook, Adjust or Crashlytics events. A single scene component
 * sets itself as Instance in Awake. Its SessionInit starts Adjust and DeltaDNA, records opening
 * currency balances, and starts a coroutine that reports the session to the game's own analytics
 * server once player data and the ship are loaded. OnApplicationPause times how long the app
 * spends in the background, and after more than two minutes it starts a new DeltaDNA session and
 * records the balances again. The static DeltaTrack helpers never check the initiated flag, which
 * only gates that pause handling.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using com.adjust.sdk;
using System.Linq;
using System;
using System.Reflection;
using ExtensionMethods;
using DeltaDNA;
using Fabric.Crashlytics;
using UnityEngine.Purchasing;

public class Analytics : MonoBehaviour {
    /// <summary>
    /// HeroFusedAway passes a member of this enum directly as the heroFusion parameter value.
    /// </summary>
    public enum HeroFusionType {
        NORMAL = 0,
        XP = 1,
        TRAIT = 2,
        MAXED = 3,
    }
    /// <summary>
    /// Assigned only in Awake, so it holds the most recently awakened Analytics component and is
    /// null before any Awake has run.
    /// </summary>
    public static Analytics Instance { get; private set; }

    private static string sessionId;

    public Adjust adjust;
    /// <summary>
    /// Holds the latest attribution delivered by the Adjust callback; it stays null until that
    /// callback first fires.
    /// </summary>
    private AdjustAttribution adjustAttribution;
    private string source;

    private static Dictionary<string, int> sentErrorMessages = new Dictionary<string, int>();
    private System.DateTime pauseTime;

    /// <summary>
    /// SessionInit picks the DEV or LIVE key from Properties.instance.devTracking, and the same
    /// flag picks Adjust's Sandbox or Production environment, so both SDKs start in matching modes.
    /// </summary>
    public string deltaDnaKey_DEV;
    public string deltaDnaKey_LIVE;
    public string collectURL;
    public string engageURL;
    /// <summary>
    /// Set to true at the end of SDK start-up in SessionInit; OnApplicationPause checks it so no
    /// new DeltaDNA session is started before SessionInit has run.
    /// </summary>
    private bool initiated;

    private static int sequenceNumber = 0;

    /// <summary>
    /// Unity runs Awake before any Start, so Instance is available to other components' Start
    /// methods; a second Analytics component would overwrite it.
    /// </summary>
    void Awake()
    {
        Instance = this;    
    }

    public static void UpdateSession()
    {
    }

    /// <summary>
    /// Receives Adjust attribution changes through the delegate registered in SessionInit, keeps
    /// the latest result on this component and records it as one adjustAttribution DeltaDNA event.
    /// </summary>
    private void AdjustAttributionCallback(AdjustAttribution attribution) {

        this.adjustAttribution = attribution;

        GameEvent attributionEvent = new GameEvent("adjustAttribution");

        attributionEvent.AddParam("acquisitionChannel", attribution.network);

        // The activity kind is always the literal UNKNOWN; no field of the attribution object is
        // read for it.
        attributionEvent.AddParam("adjAttrActivityKind", "UNKNOWN");
        // Adgroup, campaign and creative fall back to an empty string when null, while network,
        // tracker name and tracker token pass through unchanged; network is sent twice, as
        // acquisitionChannel and adjAttrNetwork.
        attributionEvent.AddParam("adjAttrAdgroup", (attribution.adgroup != null) ? attribution.adgroup : string.Empty);
        attributionEvent.AddParam("adjAttrCampaign", (attribution.campaign != null) ? attribution.campaign : string.Empty);
        attributionEvent.AddParam("adjAttrCreative", (attribution.creative != null) ? attribution.creative : string.Empty);
        attributionEvent.AddParam("adjAttrNetwork", attribution.network);
        attributionEvent.AddParam("adjAttrTrackerName", attribution.trackerName);
        attributionEvent.AddParam("adjAttrTrackerToken", attribution.trackerToken);
        
        // Goes through the shared funnel, so the global DeltaDNA parameters are merged into this
        // event too.
        DDNARecordEvent(attributionEvent.Name, attributionEvent);
    }


    /// <summary>
    /// Starts both SDKs and the session report; each call also records a further set of start
    /// balances and launches another session coroutine.
    /// </summary>
    public void SessionInit() {

        AdjustEnvironment environment = (Properties.instance.devTracking) ? AdjustEnvironment.Sandbox : AdjustEnvironment.Production;
        AdjustConfig config = new AdjustConfig(adjust.appToken, environment);

        // The callback is an instance method, so attribution results are stored on this particular
        // component.
        config.setAttributionChangedDelegate(this.AdjustAttributionCallback, "Adjust");

        Adjust.start(config);

        DDNA.Instance.ClientVersion = Properties.instance.AppVersion.ToString();
        if (Properties.instance.devTracking) {
            // The player UUID is used as the DeltaDNA user id, so PlayerDataManager.Instance must
            // exist and hold its UUID before SessionInit is called.
            DDNA.Instance.StartSDK(deltaDnaKey_DEV, collectURL, engageURL, PlayerDataManager.Instance.playerUUID);
        } else {
            DDNA.Instance.StartSDK(deltaDnaKey_LIVE, collectURL, engageURL, PlayerDataManager.Instance.playerUUID);
        }

        DDNA.Instance.AndroidNotifications.RegisterForPushNotifications();

        initiated = true;

        sentErrorMessages = new Dictionary<string, int>();

        // Opening balances are recorded only after StartSDK, as four one-parameter events whose
        // event name and parameter name match; OnApplicationPause repeats these exact calls after
        // a new session.
        DeltaTrack("gemStartBalance", "gemStartBalance", PlayerDataManager.Instance.Premium);
        DeltaTrack("uraniumStartBalance", "uraniumStartBalance", PlayerDataManager.Instance.Uranium);
        DeltaTrack("titaniumStartBalance", "titaniumStartBalance", PlayerDataManager.Instance.Titanium);
        DeltaTrack("coinStartBalance", "coinStartBalance", PlayerDataManager.Instance.Coins);
        // The server call is deferred to a coroutine because it needs player and ship data that
        // may not be loaded yet; SessionInit itself returns immediately.
        StartCoroutine(SessionInitInternal());
    }

    /// <summary>
    /// Waits for player data and the ship, then gathers identity, device, time, currency and build
    /// state into one query string and sends it as a session call to the analytics server.
    /// </summary>
    private IEnumerator SessionInitInternal()
    {
        // Polls every tenth of a second with no timeout; if either condition never becomes true,
        // the session call is never sent. SceneController.Instance.PlayerShip must be non-null
        // while polling.
        while (!PlayerDataManager.Instance.IsReady || !SceneController.Instance.PlayerShip.Loaded)
            yield return new WaitForSeconds(0.1f);

        // Each value is URL-escaped separately before it goes into the query string, so spaces,
        // ampersands or the colons in the timestamp cannot break the parameters.
        string user = WWW.EscapeURL(PlayerDataManager.Instance.playerUUID);
        string app_version = WWW.EscapeURL(Application.version);
        string device_identifier = WWW.EscapeURL(SystemInfo.deviceUniqueIdentifier);
        string screen = WWW.EscapeURL(string.Format("{0}x{1}", Screen.currentResolution.width, Screen.currentResolution.height));
        string connection = WWW.EscapeURL(Application.internetReachability.ToString());
        string vendor_id = WWW.EscapeURL(CommunicationUtils.Instance.VendorId);
        // Formats TitanTime.TitanNow, not the UTC variant, as day name, date, 24-hour time and a
        // zzz offset such as +02:00.
        string timestamp = WWW.EscapeURL(TitanTime.TitanNow().ToString("ddd, dd MMM yyyy HH':'mm':'ss zzz"));
        // testing_token is always present in the query and always empty.
        string testing_token = WWW.EscapeURL(string.Empty);

        string coins = WWW.EscapeURL(PlayerDataManager.Instance.Coins.ToString());
        string uranium = WWW.EscapeURL(PlayerDataManager.Instance.Uranium.ToString());
        string titanium = WWW.EscapeURL(PlayerDataManager.Instance.Titanium.ToString());
        string gems = WWW.EscapeURL(PlayerDataManager.Instance.Premium.ToString());

        // builder becomes true as soon as one room on the player's ship has buildFinished false;
        // if every room is finished, or there are no rooms, it stays false.
        string builder = "false";
        foreach (var item in SceneController.Instance.PlayerShip.ShipController.RoomDatas)
        {
            if (!item.buildFinished)
            {
                builder = "true";
                break;
            }
        }
        builder = WWW.EscapeURL(builder);
        string device = WWW.EscapeURL(SystemInfo.deviceModel);
        string locale = WWW.EscapeURL(Application.systemLanguage.ToString());
        string os = WWW.EscapeURL(Application.platform.ToString());
        string os_version = WWW.EscapeURL(SystemInfo.operatingSystem);

        // The base address is used as a prefix with no separator, so session is appended directly
        // to it; source and sessionId are inserted as they are, while every other value was
        // escaped above.
        string url = string.Format("{0}session?user={1}&app_version={2}&source={3}&device_identifier={4}&screen={5}&connection={6}&vendor_id={7}&timestamp={8}&testing_token={9}&coins={10}&uranium={11}&titanium={12}&gems={13}&builder={14}&device={15}&locale={16}&os={17}&os_version={18}&session_id={19}",
                                                                                                                       Properties.instance.urls.analyticsServerAddress,          user, app_version, source, device_identifier, screen, connection, vendor_id, timestamp, testing_token, coins, uranium, titanium, gems, builder, device, locale, os, os_version, sessionId);
        TitanWWW w = new TitanWWW(url, null, true, true, string.Empty);
        Debug.Log("sending session call: " + url);
        // The request coroutine runs on SceneController's instance rather than on this component,
        // so Unity ties its lifetime to that object.
        SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(w, false));
    }

    public static void Event(string funnel, string stage, AnalyticsEventType eventType, object detail1, object detail2 = null, object detail3 = null, string appendToType = "")
    {
    }

    public static void openHelp()
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.SYSTEM, "open_help");
    }

    /// <summary>
    /// Reports the step both through Event and as a tutorialSteps DeltaDNA event.
    /// </summary>
    public static void TrackTutorial(int step, string description)
    {
        Event("tuto_v2", "introduction_tutorial", AnalyticsEventType.TUTORIAL, step);
        DeltaTrackTutorial(step);
    }

    /// <summary>
    /// Only joining league level 2 logs a Facebook event; any other level does nothing.
    /// </summary>
    public static void EventLeagueJoined(int leagueLevel)
    {
        if (leagueLevel == 2)
        {
            FacebookManager.Instance.LogSimpleEvent("silverLeagueJoined");
        }
    }

    /// <summary>
    /// Only stage 1 logs expeditionStarted, so later stages of the same expedition do not log it
    /// again.
    /// </summary>
    public static void EventExpeditionBattleStarted(int expeditionStage)
    {
        if (expeditionStage == 1)
        {
            FacebookManager.Instance.LogSimpleEvent("expeditionStarted");
        }
    }

    /// <summary>
    /// Sends four reports in order: Facebook tutorial completion, the final tutorial step, a
    /// missionCompleted event named tutorial with the current XP and level, and an Adjust event.
    /// </summary>
    public static void EventTutorialCompleted(int step, string description)
    {
        FacebookManager.Instance.LogTutorialCompleted();
        DeltaTrackTutorial(step);
        DeltaTrackMissionComplete("tutorial", true, PlayerDataManager.Instance.Xp, PlayerDataManager.Instance.Level);
        Adjust.trackEvent(new AdjustEvent("ADJUST_TUTORIAL_COMPLETE_TOKEN"));
    }

    public static void EventBuyNonMoneyPack(string specialOfferPack)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.PURCHASEPACK, "gems", specialOfferPack);
    }

    public static void PurchaseEvent(string titanId, Product product, int currencyGained, SpecialOffer specialOffer) {
        Event(string.Empty, string.Empty, AnalyticsEventType.PURCHASE, titanId, product.definition.id);

        var specialOfferDiscount = specialOffer != null && titanId == specialOffer.titanId ? specialOffer.GetDiscountInPercent(product.definition.id) : 0;
    }

    public static void PurchaseFailed(string tranactionId, string iapId, string errorMessage, string receiptId, string receiptPayload) {
    }

    public static void EventShopFunnel(string funnel, string stage, string detail = "", int amount = 0, string special_offer_ID = "")
    {
        // A zero amount is passed as an empty string rather than "0", so an amount of zero and no
        // amount look the same.
        Event(funnel, stage, AnalyticsEventType.SHOP_FUNNEL, detail, (amount != 0) ? amount.ToString() : string.Empty, special_offer_ID);
    }

    public static void MissingResourcesToPremium(FieldInfo f, CurrencySink reason)
    {
        // The resource is named after the reflected field, so renaming that field changes the
        // recorded text; a field named coins gives not_enough_coins.
        Event(string.Empty, string.Empty, AnalyticsEventType.SYSTEM, "not_enough_" + f.Name, reason);
    }

    public static void NameSet(string playerName)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.SYSTEM, "named_character", playerName);
    }

    public static void NotEnoughEnergyToStartFight()
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.SYSTEM, "not_enough_energy", "start_fight");
    }

    /// <summary>
    /// Passes the log to Event, then sets Crashlytics user details before recording, so each custom
    /// exception carries the current player's id and name. Without a PlayerDataManager instance,
    /// fixed descriptive strings are used and the report is still recorded.
    /// </summary>
    public static void ErrorLogged(string logString, string stackTrace)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ERROR, logString, stackTrace);

        string name, id;
        if (PlayerDataManager.Instance != null)
        {
            id = PlayerDataManager.Instance.playerUUID;
            name = PlayerDataManager.Instance.PlayerName;
        }
        else
        {
            id = "Unknown Identifier, PlayerDataManager was null";
            name = "Unkown Name, PlayerDataManager was null";
        }

        Crashlytics.SetUserIdentifier(id);
        Crashlytics.SetUserName(name);

        
        // Recorded under the fixed name Titan-Exception, with the log text and stack trace passed
        // through unchanged.
        Crashlytics.RecordCustomException("Titan-Exception", logString, stackTrace);
    }

    public static void NotEnoughCoinsToExploreRegion()
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.SYSTEM, "not_enough_coins", "explore_region");
    }

    /// <summary>
    /// Appearing, opening and closing an offer share one specialOfferBehaviour event, told apart by
    /// the purchaseAction value; only closing also calls Event.
    /// </summary>
    public static void SpecialOfferAppears(string titanId) {
        DeltaTrackSpecialOfferBehaviour(titanId, "APPEARED");
    }

    public static void SpecialOfferCanceled(string titanId) {
        DeltaTrackSpecialOfferBehaviour(titanId, "CLOSED");
        Event(titanId, string.Empty, AnalyticsEventType.SPECIAL_OFFER_CLOSED, string.Empty);
    }

    public static void SpecialOfferOpened(string titanId) {
        DeltaTrackSpecialOfferBehaviour(titanId, "OPENED");
    }

    /// <summary>
    /// Reports one purchase to Facebook and Adjust. The price is scaled by a rate chosen from the
    /// currency code for Facebook only.
    /// </summary>
    public static void TrackRevenue(InAppPurchase iap, float priceInMajorUnit, string transactionId) {

        float rate = 1f;
        string isoCurrencyCode = iap.currency;

        // A null or empty currency skips the check and leaves rate at 1.
        if (!string.IsNullOrEmpty(isoCurrencyCode)) {
            // Matching uses Contains rather than equality, so any currency string that includes
            // one of these codes gets the other rate, and all other codes, such as USD, keep rate
            // 1.
            if (isoCurrencyCode.Contains("EUR")
                || isoCurrencyCode.Contains("BGN")
                || isoCurrencyCode.Contains("HRK")
                || isoCurrencyCode.Contains("CZK")
                || isoCurrencyCode.Contains("DKK")
                || isoCurrencyCode.Contains("HUF")
                || isoCurrencyCode.Contains("PLN")
                || isoCurrencyCode.Contains("RON")
                || isoCurrencyCode.Contains("SEK")
                || isoCurrencyCode.Contains("GBP")
                ) {
                rate = 0.8403361f; // Eur to dollar
            }
        }

        // Only the Facebook value is scaled, and it still carries the original currency code. A
        // purchase of 10 GBP goes to Facebook as 10 × rate labelled GBP, and to Adjust below as 10
        // GBP.
        FacebookManager.Instance.LogInAppPurchase(priceInMajorUnit * rate, iap.currency, iap.iapId);

        var adjustEvent = new AdjustEvent("ADJUST_IAP_EVENT_TOKEN");
        adjustEvent.setRevenue(priceInMajorUnit, iap.currency);
        adjustEvent.setTransactionId(transactionId);
        Adjust.trackEvent(adjustEvent);
    }

    public static void EventBattleStart(int oponentLevel, int oponentRanking, int playerRanking, string battleMode, string battleId, bool isPVP, string enemyShipId, int energyCost, string expeditionId = null, int expeditionStage = 0, int expeditionTier = 0)
    {
        // The battle type is read from SceneController at call time.
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_START, oponentLevel, oponentRanking, playerRanking, SceneController.Instance.CurrentBattleType.ToString());
    }

    public static void EventRoomStart(int currentUpgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_START, currentUpgradeLevel, roomId, roomType);

        // The bridge thresholds here are 2 and 4 for the level 3 and level 5 events, one lower
        // than the 3 and 5 that EventRoomInstantUpgrade uses for the same event names; changing
        // one set without the other splits the counts.
        if (currentUpgradeLevel == 2 && roomType == RoomType.BRIDGE)
            FacebookManager.Instance.LogSimpleEvent("bridgeLevel3started");
        if (currentUpgradeLevel == 4 && roomType == RoomType.BRIDGE)
            FacebookManager.Instance.LogSimpleEvent("bridgeLevel5started");
    }

    public static void EventRoomNormalFinish(int newUpgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_NORMALFINISH, newUpgradeLevel, roomId, roomType);
    }

    public static void EventRoomInstantUpgrade(int newUpgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_INSTANTUPGRADE, newUpgradeLevel, roomId, roomType);

        // Instant upgrades log the same Facebook event names as EventRoomStart, compared against
        // newUpgradeLevel.
        if (newUpgradeLevel == 3 && roomType == RoomType.BRIDGE)
            FacebookManager.Instance.LogSimpleEvent("bridgeLevel3started");
        if (newUpgradeLevel == 5 && roomType == RoomType.BRIDGE)
            FacebookManager.Instance.LogSimpleEvent("bridgeLevel5started");
    }

    public static void EventRoomForceFinishUpgrade(int newUpgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_FORCEFINISH_UPGRADE, newUpgradeLevel, roomId, roomType);
    }

    public static void EventRoomCancelBuild(int upgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_CANCELBUILD, upgradeLevel, roomId, roomType);
    }

    public static void EventRoomCancelUpgrade(int upgradeLevel, RoomType roomType, string roomId)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_CANCELUPGRADE, upgradeLevel, roomId, roomType);
    }

    public static void EventResearchEnd(string type, int level)
    {
        // type is already a string, so ToString returns it unchanged; a null type throws here.
        Event(string.Empty, string.Empty, AnalyticsEventType.RESEARCH_END, type.ToString(), level.ToString());
    }

    public static void EventSetNotifications(int status)
    {
        Event(string.Empty, string.Empty, AnalyticsEventType.SET_NOTIFICATIONS, status, string.Empty);
    }

    /// <summary>
    /// Tracks time in the background: a pause stores the time, and a resume measures the gap and
    /// decides whether to refresh sessions.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (pauseStatus) {
            // Taken from TitanTime's UTC clock, the same clock the resume branch subtracts from.
            pauseTime = TitanTime.TitanUtcNow();
        } else {
            // If the app resumes with no recorded pause, pauseTime still holds DateTime's default,
            // so the span is very large and both thresholds pass.
            TimeSpan timeSinceLastPause = TitanTime.TitanUtcNow() - pauseTime;
            // There are two thresholds: over 60 seconds calls UpdateSession, and over 120 seconds
            // also restarts the DeltaDNA session. A 90-second absence triggers only the first.
            if (timeSinceLastPause.TotalSeconds > 60)
                Analytics.UpdateSession();
            if (timeSinceLastPause.TotalSeconds > 120 && initiated) {
                // A new DeltaDNA session is followed by the same four start-balance events that
                // SessionInit records, so each session begins with its balances.
                DDNA.Instance.NewSession();
                DeltaTrack("gemStartBalance", "gemStartBalance", PlayerDataManager.Instance.Premium);
                DeltaTrack("uraniumStartBalance", "uraniumStartBalance", PlayerDataManager.Instance.Uranium);
                DeltaTrack("titaniumStartBalance", "titaniumStartBalance", PlayerDataManager.Instance.Titanium);
                DeltaTrack("coinStartBalance", "coinStartBalance", PlayerDataManager.Instance.Coins);
            }
            // Facebook is resumed on every return to the foreground, however long the pause
            // lasted.
            FacebookManager.Instance.Resume();
        }
    }

    /// <summary>
    /// missionStarted and missionCompleted carry the same four parameters, added in a different
    /// order.
    /// </summary>
    public static void DeltaTrackMissionStarted(string missionName, bool isTutorial, int userXP, int userLevel)
    {
        GameEvent mission = new GameEvent("missionStarted");
        mission.AddParam("userLevel", userLevel);
        mission.AddParam("userXP", userXP);
        mission.AddParam("isTutorial", isTutorial);
        mission.AddParam("missionName", missionName);
        DDNARecordEvent(mission.Name, mission);
    }

    public static void DeltaTrackMissionComplete(string missionName, bool isTutorial, int userXP, int userLevel)
    {
        GameEvent mission = new GameEvent("missionCompleted");
        mission.AddParam("userLevel", userLevel);
        mission.AddParam("userXP", userXP);
        mission.AddParam("missionName", missionName);
        mission.AddParam("isTutorial", isTutorial);
        DDNARecordEvent(mission.Name, mission);
    }

    public static void DeltaTrackLevelUp(int userLevel)
    {
        GameEvent levelUp = new GameEvent("levelUp");
        levelUp.AddParam("userLevel", userLevel);
        levelUp.AddParam("levelUpName", "Player Level " + userLevel);
        DDNARecordEvent(levelUp.Name, levelUp);
        
        // Also passes the same Player Level text through Event; level 7 records levelUpName Player
        // Level 7 in both.
        Analytics.Event(string.Empty, string.Empty, AnalyticsEventType.LEVEL_PROGRESS, "Player Level " + userLevel);
    }

    public static void DeltaTrackSocial(string parameterName, object value)
    {
        // All social metrics go into one fbFeatures event, told apart by parameterName.
        DeltaTrack("fbFeatures", parameterName, value);
    }

    /// <summary>
    /// The overloads take one to four name/value pairs. Each builds a fresh GameEvent, adds the
    /// pairs in order and sends it through DDNARecordEvent, passing values as objects without
    /// converting them here.
    /// </summary>
    private static void DeltaTrack(string name, string paramName, object param)
    {
        GameEvent testEvent = new GameEvent(name);
        testEvent.AddParam(paramName, param);
        DDNARecordEvent(testEvent.Name, testEvent);
    }

    private static void DeltaTrack(string name, string paramName1, object param1, string paramName2, object param2)
    {
        GameEvent testEvent = new GameEvent(name);
        testEvent.AddParam(paramName1, param1);
        testEvent.AddParam(paramName2, param2);
        DDNARecordEvent(testEvent.Name, testEvent);
    }

    private static void DeltaTrack(string name, string paramName1, object param1, string paramName2, object param2, string paramName3, object param3)
    {
        GameEvent testEvent = new GameEvent(name);
        testEvent.AddParam(paramName1, param1);
        testEvent.AddParam(paramName2, param2);
        testEvent.AddParam(paramName3, param3);
        DDNARecordEvent(testEvent.Name, testEvent);
    }

    private static void DeltaTrack(string name, string paramName1, object param1, string paramName2, object param2, string paramName3, object param3, string paramName4, object param4)
    {
        GameEvent testEvent = new GameEvent(name);
        testEvent.AddParam(paramName1, param1);
        testEvent.AddParam(paramName2, param2);
        testEvent.AddParam(paramName3, param3);
        testEvent.AddParam(paramName4, param4);
        DDNARecordEvent(testEvent.Name, testEvent);
    }

    public static void DeltaTrackExpedition(string eventName, string parameterName, int parameterValue)
    {
        // Adds the current expedition id, stage and tier as three more parameters, so
        // PlayerDataManager's ExpeditionState must hold an entry for
        // SceneController.Instance.CurrentExpeditionId when this is called.
        ExpeditionState state = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
        DeltaTrack(eventName, parameterName, parameterValue, "expId", SceneController.Instance.CurrentExpeditionId, "expStage", state.stage, "expTier", state.tier);
    }

    public static void TrackInsufficientResources(string resourceName, CurrencySink sink)
    {
        // Capitalizes the first character so the names join in camel case, so uranium becomes
        // insufficientUranium; an empty name makes Substring throw.
        string capitalized = resourceName.Substring(0, 1).ToUpper() + resourceName.Substring(1);
        // The amount is always 1, so the event counts occurrences rather than the size of a
        // shortfall.
        DeltaTrackResources("currencyInsufficient", "insufficient" + capitalized, sink.ToString(), 1);
    }

    public static void TrackResourcesRecieved(string currencyName, CurrencySource source, int valueReceived)
    {
        // Every currency name is recorded in DeltaDNA; coins gives the parameter coinsReceived
        // with the amount. Only gems, coins, titanium and uranium are also passed to Event.
        DeltaTrackResources("currencyIn", currencyName + "Received", source.ToString(), valueReceived);

        if (currencyName == "gems" || currencyName == "coins" || currencyName == "titanium" || currencyName == "uranium") {
            Event(string.Empty, string.Empty, AnalyticsEventType.CURRENCY_IN, source, currencyName + "Received", valueReceived);
        }


    }

    public static void TrackResourcesSpent(string currencyName, CurrencySink sink, int valueSpent)
    {
        // Mirrors the received path: any name gives a currencyOut event with a name-plus-Spent
        // parameter, and only the four main currencies also reach Event.
        DeltaTrackResources("currencyOut", currencyName + "Spent", sink.ToString(), valueSpent);

        if (currencyName == "gems" || currencyName == "coins" || currencyName == "titanium" || currencyName == "uranium") {
            Event(string.Empty, string.Empty, AnalyticsEventType.CURRENCY_OUT, sink, currencyName + "Spent", valueSpent);
        }
    }

    /// <summary>
    /// Shared by the currency events: the sink or source name goes under action, and the amount
    /// goes under the caller-built parameter name.
    /// </summary>
    private static void DeltaTrackResources(string evt, string param, string action, int amount)
    {
        GameEvent resources = new GameEvent(evt);
        resources.AddParam("action", action);
        resources.AddParam(param, amount);
        DDNARecordEvent(resources.Name, resources);
    }

    private static void DeltaTrackTutorial(int step)
    {
        GameEvent tuto = new GameEvent("tutorialSteps");
        tuto.AddParam("tutorialFlow", step);
        DDNARecordEvent(tuto.Name, tuto);
    }

    /// <summary>
    /// The same text is used as both the event's single parameter name and its value source, under
    /// the miniTutorial event.
    /// </summary>
    public static void DeltaTrackMiniTutorial(string message) {
        GameEvent tuto = new GameEvent("miniTutorial");
        tuto.AddParam("miniTutorial", message);

        DDNARecordEvent(tuto.Name, tuto);
    }

    /// <summary>
    /// Tracks behaviour for special offer (i.e. APPEARED, OPENED, PURCHASED)
    /// </summary>
    /// <param name="titanId">titanId of special offer</param>
    /// <param name="action">behaviour to track</param>
    private static void DeltaTrackSpecialOfferBehaviour(string titanId, string action) {
        GameEvent specialOfferBehaviourEvent = new GameEvent("specialOfferBehaviour");
        specialOfferBehaviourEvent.AddParam("titanId", titanId);
        specialOfferBehaviourEvent.AddParam("purchaseAction", action);
        DDNARecordEvent(specialOfferBehaviourEvent.Name, specialOfferBehaviourEvent);
    }

    /// <summary>
    /// The single path every DeltaDNA event here takes: it logs the event on screen, adds the
    /// global parameters and records it with the SDK.
    /// </summary>
    private static void DDNARecordEvent(string name, GameEvent eventParams) {
        // Reads the event's own parameters from the eventParams entry of AsDictionary; the cast
        // throws if that entry is not a Dictionary<string, object>.
        Dictionary<string, object> dict = (Dictionary<string, object>)eventParams.AsDictionary()["eventParams"];

        // The on-screen text is built before the global parameters are merged, so for a level-up
        // it reads like DDNA event : levelUp, userLevel:7, levelUpName:Player Level 7, with a
        // trailing separator.
        string msg = "DDNA event : " + name + ", ";
        foreach (KeyValuePair<string, object> item in dict) {
            msg += item.Key + ":" + item.Value + ", ";
        }
        OnScreenLog.Instance.Log(msg);

        // When present, global parameters from PlayerDataManager are added to every event. A key
        // the event already has keeps the event's value and only logs a warning. ToList copies the
        // pairs before the loop runs.
        if (PlayerDataManager.Instance.DeltaDnaParameters != null) {
            foreach (KeyValuePair<string, object> item in PlayerDataManager.Instance.DeltaDnaParameters.ToList()) {
                if (!dict.ContainsKey(item.Key)) {
                    eventParams.AddParam(item.Key, item.Value);
                } else {
                    Debug.LogWarning("ignoring redundant DDNA Parameter " + item.Key + "=" + item.Value);
                }
            }
        }

        DDNA.Instance.RecordEvent(eventParams);
    }

    public static void OpenBuildMenu()
    {
        DeltaTrack("openBuildMenu", "openBuildMenu", 1);
    }

    public static void BuildingRoom(Room newRoom)
    {
        // Records the room type name in DeltaDNA and also passes the same name through Event with
        // ROOM_START.
        DeltaTrack("buildingRoom", "roomBuildName", newRoom.data.roomType.ToString());


        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_START, "roomBuildName", newRoom.data.roomType.ToString());
    }

    public static void ExpeditionReset(int chronosphereCost)
    {
        DeltaTrackExpedition("expReset", "expReset", chronosphereCost);
    }

    public static void ExpeditionPremiumChestOpened(int gemCost)
    {
        DeltaTrackExpedition("expPremiumChestOpen", "expPremiumChestOpen", gemCost);
    }

    public static void ExpeditionNormalChestOpened()
    {
        DeltaTrackExpedition("expNormalChestOpen", "expNormalChestOpen", 1);
    }

    public static void ExpeditionRevive(int gemCost)
    {
        DeltaTrackExpedition("expRevive", "expRevive", gemCost);
    }

    public static void NormalRevive(int gemCost)
    {
        DeltaTrack("playerRevive", "playerRevive", gemCost);
    }

    public static void ExpeditionStageWon()
    {
        DeltaTrackExpedition("expStageWon", "expStageWon", 1);
    }

    public static void ExpeditionStageLost()
    {
        DeltaTrackExpedition("expStageDefeated", "expStageDefeated", 1);
    }

    public static void BattleEnds(string battleId, long battleDurationMS, long battlePauseDurationMS, string battleEndType, Loot reward, int rankingPointsGained, int honorPointsGained, int reviveCounter, int megaBombchargesCounter, int thermalBeamCounter, float minFPS, float avgFPS)
    {
    }

    /// <summary>
    /// The Ends methods for player, event and AI battles also call Event with BATTLE_END, while the
    /// matching Won and Lost methods record only in DeltaDNA.
    /// </summary>
    public static void BattlePlayerEnds()
    {
        DeltaTrack("battlePlayerEnds", "battlePlayerEnds", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_END, "BattlePlayerEnds", 1);
    }

    public static void BattlePlayerWon()
    {
        DeltaTrack("battlePlayerWon", "battlePlayerWon", 1);
    }

    public static void BattlePlayerLost()
    {
        DeltaTrack("battlePlayerLost", "battlePlayerLost", 1);
    }

    public static void BattleEventEnds()
    {
        DeltaTrack("battleEventEnds", "battleEventEnds", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_END, "BattleEventEnds", 1);
    }

    public static void BattleEventWon()
    {
        DeltaTrack("battleEventWon", "battleEventWon", 1);
    }

    public static void BattleEventLost()
    {
        DeltaTrack("battleEventLost", "battleEventLost", 1);
    }

    public static void BattleAiEnds()
    {
        DeltaTrack("battleAIEnds", "battleAIEnds", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_END, "BattleAIEnds", 1);
    }

    public static void BattleAiWon()
    {
        DeltaTrack("battleAIWon", "battleAIWon", 1);
    }

    public static void BattleAiLost()
    {
        DeltaTrack("battleAILost", "battleAILost", 1);
    }

    public static void BattlePlayerStarts()
    {
        DeltaTrack("battlePlayerStarts", "battlePlayerStarts", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_START, "battlePlayerStarts", 1);
    }

    public static void BattleEventStarts()
    {
        DeltaTrack("battleEventStarts", "battleEventStarts", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_START, "battleEventStarts", 1);
    }

    /// <summary>
    /// Unlike the player, event and AI start methods, this records only the DeltaDNA event and does
    /// not call Event.
    /// </summary>
    public static void BattleExpeditionStarts()
    {
        DeltaTrack("battleExpeditionStarts", "battleExpeditionStarts", 1);
    }


    public static void BattleAiStarts()
    {
        DeltaTrack("battleAIStarts", "battleAIStarts", 1);
        Event(string.Empty, string.Empty, AnalyticsEventType.BATTLE_START, "battleAIStarts", 1);
    }

    public static void ShipToStarMap()
    {
        DeltaTrack("shipToStarmap", "shipToStarmap", 1);
    }

    public static void StarMapToShip()
    {
        DeltaTrack("starmapToShip", "starmapToShip", 1);
    }

    public static void ExpeditionUraniumRecharge(int premiumPrice)
    {
        DeltaTrackExpedition("expUraniumRecharge", "expUraniumRecharge", premiumPrice);
    }

    public static void AllianceLevelUp(int level)
    {
        DeltaTrack("allianceLevel", "allianceLevel", level);
    }

    public static void AllianceBoostUsed(RoomType type)
    {
        // The enum name is passed through EnumNameToCamelCase before recording rather than sent as
        // the raw RoomType name.
        DeltaTrack("allianceBoost", "allianceBoostName", ExtensionMethods.Utils.EnumNameToCamelCase(type.ToString()));
    }

    public static void AllianceDonationCoins()
    {
        DeltaTrack("allianceDonationCoins", "allianceDonationCoins", 1);
    }

    public static void AllianceDonationGems()
    {
        DeltaTrack("allianceDonationGems", "allianceDonationGems", 1);
    }

    public static void AllianceCreation(AllianceData allianceData)
    {
        DeltaTrack("allianceCreation", "allianceName", allianceData.name);
    }

    public static void GemShopOpen()
    {
        DeltaTrack("gemShopOpen", "gemShopOpen", 1);
    }

    public static void GemPackSelected(GameSettings.StandardPack package)
    {
        DeltaTrack("gemPackSelected", "gemPackName", package.titanId);
    }

    public static void ExpeditionUraniumSpent(string expeditionId)
    {
        // The uranium cost comes from the settings for the given expeditionId, while the id, stage
        // and tier added by DeltaTrackExpedition come from the current expedition.
        DeltaTrackExpedition("expUranium", "expUranium", GameSettingsManager.Instance.GameSettings.expeditions[expeditionId].battleCost);
    }

    public static void ReplaceOpponent()
    {
        DeltaTrack("replacingOpponents", "replacingOpponents", 1);
    }

    public static void UpgradingRoom(BuildWorldInput bwi)
    {
        // Room type and upgrade level are read from the selected room at call time, so both calls
        // reflect whatever bwi.Selected holds then.
        DeltaTrack("upgradingRoom", "roomUpgradeName", bwi.Selected.Room.data.roomType, "roomUpgradeLevel", bwi.Selected.Room.data.upgradeLevel);
        Event(string.Empty, string.Empty, AnalyticsEventType.ROOM_UPGRADE, "roomUpgradeName " + bwi.Selected.Room.data.roomType, "roomUpgradeLevel", bwi.Selected.Room.data.upgradeLevel);
    }

    public static void BuilderBought()
    {
        // Both calls index builderCost with the current BuilderCount, which must be a valid index.
        // The price is recorded as text with a Gems suffix, so a cost of 50 becomes 50 Gems.
        DeltaTrack("builderNumber", "builderNumber", PlayerDataManager.Instance.BuilderCount.ToString(), "builderPrice", GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] + " Gems");
        Event(string.Empty, string.Empty, AnalyticsEventType.BUILDER_BOUGHT, "builderNumber " + PlayerDataManager.Instance.BuilderCount, "builderPrice", GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] + " Gems");
    }

    public static void Gacha(GachaUi.GachaType gachaType, bool multi, GachaUi.GachaPayment gachaPayment)
    {
        // A multi roll records gachaTotal 10 and rollType multi; a single roll records 1 and
        // single.
        DeltaTrack("heroesGacha", "gachaType", gachaType, "rollType", multi ? "multi" : "single", "gachaPayment", gachaPayment, "gachaTotal", multi ? 10 : 1);
    }

    public static void CombatSlotUnlocked(int unlockedSlot)
    {
        DeltaTrack("combatSlots", "combatSlots", unlockedSlot);
    }

    public static void HeroFusedAway(HeroFusionType fusionType, int sourceMaxStars)
    {
        // Hero events share the heroes event name and differ only in which parameters they carry.
        DeltaTrack("heroes", "heroFusion", fusionType, "heroStars", sourceMaxStars);
	}

    public static void HeroFusion(string destinationHeroTypeId, List<Hero> sourceHeroes, CurrencyBag fusionCost)
    {
	}

    public static void HeroEvolution(string heroTypeId, int oldStars, CurrencyBag evolutionCost)
    {
        DeltaTrack("heroes", "heroName", heroTypeId, "heroEvolution", "evolution" + oldStars);
	}

    public static void HeroSelling(string heroTypeId, Loot rewardGained)
    {
	}

    public static void HeroLevelUp(string heroTypeId, int newLevel)
    {
        DeltaTrack("heroes", "heroName", heroTypeId, "heroLevel", newLevel);
	}

    public static void HeroGained(string heroTypeId, CurrencySource source, String sourceDetailed, CurrencyBag cost)
    {
        DeltaTrack("heroes", "heroName", heroTypeId, "heroSource", source);
	}

    public static void HeroActivatedOnEmptySlot(string activatedHeroTypeId)
    {
        // heroAssigned and heroSwapping are both recorded as 1 in the heroManagement event, with
        // the hero type id alongside.
        DeltaTrack("heroManagement", "heroAssigned", 1, "heroName", activatedHeroTypeId);
	}

    public static void HeroActivatedSwappingSlot(string activatedHeroTypeId)
    {
        DeltaTrack("heroManagement", "heroSwapping", 1, "heroName", activatedHeroTypeId);
    }

    public static void WinCurrencyFromGacha(CurrencyBag reward, String sourceDetailed, CurrencyBag costPerRoll)
    {
	}

    /// <summary>
    /// Works out which day of a loyalty card's run the player is collecting on, from the configured
    /// duration and the time left until the card ends.
    /// </summary>
    public static void trackLoyaltyCardCollectionDay(PlayerData.LoyaltyCard CurrentLoyaltyCard)
    {
        int durationInDays = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[CurrentLoyaltyCard.titanId].durationInDays;
        // Casting TotalDays to int truncates toward zero, so 10.7 days left gives 10.
        int daysLeft = (int)(CurrentLoyaltyCard.loyaltyCardEnd - TitanTime.TitanUtcNow()).TotalDays;
        // A 30-day card with 10.7 days left gives collection day 20; once the end has passed,
        // daysLeft is zero or negative and the result reaches or exceeds the duration.
        int collectionDay = durationInDays - daysLeft;

        DeltaTrack("loyaltyCard", "loyaltyDays", collectionDay);
    }

    public static void RewardedVideoAdStarted(AdManager.AdType adType)
    {
        // Start and completion share the videoAds event and the ad type, differing only in
        // videoState, adStart or adEnd.
        DeltaTrack("videoAds", "actionType", adType.ToString(), "videoState", "adStart");
    }

    public static void RewardedVideoAdCompleted(AdManager.AdType adType, Loot reward)
    {
        DeltaTrack("videoAds", "actionType", adType.ToString(), "videoState", "adEnd");
    }
}
