/*
 * Holds the server-sent game configuration as plain fields and nested settings classes, plus a few
 * lookups over them. The lookups are linear scans: level from xp, expeditions by location id, and
 * the event expedition whose gacha applies now. The premium-ability and product-id getters hand
 * back an empty dictionary when the field is null. Several nested helpers reach into singletons
 * (GameSettingsManager, PlayerDataManager, GachaUi), so those must exist when the helpers are
 * called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The game's settings as the server sends them (GameSettingsManager deserializes this with
/// Newtonsoft.Json; field names are the JSON keys), with the lookups built on them.
/// </summary>
[Serializable]
public class GameSettings
{
    public int baseCoinStorage;
    public int baseUraniumStorage;
    public int baseTitaniumStorage;
    public float premiumFactor;
    public float uraniumToGemsFactor;
    public int freeConstructionFinishThreshold;
    public int chronosphereGemPrice;
    public int[] builderCost;
    public int backgroundReloadTime;
    /// <summary>
    /// AttackFloater shows the replace button only when a location's occupiedSince is greater than
    /// this value.
    /// </summary>
    public long replaceOpponentCoolDownTime;
    /// <summary>
    /// GetCurrentOrNextEventExpeditionForGacha adds this many seconds to an event's availableUntil.
    /// </summary>
    public int secondsEventGachaActiveAfterEventExpeditionExpired;
    public CurrencyBag connectToFacebookReward;
    public string assetBundleURL;
    public Dictionary<string, AssetBundleParameters[]> assetBundleVersions;
    /// <summary>
    /// The index is the player level: Xp2Level returns an index into this array.
    /// </summary>
    public PlayerProgression[] playerProgression;
    public FightSettings fightSettings;
    public HeroSettings heroSettings;
    public GachaSettings gacha;
    public AllianceSettings allianceSettings;
    public LeagueSettings leagueSettings;
    public ModuleSettings moduleSettings;
    public NightmareAiSettings nightmareAiSettings;
    public PowerFormulaSettings powerFormulaSettings;
    public StoreSettings store;
    public VideoAdSettings videoAdSettings;
    public FeatureToggles featureToggles;
    public ShipSkinOffer[] offeredShipSkins;
    public DefeatTip[] defeatTips;
    public GemMeterLevel[] gemMeterLevels;
    public Dictionary<string, Achievements> achievements;
    public Dictionary<string, LoyaltyCardParameter> loyaltyCardSettings;
    public Dictionary<string, ExpeditionSettings> expeditions;
    /// <summary>
    /// May be null after deserialization; GetPremiumAbilities covers that case.
    /// </summary>
    public Dictionary<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]> premiumAbilities;

    /// <summary>
    /// Player level reached with xp: the highest index of playerProgression whose requiredXpAbs
    /// is at most xp.
    /// </summary>
    public int Xp2Level(int xp)
    {
        int level = 0;
        // The whole array is scanned with no early exit. For example, requirements [0, 100, 250]
        // give level 1 for xp 180 and level 2 for xp 250. An empty array, or xp below every
        // requirement, gives 0.
        for (int i = 0; i < playerProgression.Length; i++)
        {
            if (playerProgression[i].requiredXpAbs <= xp)
            {
                level = i;
            }
        }
        return level;
    }

    public List<string> GetExpeditionLocationIds()
    {
        List<string> ids = new List<string>();
        // Entries come in the dictionary's enumeration order, one per expedition, so duplicate
        // location ids appear twice.
        foreach (ExpeditionSettings settings in expeditions.Values)
        {
            ids.Add(settings.locationId);
        }
        return ids;
    }

    /// <summary>
    /// Id of the expedition placed on the star map location, or null.
    /// </summary>
    public string GetExpeditionIdForLocation(string locationId)
    {
        // The first match in enumeration order wins if two expeditions share a location.
        foreach (KeyValuePair<string, ExpeditionSettings> pair in expeditions)
        {
            if (pair.Value.locationId == locationId)
            {
                return pair.Key;
            }
        }
        return null;
    }

    public ExpeditionSettings GetExpeditionSettings(string locationId)
    {
        string id = GetExpeditionIdForLocation(locationId);
        // Returns null when no expedition sits at the location; otherwise it does a second lookup
        // by the found id.
        return id == null ? null : expeditions[id];
    }

    /// <summary>
    /// The event expedition whose gacha is open now (from its start until
    /// secondsEventGachaActiveAfterEventExpeditionExpired after its end), else the one starting
    /// next, else null.
    /// </summary>
    public ExpeditionSettings GetCurrentOrNextEventExpeditionForGacha()
    {
        DateTime now = TitanTime.TitanUtcNow();
        ExpeditionSettings next = null;
        // Expeditions without event settings are skipped. The first event whose window is open is
        // returned immediately. Expired events are ignored, and among future events the earliest
        // start is kept.
        foreach (ExpeditionSettings settings in expeditions.Values)
        {
            EventExpeditionSettings eventSettings = settings.eventExpeditionSettings;
            if (eventSettings == null)
            {
                continue;
            }
            // Both dates are converted with ToUniversalTime so they compare against TitanUtcNow on
            // the same basis.
            DateTime start = eventSettings.availableAt.ToUniversalTime();
            if (start <= now)
            {
                // Example: with availableUntil at 12:00 and a 3600 second grace period, the
                // expedition still counts as current at 12:30 and stops counting at 13:00.
                if (eventSettings.availableUntil.ToUniversalTime().AddSeconds(secondsEventGachaActiveAfterEventExpeditionExpired) > now)
                {
                    return settings;
                }
            }
            else if (next == null || start < next.eventExpeditionSettings.availableAt.ToUniversalTime())
            {
                next = settings;
            }
        }
        return next;
    }

    public Dictionary<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]> GetPremiumAbilities()
    {
        // The substitute is a new dictionary on every call and is never stored, so changes to it
        // are lost.
        return premiumAbilities ?? new Dictionary<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]>();
    }

    [Serializable]
    public class PlayerProgression
    {
        public int requiredXpAbs;
        /// <summary>
        /// VideoAdSettings multiplies this by its refilledBattles for the player's current
        /// progression entry.
        /// </summary>
        public int battleCost;
    }

    [Serializable]
    public class AssetBundleParameters
    {
        public string name;
        public int version;
        public bool loadInBackground;
    }

    [Serializable]
    public class FightSettings
    {
        public float critChance;
        public float critDamageFactor;
        public int[] reviveBaseCost;
        public float reviveHealFactor;
        public float crewPrechargeRate;
        public float damageTransferToBridge;
        public float shieldDepletionRate;
        public bool sendCombatLog;
        public int[] baseHealPerBridgeLevelRequirement;
        // A charge of 1 is a full charge; charging goes on up to maxOverchargeTime, where the
        // overcharge factor reaches maxOverchargeValue.
        public float maxOverchargeTime;
        public float maxOverchargeValue;

        public float GetMaxOverchargeTime()
        {
            return maxOverchargeTime;
        }

        public float GetMaxOverchargeValue()
        {
            return maxOverchargeValue;
        }

        /// <summary>
        /// Below a full charge the factor is the charge itself; above it grows linearly from 1 to
        /// maxOverchargeValue at maxOverchargeTime.
        /// </summary>
        public float GetOverchargeFactorForChargeTime(float chargeTime)
        {
            // The second condition avoids dividing by zero or a negative span. Charges below 1 are
            // clamped to 0..1, so a negative charge gives 0.
            if (chargeTime <= 1f || maxOverchargeTime <= 1f)
            {
                return Mathf.Clamp(chargeTime, 0f, 1f);
            }
            // Example: with maxOverchargeTime 3 and maxOverchargeValue 2, a charge of 2 gives 1 +
            // 1/2 × 1 = 1.5. A charge of 5 is capped at 3 and gives 2.
            float overcharge = Mathf.Min(chargeTime, maxOverchargeTime) - 1f;
            return 1f + overcharge / (maxOverchargeTime - 1f) * (maxOverchargeValue - 1f);
        }
    }

    [Serializable]
    public class HeroSettings
    {
        public HeroLevelProgression[] levelProgression;
        public HeroStarProgression[] starProgression;
        public InventorySlotProgression[] inventorySlotProgression;
        public CombatSlot[] normalSlotProgression;
        public CombatSlot[] premiumSlotProgression;
        public int fusionMinPlayerLevel;
        public int evolutionMinPlayerLevel;
        public float baseTraitPower;
        public float traitPowerPerTraitTier;
        public float maxTraitTrainingBonus;
        public float fusionCostFactor;
        public float fusionBaseXpFactor;
        public float maxedOutFusionBonus;
        public float sameHeroTypeFactor;
        public float sameRoomTypeFactor;
        public int heroSellBadgeBaseAmount;
        public float heroSellLevelMultiplicative;
        public float starSellFactor;
        public int traitHeroSellPrice;

        /// <summary>
        /// A trait is unlocked at a star level that gives it a maximum level above 0.
        /// </summary>
        public bool isTraitUnlocked(int stars, int traitIndex)
        {
            // stars indexes starProgression directly. A trait index past the array counts as
            // locked.
            int[] maxLevels = starProgression[stars].traitMaxLevels;
            return traitIndex < maxLevels.Length && maxLevels[traitIndex] > 0;
        }
    }

    [Serializable]
    public class HeroLevelProgression
    {
        public int level;
        public int requiredXp;
        public int requiredXpAbs;
        public float skill;
        public float fusionLevelCostFactor;
    }

    [Serializable]
    public class HeroStarProgression
    {
        public int maxLevel;
        public int bonusSkill;
        public float skillFactor;
        public int[] traitMaxLevels;
        public int fusionXPBase;
        public float fusionStarBonusFactor;
        public float baseHeroSellPrice;
        public float xpHeroSellPrice;
        public float heroSellBadgeFactor;
    }

    [Serializable]
    public class InventorySlotProgression
    {
        public int numberOfSlots;
        public CurrencyBag cost;
    }

    [Serializable]
    public class CombatSlot
    {
        public int requiredLevel;
        public CurrencyBag cost;
    }

    [Serializable]
    public class GachaSettings
    {
        public int multiCount;
        public int normalFreeRollCooldown;
        public int premiumFreeRollCooldown;
        public int premiumSingleGemPrice;
        public bool eventEnabled;
        public int eventSingleGemPrice;
        public int gacha4StarCost;
        public int gacha5StarCost;
        public Dictionary<GachaUi.GachaType, GachaPreview> gachaPreview;
    }

    [Serializable]
    public class GachaPreview
    {
        // Hero type ids or currency field names; the first one is featured.
        public string[] content;
        public string selectionButtonHeroTypeName;
    }

    [Serializable]
    public class AllianceSettings
    {
        public int requiredBridgeLevel;
        public int creationCost;
        public int donationCooldown;
        public int chatSyncIntervalInSeconds;
        public int chatSyncIntervalAccurateInSeconds;
        public string[] languages;
        public string[] logos;
        // Logo colors as hex, "#RRGGBB".
        public string[] colors;
        public AllianceProgression[] allianceProgression;
        // Sorted by rankingPointsRequirement.
        public AllianceResourceBonus[] resourceBonuses;

        public static Color GetColor(int index)
        {
            // Reads the current settings from GameSettingsManager, not from the instance this
            // nested class belongs to.
            string hex = GameSettingsManager.Instance.GameSettings.allianceSettings.colors[index].TrimStart('#');
            int rgb = Convert.ToInt32(hex, 16);
            // Example: "#FF8000" gives 0xFF8000, so red 1, green 128/255 ≈ 0.502 and blue 0. The
            // three-argument Color constructor sets alpha to 1.
            return new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f);
        }

        /// <summary>
        /// The resource bonus the alliance's ranking points reach, or with next the one after it
        /// (the same one when no higher exists). Below the first step the bonus is 0.
        /// </summary>
        public AllianceResourceBonus GetResourceBonus(AllianceData alliance, bool next = false)
        {
            // A missing ranking point value counts as 0.
            int points = alliance.rankingPoints ?? 0;
            int reached = -1;
            // Example: requirements [100, 500, 2000] and 600 points reach index 1, the 500 step,
            // and with next give the 2000 step. At 3000 points with next, index 2 is returned
            // again. At 50 points, next gives index 0.
            for (int i = 0; i < resourceBonuses.Length; i++)
            {
                if (resourceBonuses[i].rankingPointsRequirement <= points)
                {
                    reached = i;
                }
            }
            if (next && reached + 1 < resourceBonuses.Length)
            {
                return resourceBonuses[reached + 1];
            }
            return reached >= 0 ? resourceBonuses[reached] : new AllianceResourceBonus();
        }
    }

    [Serializable]
    public class AllianceProgression
    {
        public int maxMembers;
        public int levelUpCost;
        public int boostCost;
        public int boostDuration;
        /// <summary>
        /// JoinAllianceWindow indexes allianceProgression by an alliance's level to read
        /// maxMembers.
        /// </summary>
        public Dictionary<RoomType, double> boostFactors;
    }

    [Serializable]
    public class AllianceResourceBonus
    {
        public int rankingPointsRequirement;
        public double resourceBonus;
    }

    [Serializable]
    public class LeagueSettings
    {
        public int bridgeLevelRequired;
        public float honorPointsPowerFactor;
        public float honorPointsUraniumFactor;
        public LeagueLevel[] leagueLevels;
    }

    [Serializable]
    public class LeagueLevel
    {
        public int[] rankingRewards;
        public int recordBreakRewards;
    }

    [Serializable]
    public class ModuleSettings
    {
        public int moduleDuration;
        public float moduleRadius;
        public int modulePartsFuse;
        public int[] modulePartGemCosts;
        public float stardustBonusFactor;
        public int stardustDuration;
        public int stardustGemPrice;
    }

    [Serializable]
    public class NightmareAiSettings
    {
        public int longestWalkDistanceToCheck;
        public float selfHealDurabilityFactor;
        public float traitCountPowerOfFactor;
        public NoOfRoomsToFactor[] leastSpareNoOfRoomsToFactor;
        public AdjustableFactors adjustableFactorsDefault;
        public AdjustableFactors adjustableFactorsEmp;
    }

    [Serializable]
    public class NoOfRoomsToFactor
    {
        public int noOfRooms;
        public float roomFactor;
    }

    [Serializable]
    public class AdjustableFactors
    {
        public float leastSpareRoomsAdjustableFactor;
        public float longestWalkAdjustableFactor;
        public float durabilityAdjustableFactor;
        public float powerAdjustableFactor;
    }

    [Serializable]
    public class PowerFormulaSettings
    {
        public float armoryPowerBase;
        public float armoryPowerConstant;
        public PowerFactors powerFactors;
        public float minScalingNoOfHeroes;
        public float maxScalingNoOfHeroes;
        public int minHeroes;
        public int maxHeroes;
        public float minScalingPowerRatio;
        public float maxScalingPowerRatio;
        public IdealRatioMap[] idealRatios;
    }

    [Serializable]
    public class PowerFactors
    {
        public float heroes;
        public float bridge;
        public float assignedRooms;
        public float unassignedRooms;
        public float armory;
        public float autoTurret;
    }

    [Serializable]
    public class IdealRatioMap
    {
        public int MinLevel;
        public int MaxLevel;
        public float Heroes;
        public float Bridge;
        public float AssignedRooms;
        public float UnassignedRooms;
        public float Armory;
        public float AutoTurret;
    }

    [Serializable]
    public class StoreSettings
    {
        public StandardPack[] standardPacks;
        // Store product id of each pack, by the pack's titanId.
        public Dictionary<string, string> productIds;

        public Dictionary<string, string> GetProductIds()
        {
            return productIds ?? new Dictionary<string, string>();
        }
    }

    [Serializable]
    public class StandardPack
    {
        public string titanId;
        public int amount;
    }

    [Serializable]
    public class VideoAdSettings
    {
        // A video ad refills the energy of this many battles at the player's level.
        public int refilledBattles;

        public int GetTotalRefilledEnergy()
        {
            // Example: 3 refilled battles at a battleCost of 5 give 15 energy.
            return refilledBattles * PlayerDataManager.Instance.GetCurrentPlayerProgressionData().battleCost;
        }
    }

    [Serializable]
    public class FeatureToggles
    {
        public bool usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes;
    }

    [Serializable]
    public class ShipSkinOffer
    {
        public string shipSkinID;
        public CurrencyBag cost;
    }

    [Serializable]
    public class DefeatTip
    {
        public int minPlayerLevel;
        public int maxPlayerLevel;
        public string titleLocaKey;
        public string textLocaKey;
        public string imagePath;
    }

    [Serializable]
    public class GemMeterLevel
    {
        public int gemsBought;
        public Loot loot;
    }

    // Same data as the achievements AchievementsDataManager loads.
    [Serializable]
    public class Achievements : AchievementData
    {
    }

    [Serializable]
    public class LoyaltyCardParameter
    {
        public int durationInDays;
        public UniversalReward instantReward;
        public UniversalReward dailyReward;
        // Days after the player's creation on which the card's popup shows.
        public int[] popupDays;
    }

    [Serializable]
    public class ExpeditionSettings
    {
        public string locationId;
        public int requiredPlayerLevel;
        public int maxStage;
        // Highest tier playable without paying; below 0 there is no limit.
        public int maxTier;
        public int battleCost;
        public int premiumRewardCost;
        public float resetCostPerFight;
        public List<RoomType> restrictions;
        public Dictionary<RoomType, float> bonusDamage;
        public Loot rewardPreview;
        public string previewImage;
        public string background;
        public string starmapEffect;
        public string starmapFloater;
        public EventExpeditionSettings eventExpeditionSettings;

        public List<LootDisplay> GetRewardPreviewDisplays()
        {
            // A copy is returned on each call, and an empty list when there is no preview.
            return rewardPreview == null ? new List<LootDisplay>() : new List<LootDisplay>(rewardPreview.GetDisplays());
        }
    }

    [Serializable]
    public class EventExpeditionSettings
    {
        public DateTime availableAt;
        public DateTime availableUntil;
        public float battleCostFactor;
        public string rewardedHeroTypeId;
        // Sorted by expeditionTokensRequired.
        public EventExpeditionReward[] rewards;

        public Hero.HeroType GetHeroType()
        {
            return GachaUi.Instance.GetHeroType(rewardedHeroTypeId);
        }

        /// <summary>
        /// Number of reward tiers the player's expedition tokens have unlocked, which is the index
        /// of the next tier to reach.
        /// </summary>
        public int GetCurrentRewardTierIndex()
        {
            int index = 0;
            // The loop stops at the first tier not reached, which relies on the sort. Example:
            // requirements [10, 30, 60] and 35 tokens give 2. With 60 or more tokens the result
            // equals rewards.Length, which is not a valid index.
            while (index < rewards.Length && PlayerDataManager.Instance.CurrencyBag.expeditionToken >= rewards[index].expeditionTokensRequired)
            {
                index++;
            }
            return index;
        }
    }

    [Serializable]
    public class EventExpeditionReward
    {
        public int expeditionTokensRequired;
        public Loot reward;

        public LootDisplay GetLootDisplay()
        {
            // Only the first display of the reward loot is used.
            return reward.GetDisplays()[0];
        }
    }
}
