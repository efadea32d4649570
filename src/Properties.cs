/*
 * Holds scene-wide settings in one component whose serialized fields are filled in the inspector:
 * debug switches, colors, prefabs, sprite sets, and the server address with every client and admin
 * request path. Awake publishes the component through the static instance field. For a live build
 * it then turns off the debug and override switches on this component and on its sibling
 * LocalizationController, PlayerDataManager and CommunicationUtils. Otherwise it shows a debug
 * watermark and lets the server address be replaced, first from PlayerPrefs and then from a
 * resource file. Readers going through instance get null before this Awake has run.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class Properties : MonoBehaviour
{
    /// <summary>
    /// When set, Awake forces the debug and override switches listed there to fixed values,
    /// whatever the inspector holds, and skips both server address overrides.
    /// </summary>
    public bool LIVE_BUILD;

    /// <summary>
    /// Assigned in Awake with no check for an earlier value, so if several Properties components
    /// wake, the last one to run Awake is the one kept.
    /// </summary>
    public static Properties instance;

    public Characters characters;
    public GameObject corridor;
    public Color crewGlowBlue;
    public Color crewGlowRed;
    public CrewHero crewHero;
    public CrewPatroller crewPatroller;
    /// <summary>
    /// In a live build Awake sets this and the three flags below to false, so their inspector
    /// values only take effect when LIVE_BUILD is off.
    /// </summary>
    public bool debugEnabled;
    public bool devTracking = false;
    public bool onScreenLog = false;
    public bool failAllEditorVideoAds;
    public float maxGameLength;
    public Color notEnoughResourcesColor;
    /// <summary>
    /// Read only when LIVE_BUILD is false; if set, the text of the serveraddress resource becomes
    /// urls.serverAddress.
    /// </summary>
    public bool overrideServerAddressFromFile;
    public float preparationPhaseLength = 0;
    public GameObject room;
    public RoomFlashingParameters roomFlashing;

    public float AppVersion;

    /// <summary>
    /// Awake may rewrite serverAddress inside this object in non-live builds; the request paths
    /// themselves are never changed here.
    /// </summary>
    public ServerRequests urls;

    public RectTransform locationFloaterPrefab;
    public RectTransform regionFloaterPrefab;
    public CostDisplayPanel costDisplayPanelPrefab;
    public LootDisplayBox lootDisplayBoxPrefab;
    public UiStarSprites starSprites;
    public GameObject tutorialArrowPrefab;
    public GameObject DialogLikeWindowPrefab;
    public HeroFloaterGlowColors heroFloaterGlowColors;

    /// <summary>
    /// Serializable so Unity shows these nested groups in the inspector and saves them as part of
    /// the Properties component.
    /// </summary>
    [Serializable]
    public class HeroFloaterGlowColors
    {
        public Color laser;
        public Color rocket;
        public Color emp;
        public Color plasma;
        public Color shield;
        public Color repair;
    }

    [Serializable]
    public class UiStarSprites
    {
        public Image prefab;

        public Sprite filled;
        public Sprite filledElite;
        public Sprite filledLegendary;
        public Sprite empty;
    }

    /// <summary>
    /// Holds strings only; nothing in this class combines VersionPrefix, an address and a request
    /// path into a full request.
    /// </summary>
    [Serializable]
    public class ServerRequests
    {
        /// <summary>
        /// The initializer is only the default for a fresh instance; a value saved in the scene or
        /// prefab replaces it when Unity deserializes the component.
        /// </summary>
        public string VersionPrefix = "/v2";

        /// <summary>
        /// Starts as the inspector value. In non-live builds it may be overwritten by the
        /// FORCE_SERVER_ADDRESS PlayerPrefs key and then by the serveraddress resource.
        /// </summary>
        public string serverAddress;
        public string analyticsServerAddress;
        public ClientRequests client;
        public AdminRequests admin;

        /// <summary>
        /// Nested objects group the paths by feature area, and the plain strings below are client
        /// paths that belong to no group.
        /// </summary>
        [Serializable]
        public class ClientRequests
        {
            public BattleRequests battle;
            public DataRequests data;
            public ResearchRequests research;
            public RoomRequests rooms;
            public AllianceRequests alliance;
            public LeagueRequests league;
            public HeroRequests heroes;
            public CalendarRequests calenderRequests;
            public ExpeditionRequests expeditions;
            public FacebookRequests facebook;
            public KongregateRequests kongregate;

            public string authenticate;
            public string collectAchievementReward;
            public string collectCargo;
            public string collectLoyalty;
            public string getOtherShip;
            public string getPlayer;
            public string getShip;
            public string triggerSpecialOfferEvent;
            public string getSpecialOffersForShop;
            public string renamePlayer;
            public string revealRegion;
            public string revealRegionRestWithPremium;
            public string replaceOpponent;
            public string setTutorialState;
            public string toplistGlobal;
            public string toplistAlliances;
            public string sendFeedback;
            public string purchaseBuilder;
            public string fuseModuleParts;
            public string readUpdateMessage;
            public string buySpecialOffer;
            public string iapPurchase;
            public string videoAdCallback;
            public string claimLoyaltyCardReward;
            public string getStarmap;
            public string gacha;
            public string purchaseSkin;
            public string setSkin;
   
            [Serializable]
            public class ResearchRequests
            {
                public string startResearch;
                public string startResearchRestWithPremium;
                public string startResearchInstantPremium;
                public string finishResearchPremium;
                public string cancelResearch;
            }

            [Serializable]
            public class HeroRequests 
            {
                public string addInventorySlots;
                public string activateHero;
                public string buyNormalCombatSlot;
                public string buyNormalCombatSlotRestWithPremium;
                public string buyPremiumCombatSlot;
                public string getHeroInventory;
                public string fusion;
                public string fusionWithPremium;
                public string evolution;
                public string sell;
                public string fusionTutorial;
                public string evolutionTutorial;
                public string heroSelectionTutorial;
            }

            [Serializable]
            public class CalendarRequests
            {
                public string getCalendar;
                public string collectCalendar;
            }

            [Serializable]
            public class RoomRequests
            {
                public string getRoom;
                public string cancelBuild;
                public string cancelUpgrade;
                public string applyStardust;
                public string applyStardustWithGems;
                public string collectResources;
                public string createRoom;
                public string createRoomRestWithPremium;
                public string moveRoom;
                public string finishUpgradePremium;
                public string upgradeRoom;
                public string upgradeRoomInstantPremium;
                public string upgradeRoomRestWithPremium;
            }

            [Serializable]
            public class DataRequests
            {
                public string getAchievements;
                public string getGameSettings;
                public string getStarmapRegions;
                public string getGemMeterData;
                public string getResearchData;
                public string getHeroTypes;
            }

            [Serializable]
            public class ExpeditionRequests
            {
                public string startExpeditionBattle;
                public string startExpeditionBattleRestWithPremium;
                public string reviveExpeditionBattle;
                public string finishExpeditionBattle;
                public string expeditionCollectReward;
                public string expeditionCollectPremiumReward;
                public string expeditionReset;
                public string expeditionResetWithPremium;
            }

            [Serializable]
            public class BattleRequests
            {
                public string startBattle;
                public string startBattleRestWithPremium;
                public string startEventBattle;
                public string startEventBattleRestWithPremium;
                public string finishEventBattle;
                public string reviveBattle;
                public string reviveEventBattle;
                public string reviveLeagueBattle;
                public string premiumAbility;
                public string premiumAbilityFree;
                public string finishBattle;
            }

            [Serializable]
            public class AllianceRequests
            {
                public string createAlliance;
                public string createAllianceRestWithPremium;
                public string getAllianceInfo;
                public string saveAllianceSettings;
                public string leaveAlliance;
                public string premoteAllianceMember;
                public string demoteAllianceMember;
                public string kickAllianceMember;
                public string acceptAllianceMember;
                public string declineAllianceMember;
                public string levelUpAlliance;
                public string loadAllianceChat;
                public string sendAllianceChatMessage;
                public string getSuggestedAlliances;
                public string getSearchSuggestedAlliances;
                public string getPendingAllianeRequests;
                public string tryJoinAlliance;
                public string tryToApplyForAlliance;
                public string coinDonationToAlliance;
                public string coinDonationToAllianceRestWithPremium;
                public string gemDonationToAlliance;
                public string skipDonationCooldownWithGems;
                public string activateBoostWithTreasury;
                public string activateBoostWithGems;
            }

            [Serializable]
            public class LeagueRequests
            {
                public string startBattleLeaguePlayer;
                public string startBattleLeaguePlayerRestWithPremium;
                public string finishBattleLeaguePlayer;
                public string getLeagueData;
                public string claimLeagueRewards;
            }

            [Serializable]
            public class FacebookRequests
            {
                public string connectToFacebook;
                public string overwritePlayer;
                public string getFriendsList;
                public string applyTimeReduction;
            }

            [Serializable]
            public class KongregateRequests
            {
                public string connectToKongregate;
                public string overwritePlayer;
            }
        }

        /// <summary>
        /// Kept apart from ClientRequests; its authenticate field is separate from the client
        /// authenticate path and may hold a different value.
        /// </summary>
        [Serializable]
        public class AdminRequests
        {
            public string authenticate;
            public string createShip;
            public string resetPlayer;
            public string triggerReconquering;
            public string updatePlayer;
            public string updateShip;
            public string getAiShips;
            public string adminPurchase;
            public string addRandomHero;
            public string addAllHeroes;
            public string resetFusionTuto;
            public string resetEvolutionTuto;
        }
    }

    [Serializable]
    public class RoomFlashingParameters
    {
        public float empSpeed;
        public float selectionSpeed;
        public float moduleSpeed;

        public Color empColor;
        public Color moduleColor;
        public Color moduleStardustColor;
    }

    [Serializable]
    public class Characters
    {
        public Sprite titanfist;
        public Sprite luna;
        public Sprite molog;
        public Sprite spaceMarine;
        public Sprite drChronos;
    }

    /// <summary>
    /// Unity calls every Awake in a loaded scene before any Start, so components reading instance
    /// in Start see the final values; another component's Awake may still run before this one.
    /// </summary>
    internal void Awake()
    {
        // Set before the branches so instance is available even if a later step in this method
        // throws.
        instance = this;
        if (LIVE_BUILD)
        {
            // Forced off here so a live build keeps these features disabled even when the scene
            // was saved with them on.
            debugEnabled = false;
            onScreenLog = false;
            devTracking = false;
            failAllEditorVideoAds = false;
            // Requires a LocalizationController on this same GameObject; without one, GetComponent
            // returns null and the next line throws a NullReferenceException.
            LocalizationController localization = GetComponent<LocalizationController>();
            // Switches localization on and clears the forced-language and forced-local settings
            // for the live build.
            localization.forceLanguage = false;
            localization.useLocalization = true;
            localization.forceLocal = false;
            // Requires a PlayerDataManager on this GameObject; the four lines below clear its
            // login, vendor id and account id overrides.
            PlayerDataManager playerDataManager = GetComponent<PlayerDataManager>();
            playerDataManager.OverrideLoginUser = false;
            playerDataManager.OverrideVendorId = false;
            playerDataManager.ignoreKongregateId = false;
            playerDataManager.ignoreFacebookId = false;
            // Sets the delay to zero so that live requests are not held back; this also needs a
            // CommunicationUtils on the same GameObject.
            GetComponent<CommunicationUtils>().articialDelayBeforeServerRequests = 0;
        }
        else
        {
            // Looks up the path relative to this object's parent, so a parent with a
            // DebugCanvas/DebugWatermark descendant must exist; if the parent or the path is
            // missing, the call throws.
            transform.parent.Find("DebugCanvas/DebugWatermark").gameObject.SetActive(true);

            // A stored PlayerPrefs value replaces the inspector address for this run only; the
            // field saved in the scene is unchanged.
            if (PlayerPrefs.HasKey("FORCE_SERVER_ADDRESS"))
            {
                urls.serverAddress = PlayerPrefs.GetString("FORCE_SERVER_ADDRESS");
            }

            // Checked after the PlayerPrefs override, so the file wins when both apply. For
            // example, a stored FORCE_SERVER_ADDRESS key with this flag set ends with the file's
            // text as the address. Resources.Load returns null when no serveraddress TextAsset
            // exists, and reading .text then throws. The text is used exactly as stored, including
            // any trailing newline.
            if (overrideServerAddressFromFile)
            {
                urls.serverAddress =  Resources.Load<TextAsset>("serveraddress").text;
            }
        }
    }
}
