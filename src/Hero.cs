/*
 * Wraps a serialized HeroData record with the game rules for a hero. It derives level from XP
 * using the levelProgression table, skill from level and stars, a cached power value, fusion XP
 * and cost, evolution, and trait and special-ability checks that depend on the hero's assigned
 * room. Nearly every number comes from GameSettingsManager's heroSettings tables, indexed by level
 * number or star count. Power is memoized in _power, and GainXp, DebugGainXp and EvolveLocal clear
 * it whenever XP or stars change. Nested classes hold the data record, the hero type definition
 * and comparers used for sorting.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using UnityEngine;
using Pathfinding;

[Serializable]
public class Hero
{
    /// <summary>
    /// Holds the cached result of GetPowerForHero. A null value means power is recomputed on the
    /// next call.
    /// </summary>
    private Nullable<float> _power;
    [Serializable]
    public enum HeroRarityType { NORMAL, ELITE, LEGENDARY };

    public HeroData data;

    public Ship ship;
    /// <summary>
    /// This is the room this hero sits in, found in the constructor by matching heroId, and it may
    /// be null. Special abilities only count while it is set and its room type matches the hero's.
    /// </summary>
    private Room assignedRoom;

    /// <summary>
    /// Records the XP actually added by the last GainXp call after capping. It stays 0 when nothing
    /// was added.
    /// </summary>
    public int lastXPGain = 0;

    public Hero(HeroData data, Ship ship = null)
    {
        this.data = data;
        this.ship = ship;
        if (this.ship != null)
        {
            // The first room whose stored heroId equals this hero's id becomes the assigned room.
            // If no room matches, assignedRoom stays null.
            foreach (Room curRoom in this.ship.Rooms)
            {
                if (curRoom.data.heroId == data.heroId)
                {
                    assignedRoom = curRoom;
                    break;
                }
            }
        }

        // Stamps each trait with its array position. GetPowerForHero and the special-ability
        // checks use that index to read trait levels.
        UpdateTraitLevels();

        _power = null;
    }

    public void ResetPower()
    {
        _power = null;
    }

    /// <summary>
    /// Six or more max stars gives LEGENDARY and exactly five gives ELITE. Anything lower is
    /// NORMAL, so maxStars 4 maps to NORMAL.
    /// </summary>
    public static HeroRarityType GetRarityType(int maxStars)
    {
        if (maxStars >= 6)
        {
            return HeroRarityType.LEGENDARY;
        }

        if (maxStars >= 5)
        {
            return HeroRarityType.ELITE;
        }

        return HeroRarityType.NORMAL;
    }

    public void DebugGainXp(int amount)
    {
        data.xp += amount;
        _power = null;
    }

    public void UpdateTraitLevels()
    {
        int index = 0;
        foreach (var t in GetTraits())
        {
            t.SetIndex(index);
            index++;
        }
    }

    public void AssignToRoom(Room room)
    {
        // The hero id is written into the room data so the constructor can rebuild the link later.
        // A null room only clears the local reference and leaves the old room's heroId as it was.
        if (room != null)
        {
            room.data.heroId = data.heroId;
        }
        assignedRoom = room;
    }

    public string GetHeroId()
    {
        return data.heroId;
    }

    public bool checkIdIsEqualTo(string idToCheckAgainst)
    {
        return (data.heroId == idToCheckAgainst);
    }

    public Room GetAssignedRoom()
    {
        return assignedRoom;
    }

    public static int GetSkill(int heroLevel, int starLevel)
    {
        // Skill is bonusSkill of the star entry plus round(level skill × star skillFactor). For
        // example, bonus 10, skill 40 and factor 1.5 give 10 + 60 = 70. Both tables are indexed
        // directly by level and star number.
        int result = GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[starLevel].bonusSkill +
                     Mathf.RoundToInt(
                         GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[heroLevel].skill *
                         GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[starLevel].skillFactor);
        return result;
    }

    public int GetSkill(int xpDiff = 0)
    {
        // xpDiff previews the skill as if that much extra XP had been gained. The star level is
        // not changed.
        return GetSkill(GetLevel(xpDiff), GetCurrentStarLevel());
    }

    public int[] GetTraitLevels()
    {
        // An XP hero has a single trait level equal to its current star count. Every other hero
        // uses the stored traitLevels array.
        return GetCategory() == HeroCategory.XP_HERO ? new[] { GetCurrentStarLevel() } : data.traitLevels;
    }


    public float GetPowerForHero()
    {
        // The cached value is returned until XP, stars or ResetPower clear it.
        if (_power.HasValue)
        {
            return _power.Value;
        }

        float power = 1;
        foreach (var trait in GetTraits())
        {
            // The part after the first underscore of the trait id is parsed as the trait tier. An
            // id without an underscore makes splitted[1] throw.
            var splitted = trait.id.Split('_');
            float basePower = (GameSettingsManager.Instance.GameSettings.heroSettings.baseTraitPower +
                               (Convert.ToInt32(splitted[1]) - 1) *
                               GameSettingsManager.Instance.GameSettings.heroSettings.traitPowerPerTraitTier)/100;
            // The training factor grows linearly from 1 at trait level 1 to maxTraitTrainingBonus
            // at level 6. With a bonus of 2 and level 3, the factor is (1/5)·2 + 1 = 1.4.
            float factor = ((GameSettingsManager.Instance.GameSettings.heroSettings.maxTraitTrainingBonus - 1)/5f)*(GetTraitLevels()[trait.GetTraitIndex()] - 1) + 1;
            // Each trait multiplies power by (basePower × factor + 1). A basePower of 0.3 with
            // factor 1.4 gives 1.42.
            float traitPower = basePower * factor + 1;
            power *= traitPower;
        }
        // The product of all trait multipliers is scaled by the current skill and then cached.
        _power = power * GetSkill();

        return _power.Value;
    }

    public int GetLevel(int xpDiff = 0)
    {
        // Level starts at 1, so XP below every threshold still reports level 1.
        int level = 1;
        var heroLevelProgress = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression;

        // The table is walked in order, keeping the level of the last entry whose requiredXpAbs is
        // at or below xp + xpDiff, and the walk stops at the first entry above it. This assumes
        // ascending thresholds. With thresholds 0, 100 and 250 and 120 XP, the result is level 2.
        foreach (var entry in heroLevelProgress)
        {
            if (entry.requiredXpAbs > data.xp + xpDiff)
            {
                break;
            }
            level = entry.level;
        }
        return level;
    }


    public int GetMaxLevel(int starDiff = 0)
    {
        // With the toggle on, the player's own level caps the hero. Otherwise the cap is the
        // maxLevel of the current star entry, or of currentStars + starDiff.
        if (GameSettingsManager.Instance.GameSettings.featureToggles
            .usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes)
        {
            return PlayerDataManager.Instance.Level;
        }

        var maxLevel = GetStarProgression().maxLevel;
        if (starDiff != 0)
        {
            maxLevel = GameSettingsManager.Instance.GameSettings.heroSettings
                    .starProgression[data.currentStars + starDiff].maxLevel;
        }
        return maxLevel;
    }
    /// <summary>
    /// Returns the cap once all stars are earned, which is the maxLevel of the maxStars entry, or
    /// the last playerProgression index when the toggle is on. IsMaxed compares against this.
    /// </summary>
    private int GetTotalMaxLevel()
    {
        if (GameSettingsManager.Instance.GameSettings.featureToggles
            .usePlayerMaxLevelInsteadOfStarMaxLevelForHeroes)
        {
            return GameSettingsManager.Instance.GameSettings.playerProgression.Length - 1;
        }
        return GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[GetHeroType().maxStars].maxLevel;
    }

    public void GainXp(int amount)
    {
		lastXPGain = 0;

		int oldLevel = GetLevel();
		// diffXP is the room left before the absolute XP threshold of the current max level.
		int diffXP = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetMaxLevel(0)].requiredXpAbs - data.xp;
		// If XP already sits at or past the cap, nothing changes and lastXPGain stays 0.
		if (diffXP > 0)
		{
			// The gain is clamped to the remaining room. With a threshold of 1000, 950 XP and 200
			// offered, only 50 is added and XP ends at 1000.
			lastXPGain = Math.Min(amount, diffXP);
			data.xp += lastXPGain;

			int newLevel = GetLevel();
			if (newLevel > oldLevel)
			{
				// One analytics event is sent per level crossed, so jumping from level 3 to 5
				// reports levels 4 and 5.
				for (int level = oldLevel + 1; level <= newLevel; ++level)
				{
					Analytics.HeroLevelUp(this.GetHeroType().heroTypeId, level);
				}
			}
			PlayerAvatar.Instance.UpdatePlayerInfos();
			// Skill, and therefore power, depends on level, so the cache is cleared.
			_power = null;
		}
    }

    public RoomType GetRoomType()
    {
        return data.heroType.roomType;
    }

    public Trait[] GetTraits()
    {
        return data.heroType.traits;
    }

    /// <summary>
    ///  returns a special trait or null if no special trait exists
    /// </summary>
    /// <returns></returns>
    public Trait getSpecialAbilityTrait()
    {
        // Returns the first special-ability trait in array order.
        foreach (var trait in data.heroType.traits)
        {
            if (trait.type.IsSpecialAbility())
                return trait;
        }
        return null;
    }

    public int GetCurrentStarLevel()
    {
        return data.currentStars;
    }

    public string GetSkinName()
    {
        return data.heroType.skinName;
    }

    public int GetLevelRelativeXp(int xpDiff = 0)
    {
        // Returns the XP earned past the current level's absolute threshold, including any
        // previewed xpDiff.
        return data.xp + xpDiff - GetLevelProgression(xpDiff).requiredXpAbs;
    }

    public void SetRoom(Room r)
    {
        // Unlike AssignToRoom, this changes only the local reference and never writes the hero id
        // into the room data.
        assignedRoom = r;
    }

    /// <summary>
    /// Returns the Trait Type, returns the special ability type if we have an unlocked special ability (not leveled up hero)
    /// </summary>
    /// <returns></returns>
    public TraitType GetTraitType()
    {
        // check if we have a special ability trait
        if (getSpecialAbilityTrait() != null && CheckIfSpecialAbilityIsUnlocked(getSpecialAbilityTrait(), getSpecialAbilityTrait().GetTraitIndex()))
        {
            // The special ability's type applies only when that trait is unlocked. Otherwise the
            // room type is converted to a trait type.
            return getSpecialAbilityTrait().type;
        }

        return GetRoomType().ConvertToTraitType();
    }

    /// <summary>
    /// Check if the Hero is assigned to a Room, if the traitIndex has unlocked a special ability and that the heroes room type matches his assigned room type
    /// </summary>
    /// <param name="trait"></param>
    /// <param name="traitIndex"></param>
    /// <returns></returns>
    public bool CheckIfSpecialAbilityIsUnlocked(Trait trait, int traitIndex)
    {
        // All four conditions must hold: a room is assigned, the trait has an effect name, the
        // current star count unlocks this trait index, and the room type matches the hero's.
        if (assignedRoom != null
            && !String.IsNullOrEmpty(trait.effectName)
            && GameSettingsManager.Instance.GameSettings.heroSettings.isTraitUnlocked(data.currentStars, traitIndex)
            && assignedRoom.data.roomType == data.heroType.roomType)
        {
            return true;
        }
        return false;
    }

    public GameSettings.HeroLevelProgression GetLevelProgression(int xpDiff = 0)
    {
        // The level number from GetLevel is used directly as the array index, so the entry for
        // level n must sit at index n.
        return GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetLevel(xpDiff)];
    }

    public GameSettings.HeroStarProgression GetStarProgression()
    {
        return GameSettingsManager.Instance.GameSettings.heroSettings.starProgression[data.currentStars];
    }

    public float GetXpFillRatio(int xpDiff = 0)
    {
        // At or above the current cap, the bar shows full.
        if (this.GetLevel(xpDiff) >= this.GetMaxLevel(0))
        {
            return 1.0f;
        }
        var maxLevelProgression = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression.Length - 1];
        // This guard also keeps the levelProgression lookup at level + 1 inside the table at the
        // last listed level.
        if (GetLevel(xpDiff) >= maxLevelProgression.level)
        {
            return 1.0f;
        }
        float levelRelativeXp = GetLevelRelativeXp(xpDiff);
        // requiredXp is the per-level step. For example, 60 XP past a level's threshold with a
        // next-level step of 150 fills 0.4 of the bar.
        float xpForNextLevel = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[GetLevel(xpDiff) + 1].requiredXp;

        float result = (float)levelRelativeXp / (float)xpForNextLevel;
        return result;
    }

    public int GetFusionCost(Hero source)
    {
        // The cost uses this destination hero's level and the XP the source would give it.
        return GetFusionCost(GetLevel(), GetFusionXp(source));
    }

    public bool IsMaxed()
    {
        // This compares against the cap for all stars, not the current star cap, so a hero at its
        // current cap can still be unmaxed.
        return this.GetLevel() >= this.GetTotalMaxLevel();
    }

    public int GetFusionXp(Hero source)
    { 
        var settings = GameSettingsManager.Instance.GameSettings.heroSettings;
        switch (source.GetCategory())
        {
            case HeroCategory.NORMAL_HERO: 
                // The base amount depends on the source's maximum star count, not its current
                // stars.
                var fusionXPBase = settings.starProgression[source.GetHeroType().maxStars].fusionXPBase;
                var currentXP = source.data.xp;
                var starBonusFactor = source.GetStarProgression().fusionStarBonusFactor;
                var maxLevelBonus = source.IsMaxed() ? settings.maxedOutFusionBonus : 0f;
                var baseBonus = settings.fusionBaseXpFactor;
                // Heroes count as the same type when the source id starts with the destination
                // id's text before its first underscore.
                var sameHeroType =  source.data.heroType.heroTypeId.StartsWith(data.heroType.heroTypeId.Split('_')[0]) ? settings.sameHeroTypeFactor : 0f;
                var sameRoomType = source.data.heroType.roomType == data.heroType.roomType ? settings.sameRoomTypeFactor : 0f;
                // The formula is (base + source XP) × star factor × (sum of bonuses). With base
                // 100, 300 XP, factor 1.2, base bonus 1 and same-room 0.5, the result is 400 × 1.2
                // × 1.5 = 720.
                int fusionXP = Mathf.RoundToInt((fusionXPBase + currentXP) * starBonusFactor * (maxLevelBonus + baseBonus + sameHeroType + sameRoomType));
                return fusionXP;
            case HeroCategory.TRAIT_HERO:
                // Trait heroes give no XP because they raise trait levels instead.
                return 0;
            case HeroCategory.XP_HERO:
                // An XP hero gives its first trait's first value row at its trait level, which
                // equals its star count.
                return Mathf.RoundToInt(source.GetTraits()[0].values[0][source.GetTraitLevels()[0] - 1]);
        }
        throw new ArgumentOutOfRangeException();
    }

    public Analytics.HeroFusionType GetFusionType()
    {
        // MAXED takes precedence over the category.
        if (IsMaxed())
        {
            return Analytics.HeroFusionType.MAXED;
        }
        switch (data.heroType.category)
        {
            case HeroCategory.NORMAL_HERO:
                return Analytics.HeroFusionType.NORMAL;
            case HeroCategory.TRAIT_HERO:
                return Analytics.HeroFusionType.TRAIT;
            case HeroCategory.XP_HERO:
                return Analytics.HeroFusionType.XP;
        }
        throw new ArgumentOutOfRangeException();
    }

    public static int GetFusionCost(int heroLevel, int fusionXp)
    {
        float levelCostFactor = GameSettingsManager.Instance.GameSettings.heroSettings.levelProgression[heroLevel].fusionLevelCostFactor;
        float fusionCostFactor = GameSettingsManager.Instance.GameSettings.heroSettings.fusionCostFactor;
        // The cost is round(fusion XP × global cost factor × the destination level's factor), so
        // 720 XP with factors 0.5 and 2 costs 720.
        return Mathf.RoundToInt(fusionXp*fusionCostFactor*levelCostFactor);
    }

    public HeroCategory GetCategory()
    {
        return data.heroType.category;
    }

    public CurrencyBag GetEvolutionCost()
    {
        // Evolution material is indexed by current stars, so the array needs an entry for each
        // star count below maxStars.
        return data.heroType.evolutionMaterial[this.GetCurrentStarLevel()];
    }

    public bool IsEvolvable()
    {
        // Evolution needs all of these: a normal hero, the minimum player level, stars below the
        // maximum, and enough currency for the current star's material.
        return GetHeroType().category == HeroCategory.NORMAL_HERO 
                && PlayerDataManager.Instance.Level >= GameSettingsManager.Instance.GameSettings.heroSettings.evolutionMinPlayerLevel 
                && this.GetCurrentStarLevel() < this.GetHeroType().maxStars
                && PlayerDataManager.Instance.CanPay(GetEvolutionCost());
    }

    public HeroType GetHeroType()
    {
        return data.heroType;
    }

    public void EvolveLocal()
    {
        // The star count never exceeds maxStars because evolving at the maximum throws.
        if (this.GetCurrentStarLevel() >= data.heroType.maxStars)
        {
            throw new TitanException("Hero is already at max star levels");
        }

        // Analytics gets the star count from before the increment.
        Analytics.HeroEvolution(GetHeroType().heroTypeId, oldStars: data.currentStars, evolutionCost: GetEvolutionCost());
        data.currentStars++;
        _power = null;
    }

    public bool CanUpgradeTrait(int fusionTraitLevels)
    {
        var level = 0;
        var levelMax = 0;

        // The summed trait levels and the summed per-trait caps at the current stars are compared.
        // traitMaxLevels needs at least as many entries as traitLevels.
        for (int i = 0; i < this.data.traitLevels.Length; i++)
        {
            level += this.data.traitLevels[i];
            levelMax += this.GetStarProgression().traitMaxLevels[i];
        }
        level += fusionTraitLevels;
        // The comparison is strict. Levels [2,3] plus 4 incoming against caps [5,5] gives 9 < 10,
        // so it returns true.
        return level < levelMax;
    }

    public static bool FusionPossible(Hero source, Hero destination, int fusionXp, int fusionTraitLevels, List<Hero> selectedHeroes)
    {
        // Trait sources need free trait capacity. Normal and XP sources need the destination to
        // stay below its cap after fusionXp and must not be needed for the minimum team.
        switch (source.GetCategory())
        {
            case HeroCategory.TRAIT_HERO:
                return destination.CanUpgradeTrait(fusionTraitLevels);
            case HeroCategory.NORMAL_HERO:
		case HeroCategory.XP_HERO:
                return destination.GetLevel(fusionXp) < destination.GetMaxLevel(0) && !source.RequiredForMininumTeam(selectedHeroes);
        }
        throw new ArgumentOutOfRangeException();
    }

    /// <summary>
    /// Determine if we have enough heroes left to build all rooms with matching weapon type
    /// </summary>
    public bool RequiredForMininumTeam(List<Hero> selectedHeroes)
    { 
        // Only normal heroes can be needed, and the check is skipped entirely while a
        // FusionTutorial instance exists.
        if (GetCategory() != HeroCategory.NORMAL_HERO)
        {
            return false;
        }
        if (FusionTutorial.Instance != null)
        {
            return false;
        }
        // Counts the player ship's ability rooms, in total and per room type.
        var roomTypeCounter = new Dictionary<RoomType, int>();
        int totalRoomCounter = 0;

        foreach (var room in SceneController.Instance.PlayerShip.Rooms)
        {
            if (room.data.roomType.IsAbility())
            {
                totalRoomCounter++;
                if (roomTypeCounter.ContainsKey(room.data.roomType))
                {
                    roomTypeCounter[room.data.roomType] = roomTypeCounter[room.data.roomType] + 1;
                }
                else
                {
                    roomTypeCounter.Add(room.data.roomType, 1);
                }
            }
        }

        // A hero whose room type has no ability room on the ship is never needed.
        if (!roomTypeCounter.ContainsKey(GetRoomType()))
        {
            return false;
        }

        // The target is the number of ability rooms, capped by combat plus premium slots. Each
        // other unselected normal hero whose room type still has an uncovered room covers one room
        // of that type and one slot.
        int additionalHeroNeeded = Math.Min(totalRoomCounter, PlayerDataManager.Instance.CombatSlots + PlayerDataManager.Instance.PremiumCombatSlots);
        // remove one hero per weapon type
        foreach (var hero in HeroSelectionLine.Instance.HeroInventory)
        {
            if (hero.GetHeroId() == GetHeroId())
            {
                // do not use ourselves
                continue;
            }
            if (hero.GetCategory() != HeroCategory.NORMAL_HERO)
            {
                // we need normal heroes
                continue;
            }
            bool addHero = false;
            foreach (var selectedHero in selectedHeroes)
            {
                if (selectedHero.GetHeroId() == hero.GetHeroId())
                {
                    // selected heroes are excluded, they get added separately
                    addHero = true;
                    break;
                }
            }
            if (addHero)
            {
                continue;
            }
            if (!roomTypeCounter.ContainsKey(hero.GetRoomType()))
            {
                continue;
            }
            if (roomTypeCounter[hero.GetRoomType()] <= 0)
            {
                continue;
            }
            // Each room of a type can be covered by only one replacement, so 2 rooms of a type
            // accept at most 2 heroes.
            roomTypeCounter[hero.GetRoomType()] = roomTypeCounter[hero.GetRoomType()] - 1;

            additionalHeroNeeded--;
            if (additionalHeroNeeded <= 0)
            {
                // we have enough heroes, so source is no min team anymore
                return false;
            }
        }

        // The inventory ran out before enough replacements were found, so this hero must stay.
        Debug.Log(GetHeroType().GetLocalizedName() + " required for minimum team!", null);
        return true;
    }


    /// <summary>
    /// This is the serialized record for one owned hero. currentStars and traitLevels index the
    /// heroSettings tables.
    /// </summary>
    [Serializable]
    public class HeroData
    {
        public string heroId;

        public string playerid;

        public int xp;

        public HeroType heroType;

        public int currentStars;

        public int[] traitLevels;

        public bool active;

        public HeroData() { }

        public HeroData(HeroData toCopy)
        {
            // The copy is shallow: traitLevels and heroType stay shared with the source, so
            // changing one array changes both.
            heroId = toCopy.heroId;
            playerid = toCopy.playerid;
            xp = toCopy.xp;
            heroType = toCopy.heroType;
            currentStars = toCopy.currentStars;
            traitLevels = toCopy.traitLevels;
            active = toCopy.active;
        }

        public LootDisplay GetDisplay()
        {
            // Builds a single-hero loot entry with icon, localized name, flavor tooltip, rarity
            // and star counts.
            var result = new LootDisplay();
            result.fieldName = "Hero";
            result.amount = 1;
            result.icon = heroType.GetSmallImage();
            result.localizedName = heroType.GetLocalizedName();
            result.toolTip = heroType.GetLocalizedFlavorText();
            result.displayString = result.localizedName;
            result.heroDisplay = new LootHeroDisplay();
            result.heroDisplay.heroRarityType = heroType.GetRarityType();
            result.heroDisplay.currentStars = currentStars;
            result.heroDisplay.maxStars = heroType.maxStars;
            result.heroDisplay.weaponTypeImage = heroType.GetWeaponTypeImage();
            return result;
        }
    }

    [Serializable]
    public class HeroType
    {
        public string heroTypeId;
        public string skinName;
        public int maxStars;
        public RoomType roomType;
        public string flavorText;
        public HeroCategory category;
        public CurrencyBag[] evolutionMaterial;
        public Trait[] traits;

        public HeroType() { }

        public override string ToString()
        {
            return $"<activeHeroes - id:{heroTypeId}, skinName:{skinName}";
        }

        public Sprite GetFullImage()
        {
            return ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/" + skinName);
        }

        /// <summary>
        /// Returns a hero image with a special background depending on the isPlayer parameter
        /// </summary>
        /// <param name="isPlayer"></param>
        /// <returns></returns>
        public Sprite GetSmallImage(bool isPlayer = true)
        {
            // The player variant uses the _Blue suffix and the opponent variant uses _Red.
            var spritePath = string.Format("Heroes/Skins/Small/" + skinName + (isPlayer ? "_Blue" : "_Red"));
            var sprite = ResourceLoader.Instance.Load<Sprite>(spritePath);
            // A missing player image falls back to the opponent image. The fallback call passes
            // false, so it recurses at most once and may still return null.
            if (sprite == null && isPlayer)
            {
                sprite = GetSmallImage(false);
            }
            return sprite;
        }

        public Sprite GetWeaponTypeImage()
        {
            string spritePath;
            // Normal heroes show their weapon by room type, while other categories show a category
            // image.
            if (category == HeroCategory.NORMAL_HERO)
            {
                spritePath = string.Format("Heroes/UI/Hero_WeaponType_{0}", roomType);
            }
            else
            {
                spritePath = string.Format("Heroes/UI/Hero_Category_{0}", category);
            }
            return ResourceLoader.Instance.Load<Sprite>(spritePath);
        }

        public string GetWeaponTypeLocalizedDescription()
        {
            string key;
            // The same split as the images applies: weapon keys for normal heroes and category
            // keys for the rest.
            if (category == HeroCategory.NORMAL_HERO)
            {
                key = string.Format("HeroWeapon_{0}", roomType);
            }
            else
            {
                key = string.Format("HeroCategory_{0}", category);
            }
            return LocalizationController.instance.Localize(key);
        }

        public string GetLocalizedName()
        {
            return LocalizationController.instance.Localize(string.Format("{0}_HERONAME", heroTypeId));
        }

        public string GetLocalizedFlavorText()
        {
            return LocalizationController.instance.Localize(flavorText);
        }

        public HeroRarityType GetRarityType()
        {
            return Hero.GetRarityType(maxStars);
        }

        public class HeroTypeComparer : IComparer<HeroType>
        {
            /// <summary>
            /// Sorts by ascending maxStars, then by heroTypeId string comparison.
            /// </summary>
            public int Compare(HeroType h1, HeroType h2)
            {
                if (h1.maxStars != h2.maxStars)
                {
                    return h1.maxStars.CompareTo(h2.maxStars);
                }
                return h1.heroTypeId.CompareTo(h2.heroTypeId);
            }

        }

    }

    /// <summary>
    ///  adds sorting by: category, maxStars, currentStars, xp, heroTypeId, heroId
    /// </summary>
    public class HeroComparer : IComparer<Hero>
    {
        public int Compare(Hero h1, Hero h2)
        {

            // Category is compared as h2 against h1, so categories sort in descending order while
            // every later key sorts ascending.
            if (h2.GetCategory() != h1.GetCategory())
            {
                return h2.GetCategory().CompareTo(h1.GetCategory());
            }
            if (h1.data.heroType.maxStars != h2.data.heroType.maxStars)
            {
                return h1.data.heroType.maxStars.CompareTo(h2.data.heroType.maxStars);
            }
            if (h1.GetCurrentStarLevel() != h2.GetCurrentStarLevel())
            {
                return h1.GetCurrentStarLevel().CompareTo(h2.GetCurrentStarLevel());
            }
            if (h1.data.xp != h2.data.xp)
            {
                return h1.data.xp.CompareTo(h2.data.xp);
            }
            if (h1.data.heroType.heroTypeId != h2.data.heroType.heroTypeId)
            {
                return h1.data.heroType.heroTypeId.CompareTo(h2.data.heroType.heroTypeId);
            }
            return h1.GetHeroId().CompareTo(h2.GetHeroId());
        }
    }

    /// <summary>
    ///  adds sorting by skill and heroId
    /// </summary>
    public class HeroPowerComparer : IComparer<Hero>
    {
        public int Compare(Hero h1, Hero h2)
        {
            // This sorts by skill, not by the cached power value, and skill is recomputed on each
            // call.
            if (h1.GetSkill() != h2.GetSkill())
            {
                return h1.GetSkill().CompareTo(h2.GetSkill());
            }
            return h1.GetHeroId().CompareTo(h2.GetHeroId());
        }
    }
}
