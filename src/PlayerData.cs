/*
 * Serializable record of the player's account state: currencies, progression, research, alliance
 * membership, timestamps, hero slots, tutorial flags, loyalty card and video-ad availability.
 * Grouped fields sit in small nested classes. It holds no logic beyond a ToString for logging.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class PlayerData
{
	public DateTime playerCreationDate;
	public Dictionary<string, AchievementProgress> achievements;	
	public CurrencyBag currencyBag;
	public Dictionary<string, CurrencyBag> currentBuildCost;
	public CurrencyBag currentResearchCost;
	public int level;
	public MapState mapState;
	public string name;
	public int score;
	public int tutorialStage;
	public string uuid;
	public int xp;
	public int normalGachaProgression;
	public int premiumGachaProgression;
	public bool giveFeedback;
	public bool setNotifications;
	public string currentResearch;
	public string researchJustFinished;
	public DateTime currentResearchStartDate;
	public int currentResearchTime;
	public SpecialOffer specialOffer;
	public AllianceData alliance;
	public DateTime latestAllianceDonation;
	public DateTime latestNormalGachaRoll;
	public DateTime latestPremiumGachaRoll;
	public AllianceMemberType allianceRole;
	public List<string> allianceRequests;
	public DateTime serverTime;
	public Dictionary<string, object> deltaDnaParameters;
	public int heroSlots;
	public int premiumHeroSlots;
	public int heroInventorySlotLevel;
	public bool forceAppReload;
	public int totalGemsPurchased;
	public UpdateMessage[] updateMessages;
	public int honorBadge;
	public LoyaltyCard loyaltyCard;
	public int buyerLevel;
	public int builders;
	public MiniTutorialsDone miniTutorialsDone;
	public VideoAdTimesAvailableAt videoAdTimesAvailableAt;
	public bool kongregateConnectRewardReceived;
	public bool facebookConnectRewardReceived;
	public string[] skins;//Used by the server to send all owned skins to the client

	public class MiniTutorialsDone
	{
		public bool fusionTutorialDone;
		public bool evolutionTutorialDone;
		public bool heroSelectionTutorialDone;
	}
	
	public class LoyaltyCard
	{	
		public string titanId;
		public DateTime loyaltyCardEnd;
		public DateTime loyaltyCardNext;
	}
	
	/// <summary>
	/// Of the three nested classes, only this one is marked [Serializable].
	/// </summary>
	[Serializable]
	public class VideoAdTimesAvailableAt
	{
		public DateTime energyAdAvailableAt;
		public DateTime reviveAvailableAt;
		public DateTime treasureBoxAvailableAt;
		public bool disableVideoAds;
	}
	
	/// <summary>
	/// Prints uuid and name; Dictionary does not override ToString, so achievements shows as its
	/// type name rather than its contents.
	/// </summary>
	public override string ToString()
	{
		return string.Format("{0} {1},{2}", uuid, name, achievements);
	}
}
