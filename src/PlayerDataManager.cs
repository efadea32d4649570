/*
 * Keeps the client-side copy of the player's server data and mirrors server rules locally, so the
 * UI can update at once while the matching requests run in Unity coroutines. Load and
 * SyncWithServer replace the whole PlayerData from one endpoint, while SyncMapStateInternal and
 * SetMapstate fetch the starmap from another and keep it in a separate field so each player sync
 * can attach it again. Most actions change playerData first (pay, win loot, start research, set
 * name) and then start a coroutine that confirms on the server, shows a localized message on
 * failure and often resyncs. The instance registered in Awake is reached through the static
 * Instance property.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExtensionMethods;
using Newtonsoft.Json;
using UnityEngine;


/// <summary>
/// Handles all player data on client-side. Used for storing, retrieving and modifing player data, used primarily in UiSceneMain.
/// </summary>
public class PlayerDataManager : MonoBehaviour {
    [HideInInspector]
    public bool OverrideLoginUser;
    public string playerUUID;
    [HideInInspector]
    public bool OverrideVendorId;
    public string vendorId;
    [HideInInspector]
    public bool ignoreFacebookId;
    [HideInInspector]
    public bool ignoreKongregateId;

    /// <summary>
    /// Set in Awake; stays null until then, which makes the Instance getter warn and return null.
    /// </summary>
    private static PlayerDataManager instance;

    public static PlayerDataManager Instance {
        get {
            // Callers must cope with null here: any access before Awake runs logs a warning
            // instead of throwing.
            if( instance != null ) {
                return instance;
            } else {
                Debug.LogWarning( "Accessing player data manager before it finished loading" );
                return null;
            }
        }
    }

    // Listed properties are cached by the server. Modifications to the will not have a permanent impact if changed locally
    // or changed after the save. Therefore*, make sure that all values are changed remotely as well.

    [SerializeField]
    private PlayerData playerData;

    /// <summary>
    /// Keyed by store product id, not by titan id; GetIAP maps a titan id to a product id and then
    /// looks it up here. Load replaces it with an empty dictionary before the first sync.
    /// </summary>
    public Dictionary<string, InAppPurchase> availableInAppPurchases;
    /// <summary>
    /// Filled by WinHeroLocal only for heroes that arrive with an id; created empty in Awake.
    /// </summary>
    public List<string> newlyWonHeroIds;

    /// <summary>
    /// Latest starmap, held apart from playerData because SyncWithServer replaces playerData
    /// wholesale and then copies this value back into it.
    /// </summary>
    private MapState mapState;

    public string Uuid => playerUUID;

    /// <summary>Date the player data was created on the server.</summary>
    public System.DateTime CreationDate => playerData.playerCreationDate;

    /// <summary>CurrencyBag the player has.</summary>
    public CurrencyBag CurrencyBag => playerData.currencyBag;

    /// <summary>Current amount of resource 1 the player holds.</summary>
    public int Coins {
        // Like the other currency accessors, this reads and writes the currencyBag inside the
        // current playerData, so a later SyncWithServer overwrites any local change that the
        // server does not share.
        get => playerData.currencyBag.coins;
        set => playerData.currencyBag.coins = value;
    }

    /// <summary>Current amount of resource 2 the player holds.</summary>
    public int Titanium {
        get => playerData.currencyBag.titanium;
        set => playerData.currencyBag.titanium = value;
    }

    /// <summary>Current amount of resource 3 the player holds.</summary>
    public int Uranium {
        get => playerData.currencyBag.uranium;
        set => playerData.currencyBag.uranium = value;
    }

    /// <summary>Premium currency the player holds.</summary>
    public int Premium {
        get => playerData.currencyBag.gems;
        set => playerData.currencyBag.gems = value;
    }

    /// <summary>Level of the player on the server.</summary>
    public int Level => playerData.level;

    /// <summary>XP of the player on the server.</summary>
    public int Xp => playerData.xp;

    /// <summary>Amount of rolls that have already been opened with normal currency.</summary>
    public int NormalGachaProgression {
        get => playerData.normalGachaProgression;
        set => playerData.normalGachaProgression = value;
    }

    /// <summary>Amount of rolls that have already been opened with premium currency.</summary>
    public int PremiumGachaProgression {
        get => playerData.premiumGachaProgression;
        set => playerData.premiumGachaProgression = value;
    }

    /// <summary>Role of the player in their current alliance</summary>
    public AllianceMemberType AllianceRole {
        get => playerData.allianceRole;
        set => playerData.allianceRole = value;
    }

    /// <summary>The latest date the player donated to their alliance</summary>
    public System.DateTime LatestAllianceDonation {
        get => playerData.latestAllianceDonation;
        set => playerData.latestAllianceDonation = value;
    }

    // Times from the Server are considered UTC and need to be converted since the DateTime object treats them as local times
    /// <summary>The latest date the player rolled normal gacha</summary>
    public System.DateTime LatestNormalGachaRoll {
        get => playerData.latestNormalGachaRoll.ToUniversalTime();
        set => playerData.latestNormalGachaRoll = value;
    }

    /// <summary>The latest date the player rolled premium gacha</summary>
    public System.DateTime LatestPremiumGachaRoll {
        get => playerData.latestPremiumGachaRoll.ToUniversalTime();
        set => playerData.latestPremiumGachaRoll = value;
    }

    /// <summary>Name of the player.</summary>
    public string PlayerName => playerData.name;

    /// <summary>Score (honor points) of the player.</summary>
    public int Score => playerData.score;

    /// <summary>
    /// Null-safe on mapState, which is null until the first SetMapstate, since the starmap comes
    /// from a separate request.
    /// </summary>
    public EventState EventState => playerData.mapState != null ? playerData.mapState.eventState : null;

    /// <summary>
    /// Returns the expedition states of all expeditions.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, ExpeditionState> ExpeditionState {
        // The getter tolerates a missing map state; the setter writes straight into mapState and
        // needs it to exist.
        get => playerData.mapState != null ? playerData.mapState.multiExpeditionState : null;
        set => playerData.mapState.multiExpeditionState = value;
    }

    /// <summary>Whether initial sync with servere finished.</summary>
    public bool IsReady { get; private set; }

    public bool KongConnectRewardReceived {
        get => playerData.kongregateConnectRewardReceived;
        set => playerData.kongregateConnectRewardReceived = value;
    }

    public bool FacebookConnectRewardReceived {
        get => playerData.facebookConnectRewardReceived;
        set => playerData.facebookConnectRewardReceived = value;
    }

    /// <summary>Current state of the tutorial.</summary>
    public TutorialController.TutorialState TutorialState => (TutorialController.TutorialState)playerData.tutorialStage;

    /// <summary>
    /// Null until a map state has been set, like EventState.
    /// </summary>
    public MapResources MapResources => playerData.mapState != null ? playerData.mapState.mapResources : null;

    public Dictionary<string, AchievementProgress> AchievementProgress => playerData.achievements;

    public bool IsSyncing { get; private set; }
    public bool GiveFeedback => playerData.giveFeedback;

    public bool SetNotifications => playerData.setNotifications;

    public UpdateMessage[] UpdateMessages {
        get => playerData.updateMessages;
        set => playerData.updateMessages = value;
    }

    public AllianceData Alliance {
        get => playerData.alliance;
        set => playerData.alliance = value;
    }

    public MapState MapState => playerData.mapState;

    public League League { get; set; }

    public bool FusionTutorialDone {
        get => playerData.miniTutorialsDone.fusionTutorialDone;
        set => playerData.miniTutorialsDone.fusionTutorialDone = value;
    }

    public bool EvolutionTutorialDone {
        get => playerData.miniTutorialsDone.evolutionTutorialDone;
        set => playerData.miniTutorialsDone.evolutionTutorialDone = value;
    }

    public bool HeroSelectionTutorialDone {
        get => playerData.miniTutorialsDone.heroSelectionTutorialDone;
        set => playerData.miniTutorialsDone.heroSelectionTutorialDone = value;
    }

    public System.DateTime EnergyAdAvailableAt {
        get => playerData.videoAdTimesAvailableAt.energyAdAvailableAt;
        set => playerData.videoAdTimesAvailableAt.energyAdAvailableAt = value;
    }

    public System.DateTime ReviveAvailableAt {
        get => playerData.videoAdTimesAvailableAt.reviveAvailableAt;
        set => playerData.videoAdTimesAvailableAt.reviveAvailableAt = value;
    }

    public System.DateTime TreasureBoxAvailableAt {
        get => playerData.videoAdTimesAvailableAt.treasureBoxAvailableAt;
        set => playerData.videoAdTimesAvailableAt.treasureBoxAvailableAt = value;
    }

    /// <summary>
    /// The server sends a disable flag, so the value is inverted to read as "enabled".
    /// </summary>
    public bool VideoAdsEnabled => !playerData.videoAdTimesAvailableAt.disableVideoAds;

    public string ResearchJustFinished {
        get => playerData.researchJustFinished;
        set => playerData.researchJustFinished = value;
    }

    // This sets an empty list instead of null if the player has no active alliance request.
    public List<string> AllianceRequests {
        get {
            if( playerData.allianceRequests == null ) {
                playerData.allianceRequests = new List<string>();
            }

            return playerData.allianceRequests;
        }
    }

    public Dictionary<RoomType, System.DateTime> ActiveBoosts {
        // Reads through playerData.alliance, so it needs the player to be in an alliance.
        get => playerData.alliance.activeBoosts;
        set => playerData.alliance.activeBoosts = value;
    }

    public Dictionary<string, object> DeltaDnaParameters {
        get => playerData.deltaDnaParameters;
        set => playerData.deltaDnaParameters = value;
    }

    public SpecialOffer SpecialOffer {
        get {
            // Reading this property drops an expired offer as a side effect. Example: startDate
            // 12:00 UTC with duration 3600 seconds ends at 13:00; once TitanUtcNow is later than
            // that, the offer is set to null and null is returned.
            if( playerData.specialOffer != null
                && playerData.specialOffer.startDate.ToUniversalTime() + System.TimeSpan.FromSeconds( playerData.specialOffer.duration ) < TitanTime.TitanUtcNow() ) {
                playerData.specialOffer = null;
            }

            return playerData.specialOffer;
        }
        set => playerData.specialOffer = value;
    }

    public PlayerData.LoyaltyCard CurrentLoyaltyCard => playerData.loyaltyCard;

    //This will throw an exception of researchType is set, but does not match a valid enum name.
    public ArmoryResearchType? CurrentResearchType => string.IsNullOrEmpty( playerData.currentResearch ) ? null : (ArmoryResearchType?)System.Enum.Parse( typeof( ArmoryResearchType ), playerData.currentResearch.CamelCaseToEnum(), true );

    // Times from the Server are considered UTC and need to be converted since the DateTime object treats them as local times
    /// <summary>Date the current research started</summary>
    public System.DateTime CurrentResearchStartDate => playerData.currentResearchStartDate.ToUniversalTime();

    /// <summary>Research time in seconds</summary>
    public int CurrentResearchTime => playerData.currentResearchTime;

    /// <summary>
    /// Written by UpdateGemMeter together with BuyerLevel.
    /// </summary>
    public int TotalGemsPurchased => playerData.totalGemsPurchased;

    public int BuyerLevel {
        get => playerData.buyerLevel;
        set => playerData.buyerLevel = value;
    }
    /// <summary>
    /// Incremented locally by WinBuilderLocal; BuyBuilder uses it as the index into the builder
    /// cost table.
    /// </summary>
    public int BuilderCount => playerData.builders;

    public int MegaBombCharges => playerData.currencyBag.megaBombCharges;

    public int ThermalBeamCharges => playerData.currencyBag.thermalBeamCharges;

    /// <summary>Amount of hero fighting foce player can bring into a battle.</summary>
    public int CombatSlots {
        get => playerData.heroSlots;
        set => playerData.heroSlots = value;
    }

    /// <summary>Amount of premium hero fighting foce player can bring into a battle.</summary>
    public int PremiumCombatSlots {
        get => playerData.premiumHeroSlots;
        set => playerData.premiumHeroSlots = value;
    }

    /// <summary>Ivnetory slot level of player.</summary>
    public int HeroInventorySlotLevel {
        get => playerData.heroInventorySlotLevel;
        set => playerData.heroInventorySlotLevel = value;
    }

    public int getTotalNumberOfCombatSlots() {
        // Example: 3 normal slots and 1 premium slot give 4.
        return CombatSlots + PremiumCombatSlots;
    }

    public string[] ShipSkins => playerData.skins;

    /// <summary>
    /// Registers the singleton and marks data as not ready until Load has finished its first sync.
    /// </summary>
    internal void Awake() {
        instance = this;
        IsReady = false;
        newlyWonHeroIds = new List<string>();
    }

    /// <summary>
    /// IsReady is still false during this sync, so SyncWithServer requests the larger data set;
    /// only after it returns is the manager marked ready and the avatar and resource panel
    /// refreshed.
    /// </summary>
    public IEnumerator Load() {
        availableInAppPurchases = new Dictionary<string, InAppPurchase>();
        yield return StartCoroutine( SyncWithServer( false, true ) );

        IsReady = true;
        if( PlayerAvatar.Instance != null ) {
            PlayerAvatar.Instance.UpdatePlayerInfos();
        }

        if( ResourcesPanel.Instance != null ) {
            ResourcesPanel.Instance.UpdateResources( false );
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper; failures surface as the exception thrown inside the coroutine.
    /// </summary>
    public void SyncMapState() {
        StartCoroutine( SyncMapStateInternal() );
    }

    /// <summary>
    /// The optional delay lets WinXp ask for a fresh starmap one second after a level-up without
    /// blocking.
    /// </summary>
    public IEnumerator SyncMapStateInternal( float delay = 0f ) {
        if( delay > 0 ) {
            yield return new WaitForSeconds( delay );
        }

        string url = Properties.instance.urls.client.getStarmap;
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        // On failure the player sees a localized message and the coroutine ends by throwing, so
        // the UI refresh below is skipped and the previous map state stays in place.
        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Snyc_PlayerData" ) );
            throw new TitanException( "Failed to get player data from server.", request.answer.statusCode );
        }

        mapState = JsonConvert.DeserializeObject<MapState>( request.answer.text );

        // Stores the map in both the field and playerData, and lets the tutorial adjust it while
        // the tutorial is early.
        SetMapstate( mapState );
        // Writes today's date at 20:00 local time into PlayerPrefs only when expedition data
        // exists and no value has been stored yet, so later syncs keep the first stored value.
        if( mapState.multiExpeditionState != null && !PlayerPrefs.HasKey( "PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY" ) ) {
            System.DateTime now = System.DateTime.Now;
            System.DateTime expeditionResetLastUpdatedDateTimeLocal = new System.DateTime( now.Year, now.Month, now.Day, 20, 0, 0 );
            PlayerPrefs.SetString( "PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY", expeditionResetLastUpdatedDateTimeLocal.ToString() );
        }

        // These UI singletons are called without null checks, so this coroutine expects the main
        // scene to be loaded.
        ResourcesPanel.Instance.UpdateResources( true );
        BuildUi.Instance.UpdateStarmapNotification();
        BuildUi.Instance.UpdateGachaNotification();

        SceneController.Instance.PlayerShip.BuildShip.UpdateCargo();

        NotificationManager.Instance.SetEventNotifications();
    }

    /// <summary>
    /// Loads server-side player data from the server.
    /// </summary>
    public IEnumerator SyncWithServer( bool tutorialEnd = false, bool loadNewOffer = false ) {
        // Other code reads IsSyncing; claimLoyaltyCardInternal waits for it to clear before it
        // claims again.
        IsSyncing = true;

        // Fetch more often than not. We over-fetch in case some server state has changed in the background
        bool loadMore = !IsReady || loadNewOffer;

        // The boolean is formatted into the URL template, so the server receives the load-more
        // flag as text.
        string url = string.Format( Properties.instance.urls.client.getPlayer, loadMore );
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        // IsSyncing is reset before throwing so waiters such as claimLoyaltyCardInternal do not
        // spin forever.
        if( !request.answer.isSuccess ) {
            IsSyncing = false;
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Snyc_PlayerData" ) );
            throw new TitanException( "Failed to get player data from server.", request.answer.statusCode );
        }

        string serverResult = request.answer.text;

        // Replaces the whole object: any local change made since the last sync that the server
        // does not know is lost here, and anything holding the old object, such as the loyalty
        // card, now points at stale data.
        playerData = JsonConvert.DeserializeObject<PlayerData>( serverResult );
        // The player endpoint does not carry the starmap, so the separately fetched map is
        // reattached to the new object.
        playerData.mapState = mapState;
        // Server time is taken as UTC and handed to TitanTime, which the expiry and cooldown
        // checks compare against.
        TitanTime.SetServerTime( playerData.serverTime.ToUniversalTime() );

        IsSyncing = false;
        if( PlayerAvatar.Instance != null ) {
            PlayerAvatar.Instance.UpdatePlayerInfos();
        }

        if( ResourcesPanel.Instance != null ) {
            ResourcesPanel.Instance.UpdateResources( true );
        }

        if( MiscButtons.Instance != null ) {
            MiscButtons.Instance.UpdateButtons();
        }

        if( GachaUi.Instance != null ) {
            GachaUi.Instance.UpdateCurrencies();
        }

        if( AllianceButtons.Instance != null ) {
            AllianceButtons.Instance.UpdateButtons();

            // Leaving an alliance server-side closes any open alliance-related overlay, since
            // those windows would read a null alliance.
            if( playerData.alliance == null ) {
                if( AllianceWindow.Instance.gameObject.activeSelf || DonationWindow.Instance.gameObject.activeSelf || BoostsWindow.Instance.gameObject.activeSelf ) {
                    CommonUi.Instance.CloseAllOverlays();
                }
            }
        }

        if( loadNewOffer ) {
            SceneController.Instance.newOffer = true;
        }

        // Marks the key once on the first successful sync and never changes it afterwards.
        if( ! PlayerPrefs.HasKey( "firstLeagueEver" ) ) {
            PlayerPrefs.SetString( "firstLeagueEver", "true" );
            PlayerPrefs.Save();
        }

        // Only reloads when the scene controller reports it is loaded, so a forced reload during
        // the initial load is skipped.
        if( playerData.forceAppReload && SceneController.Instance.Loaded ) {
            SceneController.Instance.ReloadApplication();
        }
    }

    public void Save() {
        // Coins, uranium and titanium are floored at 0 before upload; gems are sent unchanged.
        playerData.currencyBag.coins = Mathf.Max( 0, playerData.currencyBag.coins );
        playerData.currencyBag.uranium = Mathf.Max( 0, playerData.currencyBag.uranium );
        playerData.currencyBag.titanium = Mathf.Max( 0, playerData.currencyBag.titanium );

        string url = Properties.instance.urls.admin.updatePlayer;
        // Posts the whole playerData to the admin update endpoint; callers in this class are the
        // debug helpers.
        TitanWWW request = new TitanWWW( url, playerData );
        CommunicationUtils.WaitForAdminRequest( request );
    }

    /// <summary>
    /// Spends the specified amout of resources mirroring the way the server does it locally.
    /// </summary>
    /// <param name="toPay">amount of resources to spend</param>
    /// <returns>whether the player had enough resources to spend (true if able to spend, false if not).</returns>
    public bool PayLocal( CurrencyBag toPay, CurrencySink sink, bool payRestWithGems = false ) {
        // Flow: if the bag cannot be paid, either fail at once or, when allowed, swap each missing
        // resource for gems and test the new bag. Nothing is removed unless the final bag can be
        // paid.
        if( !CanPay( toPay ) ) {
            if( !payRestWithGems ) {
                return false;
            }

            toPay = GetCurrencyBagWithGemsForMissingResources( toPay );
            if( !CanPay( toPay ) ) {
                return false;
            }
        }

        // Only the bag that passed CanPay is removed, so with gem substitution the player loses
        // all of the short resource plus the gem price.
        playerData.currencyBag.Remove( toPay );

        // Reflects over every CurrencyBag field and reports each positive amount to analytics, one
        // event per currency with the given sink.
        foreach( FieldInfo fi in CurrencyBag.Fields ) {
            int value = (int)fi.GetValue( toPay );
            if( value <= 0 ) {
                continue;
            }

            Analytics.TrackResourcesSpent( fi.Name, sink, value );
        }

        // Returns true only after both the removal and the panel refresh.
        ResourcesPanel.Instance.UpdateResources();

        return true;
    }

    /// <summary>
    /// Builds the bag actually paid when resources run short: a short resource is paid with all the
    /// player holds plus gems for the gap. Example: cost 500 coins with 300 held gives 300 coins
    /// and ConvertResourcesToPremium(200) gems. The gem prices of all short resources are summed;
    /// the gem part of the input cost is not copied.
    /// </summary>
    public CurrencyBag GetCurrencyBagWithGemsForMissingResources( CurrencyBag cost ) {
        int missingCoins = cost.coins - Coins;
        int missingTitanium = cost.titanium - Titanium;
        int missingUranium = cost.uranium - Uranium;

        CurrencyBag toPay = new CurrencyBag();
        if( missingCoins > 0 ) {
            toPay.coins = Coins;
            toPay.gems += GameSettingsManager.Instance.ConvertResourcesToPremium( missingCoins );
        } else {
            toPay.coins = cost.coins;
        }

        if( missingTitanium > 0 ) {
            toPay.titanium = Titanium;
            toPay.gems += GameSettingsManager.Instance.ConvertResourcesToPremium( missingTitanium );
        } else {
            toPay.titanium = cost.titanium;
        }

        if( missingUranium > 0 ) {
            toPay.uranium = Uranium;
            toPay.gems += GameSettingsManager.Instance.ConvertResourcesToPremium( missingUranium );
        } else {
            toPay.uranium = cost.uranium;
        }

        return toPay;
    }

    /// <summary>
    /// Win a loot (including heroes) mirroring the way the server does it locally.
    /// </summary>
    /// <param name="loot">Loot.</param>
    /// <param name="withAllianceBonus">Whether to boost mining rewards based on the number of fleet members.</param>
    public void WinLootLocal( Loot loot, CurrencySource source, bool withAllianceBonus = false, string sourceDetailed = null, CurrencyBag cost = null ) {
        // Currency, heroes and builder are each optional; only the parts that are present are
        // applied.
        if( loot.currency != null ) {
            WinResourcesLocal( loot.currency, source, withAllianceBonus );
        }

        if( loot.heroes != null ) {
            // Each hero goes through WinHeroLocal, which adds it to the inventory and reports it
            // to analytics with the same source and cost.
            for( int i = 0; i < loot.heroes.Length; i++ ) {
                WinHeroLocal( loot.heroes[i], source, sourceDetailed, cost );
            }
        }

        if( loot.builder ) {
            WinBuilderLocal();
        }
    }

    public void WinBuilderLocal() {
        // Local only; the server call for buying a builder is made by BuyBuilderRoutine.
        playerData.builders++;
    }
    
    /// <summary>
    /// Static, so it can be used without an instance reference, but it still records ids through
    /// Instance and needs HeroSelectionLine, SceneController and BuildUi to exist.
    /// </summary>
    public static void WinHeroLocal( Hero.HeroData cData, CurrencySource source, string sourceDetailed, CurrencyBag cost ) {
        var hero = new Hero( cData, SceneController.Instance.PlayerShip );
        HeroSelectionLine.Instance.HeroInventory.Add( hero );

        // The list is re-sorted on every single add.
        HeroSelectionLine.Instance.SortHeroList();

        // A hero without a usable id cannot be tracked, so instead of recording it the inventory
        // is resynced from the server after 2 seconds.
        if( string.IsNullOrEmpty( cData.heroId ) || cData.heroId == "00000000-0000-0000-0000-000000000000" ) {
            Debug.Log( "got hero without id - sync inventory! " + hero.GetHeroType().GetLocalizedName() );
            HeroSelectionLine.Instance.SyncHeroInventory( 2f, true );
        } else {
            Instance.newlyWonHeroIds.Add( hero.GetHeroId() );
        }

        BuildUi.Instance.UpdateHeroNotification();

        Analytics.HeroGained( cData.heroType.heroTypeId, source, sourceDetailed, cost );
    }
    
    public void WinResourcesLocal( CurrencyBag currencyBag, CurrencySource source, bool withAllianceBonus = false ) {
        // Copies the bag before adding so the caps below can compare with the previous amounts and
        // the events can report the change.
        var oldCurrencyBag = new CurrencyBag( playerData.currencyBag );

        if( withAllianceBonus ) {
            playerData.currencyBag.Add( currencyBag.GetRewardsWithAllianceBonus() );
        } else {
            playerData.currencyBag.Add( currencyBag );
        }

        // Max value is reconstructed here to exactly mirror the server and to prevent capping back to the allowed max storage capacity after SyncWithServer
        // We only except the server to send us updates that are higher
        int coinCap = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity( RoomType.VAULT );
        // Storage caps work per resource: if the player already held more than the cap, the amount
        // is reset to that old value and the gain is dropped; otherwise the sum is clamped to the
        // cap. Example: cap 1000 with 800 held and 500 won gives 1000; 1200 held and 500 won stays
        // 1200.
        if( oldCurrencyBag.coins > coinCap ) {
            playerData.currencyBag.coins = oldCurrencyBag.coins;
        } else {
            playerData.currencyBag.coins = Mathf.Min( playerData.currencyBag.coins, coinCap );
        }

        int titaniumCap = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity( RoomType.TITANIUM_STORAGE );
        if( oldCurrencyBag.titanium > titaniumCap ) {
            playerData.currencyBag.titanium = oldCurrencyBag.titanium;
        } else {
            playerData.currencyBag.titanium = Mathf.Min( playerData.currencyBag.titanium, titaniumCap );
        }

        int uraniumCap = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity( RoomType.URANIUM_STORAGE );
        if( oldCurrencyBag.uranium > uraniumCap ) {
            playerData.currencyBag.uranium = oldCurrencyBag.uranium;
        } else {
            playerData.currencyBag.uranium = Mathf.Min( playerData.currencyBag.uranium, uraniumCap );
        }

        // Gems and any other fields are not capped here; only coins, titanium and uranium are.
        playerData.currencyBag.FireCurrencyInEvents( oldCurrencyBag, currencyBag, source );

        ResourcesPanel.Instance.UpdateResources( false );
    }

    /// <summary>
    /// playerData is null before the first player sync, so only the field is set then;
    /// SyncWithServer attaches it later.
    /// </summary>
    public void SetMapstate( MapState newMapState ) {
        if( playerData != null ) {
            playerData.mapState = newMapState;
        }

        mapState = newMapState;

        // Before the tutorial reaches SECOND_BUILD (the second fight won), the tutorial controller adjusts the freshly
        // received map.
        if( TutorialController.Instance != null && TutorialState < TutorialController.TutorialState.SECOND_BUILD ) {
            TutorialController.Instance.ModifyMapstate();
        }
    }
    /// <summary>
    /// Refunds the stored construction cost of the specified room and removes it from the internally stored dictionary.
    /// </summary>
    public void GetConstructionCancelResources( string roomID ) {
        // The refund goes through WinResourcesLocal, so storage caps apply and a full store may
        // not get the whole cost back. A room id that was never stored throws on the dictionary
        // indexer.
        if( playerData.currentBuildCost != null ) {
            WinResourcesLocal( playerData.currentBuildCost[roomID], CurrencySource.CONSTRUCTION_CANCEL );
            playerData.currentBuildCost.Remove( roomID );
        }
    }
    
    /// <summary>
    /// Returns the expedition state for a given expedition.
    /// </summary>
    /// <param name="locationId">
    /// The expedition id.
    /// </param>
    /// <returns>
    /// The expedition state for the expedition for the given location. If there is any inconsistency, a "null" value is returned.
    /// </returns>
    public ExpeditionState GetExpeditionState( string locationId ) {
        // Get the location id.
        string expeditionId = GameSettingsManager.Instance.GameSettings.GetExpeditionIdForLocation( locationId );

        // Confirm the two are valid strings and are not null.
        if( expeditionId == null ) {
            // Returns null when the location is not mapped to an expedition in the game settings.
            return null;
        }

        // Check if the multi expedition state is valid and contains the expedition id.
        if( MapState == null || MapState.multiExpeditionState == null ) {
            // Also null before the first starmap sync.
            return null;
        }

        // If the state contains the expedition, return its state. If not, return null.
        return MapState.multiExpeditionState.ContainsKey( expeditionId ) ? MapState.multiExpeditionState[expeditionId] : null;
    }

    /// <summary>
    /// requiredXpAbs is an absolute total, compared with the accumulated xp, not with xp gained
    /// since the last level.
    /// </summary>
    public void WinXp( int xp ) {
        playerData.xp += xp;

        int requiredXp = 0;
        // At the last progression entry no further level exists, so requiredXp stays 0 and the
        // loop below does not run.
        if( playerData.level + 1 < GameSettingsManager.Instance.GameSettings.playerProgression.Length ) {
            requiredXp = GameSettingsManager.Instance.GameSettings.playerProgression[ playerData.level + 1 ].requiredXpAbs;
        } 

        // Can climb several levels in one call. Example: level 3, xp rising to 900, with totals of
        // 500 for level 4 and 800 for level 5, ends at level 5.
        while( playerData.level + 1 < GameSettingsManager.Instance.GameSettings.playerProgression.Length && playerData.xp >= requiredXp ) {
            playerData.level++;

            // When the new level equals any expedition's required level, a fresh starmap is
            // requested one second later; the break limits this to one request per level.
            foreach( GameSettings.ExpeditionSettings settings in GameSettingsManager.Instance.GameSettings.expeditions.Values) {
                if( playerData.level == settings.requiredPlayerLevel ) {
                    StartCoroutine( SyncMapStateInternal( 1f ) );
                    break;
                }
            }

            // Reaching the last progression entry exits here, before the notification refresh and
            // the level-up analytics below.
            if( playerData.level + 1 >= GameSettingsManager.Instance.GameSettings.playerProgression.Length ) {
                break;
            }
            requiredXp = GameSettingsManager.Instance.GameSettings.playerProgression[ playerData.level + 1 ].requiredXpAbs;

            BuildMenu.Instance.UpdateBuildNotifications();

            //Notify player about new level (fake because it is already achieved locally)
            Analytics.DeltaTrackLevelUp( playerData.level );
        }

        PlayerAvatar.Instance.UpdatePlayerInfos();
    }

    public bool CanPay( CurrencyBag amount ) {
        // Whether the player can afford the bag is decided entirely by CurrencyBag.IsHigher.
        return playerData.currencyBag.IsHigher( amount );
    }

    public void DebugGiveResources() {
        // Like the other debug helpers, it changes local data and then pushes the whole object
        // through Save.
        playerData.currencyBag.coins += 100000;
        playerData.currencyBag.titanium += 100000;
        playerData.currencyBag.uranium += 100000;

        ResourcesPanel.Instance.UpdateResources( false );

        Save();
    }

    public void DebugGivePremiumCurrency() {
        playerData.currencyBag.gems += 10000;

        ResourcesPanel.Instance.UpdateResources( false );

        Save();
    }

    public bool IsRegionRevealed( string regionID ) {
        // A missing map state or region table counts as not revealed.
        if( playerData.mapState == null || playerData.mapState.discoveredRegions == null ) { return false; }

        return playerData.mapState.discoveredRegions.ContainsKey( regionID );
    }

    public void DebugSetPlayerLevel( int level ) {
        // Sets the level directly, with no xp adjustment and no level-up side effects.
        playerData.level = level;

        PlayerAvatar.Instance.UpdatePlayerInfos();

        Save();
    }

    public void DebugSetPlayerScore( int score ) {
        playerData.score = score;

        PlayerAvatar.Instance.UpdatePlayerInfos();

        Save();
    }

    /// <summary>
    /// Credits the first loyalty stash locally and updates the mapstate to reflect it.
    /// </summary>
    /// <returns>
    /// The amount of gems won.
    /// </returns>
    public int CollectLoyalty() {
        // An empty or missing stash shows a message and throws, so callers should check
        // GetNbLoyaltyAvailable first.
        if( playerData.mapState.loyaltyStash == null || playerData.mapState.loyaltyStash.Length == 0 ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Reward_Collection" ) );
            throw new TitanException( "Trying to collect while no loyalty stash is available." );
        }

        // Only the first stash entry is paid out; it is a gem amount.
        int gemsWon = playerData.mapState.loyaltyStash[0];

        // Gems are not capped by WinResourcesLocal, so the full amount is credited.
        WinResourcesLocal( new CurrencyBag() { gems = gemsWon } , CurrencySource.LOGIN_REWARD );

        // Update the mapstate
        var loyaltyStash = playerData.mapState.loyaltyStash.ToList();
        // Removes the claimed entry by rebuilding the array. Example: [10, 20, 30] becomes [20,
        // 30].
        loyaltyStash.RemoveAt( 0 );
        playerData.mapState.loyaltyStash = loyaltyStash.ToArray();

        ResourcesPanel.Instance.UpdateResources( false );

        return gemsWon;
    }

    /// <summary>
    /// Get the number of loyalty stash to collect.
    /// </summary>
    /// <returns>
    /// The number of loyalty stash.
    /// </returns>
    public int GetNbLoyaltyAvailable() {
        // A missing stash counts as zero entries.
        if( playerData.mapState.loyaltyStash == null ) {
            return 0;
        } else {
            return playerData.mapState.loyaltyStash.Length;
        }
    }

    /// <summary>
    /// Gets the encounter at the specified region and location.
    /// </summary>
    /// <returns>The encounter at location.</returns>
    /// <param name="parentRegionID">Region the location is in (this is the id used on the server!).</param>
    /// <param name="locationID">Location ID.</param>
    public DiscoveredLocationData GetEncounter( string parentRegionID, string locationID ) {
        // The region must already be discovered; otherwise this throws before any lookup.
        if( ! playerData.mapState.discoveredRegions.ContainsKey( parentRegionID ) ) {
            throw new TitanException( "Region not discovered : " + parentRegionID );
        }

        // Get the event location if this is the event location
        if( locationID == StarmapManager.Instance.eventLocationID ) {
            // The event location is built on the fly rather than read from the discovered regions.
            var encounter = new DiscoveredLocationData() { locationId = locationID };

            // Get the Radar level and adjust the loot accordingly
            int radarLevel = 0;
            // Only the first radar room's level is read; without a radar the level stays 0.
            var radars = SceneController.Instance.PlayerShip.GetAllRoomsOfType( RoomType.RADAR );
            if( radars != null && radars.Count > 0 ) {
                radarLevel = radars[0].data.upgradeLevel;
            }

            // The event encounter is shown and flagged as an alert only with radar level above 1
            // and an active event encounter; otherwise the location is returned empty.
            if( playerData.mapState.eventState != null && playerData.mapState.eventState.encounter != null && radarLevel > 1 ) {
                encounter.alert = true;
                encounter.encounter = playerData.mapState.eventState.encounter;
            } else {
                encounter.alert = false;
                encounter.encounter = null;
            }

            return encounter;
        }

        // Get the expedition locations if this is the expedition location.
        if( GameSettingsManager.Instance.GameSettings.GetExpeditionLocationIds().Contains( locationID ) ) {
            var encounter = new DiscoveredLocationData() { locationId = locationID };

            GameSettings.ExpeditionSettings expeditionSettings = GameSettingsManager.Instance.GameSettings.GetExpeditionSettings( locationID );

            // Below the required player level the location is returned with no encounter data.
            if( expeditionSettings.requiredPlayerLevel > Level ) {
                return encounter;
            }

            ExpeditionState expeditionState = GetExpeditionState( locationID );
            if( expeditionState != null ) {
                encounter.encounter = new EncounterData();
                // The label shows progress as the next stage out of maxStage. Example: stage 2
                // with maxStage 5 shows 3 of 5; a stage of -1 shows maxStage.
                encounter.encounter.name = string.Format( LocalizationController.instance.Localize( "Expedition_LocationName_InProgress" ), expeditionState.stage == -1 ? expeditionSettings.maxStage : expeditionState.stage + 1, expeditionSettings .maxStage );
                encounter.encounter.level = -1;
                encounter.encounter.shipId = "123456";
            } else {
                encounter.encounter = null;
            }

            return encounter;
        }

        // This is just a safety net, should never hit.
        DiscoveredLocationData[] locations = playerData.mapState.discoveredRegions[parentRegionID];
        // Ordinary locations are found by a linear search of the region's array; a location id
        // missing from the region throws below.
        for( int i = 0; i < locations.Length; i++ ) {
            if( locations[i].locationId == locationID ) {
                return locations[i];
            }
        }

        throw new TitanException( "Could not find location in the player data : " + locationID );
    }

    // Dangerous shit ( admin ) resetPlayer
    public void DebugSetToDefault() {
        // Formats the stored playerUUID into the admin reset URL, so the reset targets that id.
        string url = string.Format( Properties.instance.urls.admin.resetPlayer, playerUUID );
        var request = new TitanWWW( url );
        CommunicationUtils.WaitForAdminRequest( request );

        if( !request.answer.isSuccess ) {
            throw new TitanException( "Failed to reset player data", request.answer.statusCode );
        }

    }

    public GameSettings.PlayerProgression GetCurrentPlayerProgressionData() {
        // Indexed directly by level, the same table WinXp reads at level + 1 for the next
        // threshold.
        return GameSettingsManager.Instance.GameSettings.playerProgression[playerData.level];
    }

    /// <summary>Pays the current special offer price locally and buys the offer on the server.</summary>
    public void BuyCurrentSpecialOffer() {
        // Only the gem part of the offer price is charged locally; the server purchase starts only
        // once it is paid.
        var cost = new CurrencyBag { gems = playerData.specialOffer.cost.gems };

        if( PayLocal( cost, CurrencySink.PURCHASEPACK ) ) {
            StartCoroutine( BuyCurrentSpecialOfferInternal( cost ) );
        }
    }
    
    /// <summary>Trigger the actual buy offer method on the server.</summary>
    private IEnumerator BuyCurrentSpecialOfferInternal( CurrencyBag cost ) {
        // The gems were already removed by PayLocal before this coroutine starts, so a failure
        // message here comes after the local charge.
        string url = Properties.instance.urls.client.buySpecialOffer;
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Buy_Offer" ) );
            throw new TitanException( "Failed to buy offer", request.answer.statusCode );
        }

        SpecialOfferAnswer response = JsonConvert.DeserializeObject<SpecialOfferAnswer>( request.answer.text );

        // Only the hero part of the answer is applied locally; everything else comes in through
        // the full resync below.
        if( response.Hero != null ) {
            WinHeroLocal( response.Hero, CurrencySource.PURCHASE, "Purchase" + playerData.specialOffer.titanId, cost );
        }

        Analytics.EventBuyNonMoneyPack( playerData.specialOffer.trackingEvent );

        // The full sync replaces playerData with the server's view of the purchase before the
        // resource panel is refreshed.
        yield return StartCoroutine( SyncWithServer() );

        ResourcesPanel.Instance.UpdateResources( false );
    }

    public void ClaimUpdateMessageRewards( UpdateMessage message ) {
        // The server claim and the local loot run side by side: the loot is credited locally right
        // away, without waiting for the server answer.
        StartCoroutine( ClaimUpdateMessageRewardsInternal( message ) );

        if( message.loot != null ) {
            WinLootLocal( message.loot, CurrencySource.UPDATE_MESSAGE );
        }
    }

    /// <summary>
    /// Informs the server that the client has acknowledged the update message.
    /// </summary>
    private IEnumerator ClaimUpdateMessageRewardsInternal( UpdateMessage message ) {
        // The message id is put into the URL; on failure a message is shown and the coroutine
        // throws, so the hero auto-activation and resync below are skipped.
        string url = string.Format( Properties.instance.urls.client.readUpdateMessage, message.messageId );
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_ConfirmPatchNotes" ) );
            throw new TitanException( "Failed to confirm update message: " + message.messageId, request.answer.statusCode );
        }

        // If the player has no hero, auto-activate the hero because no hero selection would see him as empty
        if( SceneController.Instance.PlayerShip.GetActiveHeroes().Count == 0 && message.loot != null && message.loot.heroes != null && message.loot.heroes.Length > 0) {
            // If the first won hero has no usable id, the inventory is synced first so the heroes
            // activated below have server ids.
            if( string.IsNullOrEmpty( message.loot.heroes[0].heroId ) || message.loot.heroes[0].heroId == "00000000-0000-0000-0000-000000000000" ) {
                yield return StartCoroutine( HeroSelectionLine.Instance.SyncHeroInventoryInternal( 0, true ) );
            }

            // Collects ship rooms whose type is an ability; each can be matched by one hero.
            var tempRoomList = new List<Room>();

            foreach( Room room in SceneController.Instance.PlayerShip.Rooms ) {
                if( room.data.roomType.IsAbility() ) {
                    tempRoomList.Add( room );
                }
            }

            // Walks the inventory in its current order and activates each hero whose room type
            // matches a still unused ability room, until the active count reaches CombatSlots.
            // Example: 3 slots, rooms A and B, heroes A, A, B: the first A and the B are
            // activated.
            foreach ( Hero hero in HeroSelectionLine.Instance.HeroInventory ) {
				if( CombatSlots > SceneController.Instance.PlayerShip.GetActiveHeroes().Count) {
                    foreach( Room room in tempRoomList ) {
                        if( hero.GetRoomType() == room.data.roomType ) {
                            FightHeroSelectionUI.Instance.ActivateHero( hero );
                            // Removing from the list being iterated is followed at once by break,
                            // so the inner loop never continues over the changed list.
                            tempRoomList.Remove( room );
                            break;
                        }
                    }

                } else {
                    break;
                }
            }
        }

        // Started without waiting, so the coroutine finishes while the resync still runs.
        StartCoroutine( SyncWithServer() );
    }
    public void SetName( string playerName ) {
        // Set before the request so the avatar shows the name at once, and because the request
        // body is the whole playerData, which carries the new name.
        playerData.name = playerName;
        PlayerAvatar.Instance.UpdatePlayerInfos();

        Analytics.NameSet( playerName );

        StartCoroutine( SetNameInternal() );
    }

    private IEnumerator SetNameInternal() {
        string url = Properties.instance.urls.client.renamePlayer;
        var request = new TitanWWW( url, playerData );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            // Invalid name, so prompt the player to change it
            if( request.answer.errorCode == 626 ) {
                MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_InvalidUsername") );
                CommonUi.Instance.ShowNameEntryWindow();
            } else {
                MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_New_Name" ) );
                throw new TitanException( "Failed to set player name to : " + playerData.name, request.answer.statusCode );
            }
        }
    }

    /// <summary>
    /// First pack with a matching titan id, or null.
    /// </summary>
    public GameSettings.StandardPack GetStandardPack( string titanId ) {
        foreach( GameSettings.StandardPack pack in GameSettingsManager.Instance.GameSettings.store.standardPacks ) {
            if( pack.titanId == titanId ) { return pack; }
        }

        return null;
    }

    public SpecialOffer GetCurrentDiscountOffer() {
        // By getting the special offer from the player data it will be erased if it expired
        if( SpecialOffer != null && SpecialOffer.offerCategory == OfferCategory.DISCOUNT ) {
            return SpecialOffer;
        }

        // Falls back to the first shop offer of the discount category whose end time is still in
        // the future.
        if( PremiumShopMenu.Instance.specialOffers != null ) {
            foreach( SpecialOffer offer in PremiumShopMenu.Instance.specialOffers ) {
                if( offer.offerCategory == OfferCategory.DISCOUNT && offer.startDate.ToUniversalTime() + System.TimeSpan.FromSeconds( offer.duration ) > TitanTime.TitanUtcNow() ) {
                    return offer;
                }
            }
        }

        return null;
    }

    public InAppPurchase GetIAP( string titanId ) {
        // Two lookups: titan id to product id from the store settings, then product id to purchase
        // data; any miss logs a warning and returns null.
        if( ! GameSettingsManager.Instance.GameSettings.store.GetProductIds().ContainsKey( titanId ) ) {
            Debug.LogWarning( "No productId for titanId defined: " + titanId );
            return null;
        }

        string productId = GameSettingsManager.Instance.GameSettings.store.GetProductIds()[titanId];
        if( ! availableInAppPurchases.ContainsKey( productId ) ) {
            Debug.LogWarning( "no IAP data for productId found: " + productId );
            return null;
        }
    
        InAppPurchase iapData = availableInAppPurchases[productId];
        // The key may exist with a null value; that is logged and null is returned.
        if( iapData == null ) {
            Debug.LogWarning( "no IAP for productId found: " + productId );
        }

        return iapData;
    }

    public bool isAllianceDonation( string titanId ) {
        // Checks every alliance-center upgrade level, not only the current one, and casts each
        // value to the alliance-center type.
        foreach( UpgradeValue.RoomUpgradeValue upgradeValue in RoomPropertiesManager.Instance.GetRoomProperties( RoomType.ALLIANCE_CENTER ).upgradeValues ) {
            string currentAllianceDonationId = ( ( UpgradeValue.AllianceCenterRoomUpgradeValue )upgradeValue ).donationTitanId;

            // A substring match: any titan id that contains a non-empty donation id counts.
            if( !string.IsNullOrEmpty( currentAllianceDonationId ) && titanId.Contains( currentAllianceDonationId ) ) {
                return true;
            }
        }

        return false;
    }

    public string GetCurrentAllianceDonationTitanId() {
        // Without an alliance center there is no donation product and null is returned.
        var allianceCenters = SceneController.Instance.PlayerShip.GetAllRoomsOfType( RoomType.ALLIANCE_CENTER );
        if( allianceCenters == null || allianceCenters.Count == 0 ) {
            return null;
        }

        // Uses the upgrade level of the first alliance-center room to pick the donation titan id.
        return RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.AllianceCenterRoomUpgradeValue>( RoomType.ALLIANCE_CENTER, allianceCenters[0].data.upgradeLevel ).donationTitanId;
    }

    public InAppPurchase GetCurrentAllianceDonationIAP() {
        // Can pass a null titan id to GetIAP when the ship has no alliance center.
        string titanId = GetCurrentAllianceDonationTitanId();
        return GetIAP( titanId );
    }

    // resets current and collection counter -> fresh player completely forgot all rewards he already got!
    public void DebugResetAchievementFull() {
        // Only the values are changed while iterating the keys, which the dictionary enumeration
        // allows.
        foreach( var cId in playerData.achievements.Keys ) {
            playerData.achievements[cId].collected = 0;
            playerData.achievements[cId].current = 0;
        }

        Save();
    }

    // only resets the collection counters - like an already used account but no current status for achievements
    public void DebugResetAchievementCollection() {
        foreach( var cId in playerData.achievements.Keys ) {
            playerData.achievements[cId].collected = 0;
        }

        Save();
    }

    // increases achievement count by one locally
    public void LocalAchievementProgress( string key ) {
        // Changes only the local counter; a key not in the dictionary throws on the indexer.
        playerData.achievements[key].collected++;
    }
    
    /// <summary>
    /// Updates the construction cost of a room, so that it can be returned when the player cancels the construction.
    /// </summary>
    public void SetCurrentBuildCost( string roomID, CurrencyBag amount ) {
        // Created lazily; storing again for the same room overwrites the earlier cost.
        if( playerData.currentBuildCost == null ) {
            playerData.currentBuildCost = new Dictionary<string, CurrencyBag>();
        }

        playerData.currentBuildCost[roomID] = amount;
    }

    public void SetTutorialStage( TutorialController.TutorialState stage ) {
        // The integer written here is the one TutorialState casts back, and the server receives
        // the same value.
        playerData.tutorialStage = stage.GetHashCode();

        StartCoroutine( SetTutorialStageInternal( playerData.tutorialStage ) );
    }

    private IEnumerator SetTutorialStageInternal( int stage ) {
        string url = string.Format( Properties.instance.urls.client.setTutorialState, stage );
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Save_Tutorial" ) );
            throw new TitanException( "Failed to set tutorial stage " + stage, request.answer.statusCode );
        }
    }

    public int CountReconqueredLocations() {
        int amount = 0;

        if( playerData.mapState != null && playerData.mapState.discoveredRegions != null ) {
            // Counts all discovered locations flagged as alert, across every region.
            foreach( var regionId in playerData.mapState.discoveredRegions.Keys ) {
                // Loop through locations
                var location = playerData.mapState.discoveredRegions[regionId];
                for( int i = 0; i < location.Length; i++ ) {
                    if( location[i].alert ) {
                        amount++;
                    }
                }
            }
        }

        return amount;
    }

    public bool HasClearedMap() {
        // Without a map state the map is never reported as cleared.
        if( playerData.mapState == null ) {
            return false;
        }

        foreach( var regionId in playerData.mapState.discoveredRegions.Keys ) {
            var location = playerData.mapState.discoveredRegions[regionId];
            for( int i = 0; i < location.Length; i++ ) {
                // Any location whose encounter still has a ship id means the map is not cleared.
                if( location[i].encounter != null && location[i].encounter.shipId != null ) {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Clears an encounter at a local location as if the player has defeated all enemy ships at the location.
    /// </summary>
    public void ClearEncounterAtLocation( string locationId ) {
        // Clears the first location with this id and stops; a region list with the same id later
        // is not visited.
        foreach( var regionId in playerData.mapState.discoveredRegions.Keys ) {
            var locations = playerData.mapState.discoveredRegions[regionId];
            for( int i = 0; i < locations.Length; i++ ) {
                if( locations[i].locationId == locationId ) {
                    locations[i].encounter = null;
                    return;
                }
            }
        }

        Debug.LogWarning( "Trying to clear encounter from already empty location. Location ID : " + locationId );
    }

    public void SetNotificationStatus() {
        // Clears the flag locally only; no request is sent.
        playerData.setNotifications = false;
    }
    public void SendFeedback( string message ) {
        // Cleared before the request so the feedback prompt is hidden at once; the resync after
        // success brings the server's value.
        playerData.giveFeedback = false;

        StartCoroutine( SendFeedbackInternal( message ) );
    }
    private IEnumerator SendFeedbackInternal( string message ) {
        string url = Properties.instance.urls.client.sendFeedback;
        var request = new TitanWWW( url, message );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Send_Feedback" ) );
            throw new TitanException( "Feedback call failed", request.answer.statusCode );
        }

        StartCoroutine( SyncWithServer() );
    }

    public void StartResearchLocal( ArmoryResearchType type ) {
        // Stored in the lower-camel-case form that CurrentResearchType converts back to the enum.
        playerData.currentResearch = type.ToString().EnumNameToCamelCaseStartingLower();

        playerData.currentResearchStartDate = TitanTime.TitanUtcNow();

        // Research data is looked up for the next armory level, the current upgrade level plus 1.
        // Example: level 2 reads the entry at 3 and takes its buildTime in seconds.
        ArmoryResearchUpgrade data = ArmoryManager.GetResearchArmoryData()[type][SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[type] + 1];
        playerData.currentResearchTime = data.buildTime;

        // Refreshes only the first armory room, so the ship needs at least one armory.
        SceneController.Instance.PlayerShip.GetAllRoomsOfType( RoomType.ARMORY )[0].BuildRoom.UpdateTextFloater();
    }

    public void FinishResearchLocal() {
        // CurrentResearchType is null when no research is stored, so finishing without one throws.
        if( CurrentResearchType == null ) {
            throw new TitanException( "Trying to finish a research while non is going on" );
        }

        SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[CurrentResearchType.Value]++;

        // Send an event to Analytics with the information about which research type has been completed
        Analytics.EventResearchEnd( CurrentResearchType.Value.ToString(), SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[CurrentResearchType.Value] );

        // Emptying the string makes CurrentResearchType return null again.
        playerData.currentResearch = string.Empty;

        EditRoomPanel.Instance.UpdateButtons();

        SceneController.Instance.PlayerShip.GetAllRoomsOfType( RoomType.ARMORY )[0].BuildRoom.UpdateTextFloater();

        PlayerAvatar.Instance.UpdatePlayerInfos();
    }

    public void CancelResearch() {
        // The research name is passed as the argument before the field is emptied below, so the
        // server still gets it.
        StartCoroutine( CancelResearchInternal( playerData.currentResearch ) );

        playerData.currentResearch = string.Empty;

        // The refund is the cost stored by SetCurrentResearchCost and goes through
        // WinResourcesLocal, so storage caps apply.
        WinResourcesLocal( playerData.currentResearchCost, CurrencySource.RESEARCH_CANCEL );
        ResourcesPanel.Instance.UpdateResources( false );

        SceneController.Instance.PlayerShip.GetAllRoomsOfType( RoomType.ARMORY )[0].BuildRoom.UpdateTextFloater();
    }

    private IEnumerator CancelResearchInternal( string research ) {
        string url = string.Format( Properties.instance.urls.client.research.cancelResearch, research );
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        // On failure a resync restores the server's research state; on success the
        // research-finished notification is cancelled.
        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "Failed to cancel research on server" ) );
            StartCoroutine( SyncWithServer() );
        } else {
            NotificationManager.Instance.CancelNotification( NotificationType.RESEARCH_FINISHED );
        }
    }
    public void SetCurrentResearchCost( CurrencyBag amout ) {
        playerData.currentResearchCost = amout;
    }

    public void FinishResearchServer() {
        // Unity runs a started coroutine up to its first yield at once, so the URL is built from
        // currentResearch before FinishResearchLocal empties it.
        StartCoroutine( FinishResearchInternal() );
        FinishResearchLocal();
    }

    private IEnumerator FinishResearchInternal() {
        // Failure resyncs both the player data and the ship network data, undoing the local
        // finish.
        string url = string.Format( Properties.instance.urls.client.research.finishResearchPremium, playerData.currentResearch );
        var request = new TitanWWW( url );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Instant_Research" ) );
            StartCoroutine( SyncWithServer() );
            StartCoroutine( SceneController.Instance.PlayerShip.LoadNetwork() );
        }
    }

    public void UpdateGemMeter( int gemsPurchased, int newLevel ) {
        // Overwrites both values with the given ones, with no comparison to the old values.
        playerData.totalGemsPurchased = gemsPurchased;
        playerData.buyerLevel = newLevel;
    }

    /// <summary>
    /// Purchases the builder and ends up calling the appropriate server call.
    /// </summary>
    public void BuyBuilder() {
        // The coroutine starts first; the gem price is then read at the current BuilderCount
        // before WinBuilderLocal increments it. Example: costs [50, 100] with 1 builder charge 100
        // and end with 2 builders.
        StartCoroutine( BuyBuilderRoutine() );

        PayLocal( new CurrencyBag() { gems = GameSettingsManager.Instance.GameSettings.builderCost[BuilderCount] }, CurrencySink.PURCHASE_BUILDER );
        WinBuilderLocal();

        Analytics.BuilderBought();
    }

    /// <summary>
    /// Performs the server call necessary to acquire the builder.
    /// </summary>
    public IEnumerator BuyBuilderRoutine() {
        string url = string.Format( Properties.instance.urls.client.purchaseBuilder, playerData.currentResearch );
        var request = new TitanWWW( url );
        // Whatever the result, it ends with a full resync and a panel refresh, so the server's
        // builder count and gems replace the local ones.
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( request ) );

        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "MsgSystem_Fail_Buy_Builder" ) );
            StartCoroutine( SyncWithServer() );
        }

        yield return StartCoroutine( SyncWithServer() );

        ResourcesPanel.Instance.UpdateResources( false );
    }

    public void BuySkin( string skinId ) {
        var cost = new CurrencyBag();
        // The gem price comes from the game settings by skin id; the server purchase starts only
        // if the local payment succeeded.
        cost.gems = GameSettingsManager.Instance.GetSkinCostbyId( skinId );
        if( PayLocal( cost, CurrencySink.PURCHASE_SKIN ) ) {
            // Local skin bought successfully.
            // Now try to buy it on the server, too.
            StartCoroutine( PurchaseSkinOnServer( skinId ) );
        }
    }

    private IEnumerator PurchaseSkinOnServer( string skinId ) {
        var tWWW = new TitanWWW( string.Format( Properties.instance.urls.client.purchaseSkin, skinId ) );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( tWWW ) );
        // A failed server purchase is only logged; the local gem charge remains until the next
        // sync.
        if( !tWWW.answer.isSuccess ) {
            Debug.LogError( "Skin couldn't be purchased on the server" );
        }
    }

    public void SetShipSkin( string skinId ) {
        // Nothing is changed locally; the result is only logged on failure.
        StartCoroutine( SetSkinOnServer( skinId ) );
    }


    private IEnumerator SetSkinOnServer( string skinId ) {
        var tWWW = new TitanWWW( string.Format( Properties.instance.urls.client.setSkin, skinId ) );
        yield return StartCoroutine( CommunicationUtils.Instance.WaitForRequest( tWWW ) );
        if( !tWWW.answer.isSuccess ) {
            Debug.LogError( "Skin couldn't be purchased on the server" );
        }
    }

    /// <summary>
    /// Calculates the honor points that would be gained by attacking the current enemy.
    /// </summary>
    public int CalculateHonorPoints() {
        int honorPoints;

        // Both ship powers are read from the scene, so an enemy ship must be loaded.
        int myPower = SceneController.Instance.PlayerShip.GetPower();
        int enemyPower = SceneController.Instance.EnemyShip.GetPower();

        // r_abs = (u_enemy - u_player) / u_enemy * u_factor   if u_enemy > u_player
        //         (u_enemy - u_player) / u_player * u_factor  otherwise
        // points = r_abs * uraniumPerAttack + lvl_unskilled * u
        var currentAttackCost = SceneController.Instance.getCurrentAttackCost();
        int uranCostPerAttack = currentAttackCost.uranium;
        float minHonorPointsUranCost = GameSettingsManager.Instance.GameSettings.leagueSettings.honorPointsUraniumFactor;
        float uraniumFactor = GameSettingsManager.Instance.GameSettings.leagueSettings.honorPointsPowerFactor;
        // The power gap is scaled by honorPointsPowerFactor, relative to the stronger ship, and
        // honorPointsUraniumFactor adds a base amount, both times the attack's uranium cost.
        // Example: enemy 1200, own 1000, power factor 2, uranium factor 0.5, cost 10:
        // 200/1200*2*10 = 3.33 plus 5 gives 8. A weaker enemy, 800 against 1000, gives -4 plus 5,
        // which is 1.
        if( enemyPower > myPower ) {
            honorPoints = (int)( ( enemyPower - myPower ) * 1.0f / enemyPower * uraniumFactor * uranCostPerAttack + minHonorPointsUranCost * uranCostPerAttack );
        } else {
            honorPoints = (int)( ( enemyPower - myPower ) * 1.0f / myPower * uraniumFactor * uranCostPerAttack + minHonorPointsUranCost * uranCostPerAttack );
        }

        return honorPoints;
    }

    /// <summary>
    /// Returns the amount of seconds until you have a normal gacha roll available.
    /// </summary>
    /// <returns></returns>
    public int SecondsToNextFreeNormalGachaRoll() {
        // Negative once the cooldown has passed; the cast to int truncates fractional seconds.
        return (int)( LatestNormalGachaRoll.Add( System.TimeSpan.FromSeconds( GameSettingsManager.Instance.GameSettings.gacha.normalFreeRollCooldown ) ) - TitanTime.TitanUtcNow() ).TotalSeconds;
    }

    /// <summary>
    /// Returns the amount of seconds until you have a premium gacha roll available.
    /// </summary>
    /// <returns></returns>
    public int SecondsToNextFreePremiumGachaRoll() {
        return (int)( LatestPremiumGachaRoll.Add( System.TimeSpan.FromSeconds( GameSettingsManager.Instance.GameSettings.gacha.premiumFreeRollCooldown ) ) - TitanTime.TitanUtcNow() ).TotalSeconds;
    }

    public void ClaimLoyaltyCardReward() {
        StartCoroutine( claimLoyaltyCardInternal() );
    }

    private IEnumerator claimLoyaltyCardInternal() {
        // The titan id is kept before the card is advanced, since setLoyaltyCardToClaimed may set
        // the card to null.
        string titanId = CurrentLoyaltyCard.titanId;
        GameSettings.LoyaltyCardParameter loyaltyCardParams = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[ titanId ];
        // The daily reward is credited locally before the server is asked.
        WinLootLocal( loyaltyCardParams.dailyReward.ConvertToLoot(), CurrencySource.LOYALTY_CARD );

        setLoyaltyCardToClaimed();
        NotificationManager.Instance.SetLoyaltyCardCollectionNotifications();
        
        // A sync that is already running will replace playerData, and with it the card, so after
        // it ends the local advance is applied again to the new copy.
        if( IsSyncing ) {
            while( IsSyncing ) {
                yield return new WaitForSeconds( .1f );
            }
            
            setLoyaltyCardToClaimed();
        }

        // The server claim is started only after any running sync has finished.
        StartCoroutine( claimLoyaltyCardRewardInternal( titanId ) );
    }

    private void setLoyaltyCardToClaimed() {
        if( CurrentLoyaltyCard == null ) {
            return;
        }

        // Advances the next claim time by one day; once it passes the card's end time the card is
        // removed. Example: next on day 5 with end on day 5 becomes day 6, so the card is removed.
        CurrentLoyaltyCard.loyaltyCardNext = CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime().AddDays( 1 );
        
        if( CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime() > CurrentLoyaltyCard.loyaltyCardEnd.ToUniversalTime() ) {
            playerData.loyaltyCard = null;
        }

        ResourcesPanel.Instance.UpdateLoyaltyCardButtons();
    }

    private IEnumerator claimLoyaltyCardRewardInternal( string titanId ) {
        string url = string.Format( Properties.instance.urls.client.claimLoyaltyCardReward, titanId );

        var request = new TitanWWW( url );
        // On failure a message is shown, a resync is started and the coroutine throws.
        yield return CommunicationUtils.Instance.WaitForRequest( request );
        if( !request.answer.isSuccess ) {
            MessageSystem.Instance.Message( LocalizationController.instance.Localize( "LoyaltyCard_CollectionFailed" ) );
            StartCoroutine( SyncWithServer() );
            throw new TitanException( "Failed to claim loyalty card daily reward for " + CurrentLoyaltyCard );
        }

        Analytics.trackLoyaltyCardCollectionDay( CurrentLoyaltyCard );
    }

    public bool CoinDonationReady() {
        // Ready once donationCooldown seconds have passed since the latest donation. Example:
        // donation at 10:00 with a cooldown of 3600 is ready after 11:00.
        System.DateTime nextDonationDate = LatestAllianceDonation.AddSeconds( GameSettingsManager.Instance.GameSettings.allianceSettings.donationCooldown );

        return nextDonationDate.Subtract( TitanTime.TitanUtcNow() ).TotalSeconds < 0;
    }

    public SpecialOffer GetSpecialOffer( string titanId ) {
        // By getting the special offer from the player data it will be erased if it expired
        if( SpecialOffer != null && SpecialOffer.titanId == titanId ) {
            return SpecialOffer;
        }

        // Shop offers are matched by titan id only, in list order.
        if( PremiumShopMenu.Instance.specialOffers != null ) {
            foreach( SpecialOffer offer in PremiumShopMenu.Instance.specialOffers ) {
                if( offer.titanId == titanId ) {
                    return offer;
                }
            }
        }
        
        return null;
    }

    /// <summary>
    /// Class to help parsing the server answer in the right class
    /// </summary>
    private class SpecialOfferAnswer {
        /// <summary>
        /// The only field read from the buy-offer response; a null hero means no hero is granted
        /// locally.
        /// </summary>
        public Hero.HeroData Hero;
    }
}
