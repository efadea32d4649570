/*
 * Extension methods on RoomType that map each room type to fixed facts: glow colour, category,
 * door count, grid size, yes/no classifications, icon sprites and a localized name. Most of the
 * code is in FormatStats, which builds four index-aligned string lists for a stats panel: row
 * labels, current values, bonus texts and icon names. Three public wrappers pick its mode through
 * the combatOnly flag and the optional armory dictionary. FormatStatsForModule builds a smaller
 * two-row list for module rooms from the tech lab's level. Data comes from shared singletons:
 * Properties, LocalizationController, RoomPropertiesManager, ResourceLoader and ArmoryManager.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using UpgradeValue;
using ExtensionMethods;

/// <summary>
/// Several switches below list the same groups of room types: abilities, modules, storages, and the
/// eight three-cell rooms. A new RoomType member has to be added to every matching switch, or the
/// type falls into the default branch.
/// </summary>
public static class RoomTypeExtensions {

	/// <summary>
	/// Only the six ability room types have a glow colour, read from
	/// Properties.instance.heroFloaterGlowColors. Any other type, including TURRET, throws
	/// ArgumentOutOfRangeException, so check IsAbility before calling.
	/// </summary>
	public static Color GetColor(this RoomType type) {
		switch (type) {
			case RoomType.LASER:
				return Properties.instance.heroFloaterGlowColors.laser;
			case RoomType.REPAIR_STATION:
				return Properties.instance.heroFloaterGlowColors.repair;
			case RoomType.SHIELD:
				return Properties.instance.heroFloaterGlowColors.shield;
			case RoomType.ROCKET:
				return Properties.instance.heroFloaterGlowColors.rocket;
			case RoomType.EMP:
				return Properties.instance.heroFloaterGlowColors.emp;
			case RoomType.PLASMA:
				return Properties.instance.heroFloaterGlowColors.plasma;
			default:
				throw new ArgumentOutOfRangeException("type", type, null);
		}
	}

    /// <summary>
    /// The lookup key is "RoomName_" followed by the enum member's name run through
    /// Utils.EnumNameToCamelCase. Renaming an enum member therefore changes the key, and the
    /// localization table must change with it.
    /// </summary>
    public static string GetLocalizedName(this RoomType type) {
		return LocalizationController.instance.Localize("RoomName_" + Utils.EnumNameToCamelCase(type.ToString()));
	}

	/// <summary>
	/// Sorts every type into one of five categories. The ABILITY set matches IsAbility and the
	/// MODULE set matches IsModule, so those switches must be kept in step.
	/// </summary>
	public static RoomCategory GetCategory(this RoomType type) {
		switch (type) {
			case RoomType.TRADE_CENTER:
			case RoomType.VAULT:
			case RoomType.TITANIUM_FOUNDRY:
			case RoomType.TITANIUM_STORAGE:
			case RoomType.URANIUM_REACTOR:
			case RoomType.URANIUM_STORAGE:
				return RoomCategory.RESOURCES;
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
			case RoomType.SHIELD:
			case RoomType.REPAIR_STATION:
				return RoomCategory.ABILITY;
			case RoomType.RADAR:
			case RoomType.BRIDGE:
			case RoomType.ARMORY:
			case RoomType.TECH_LAB:
			case RoomType.ALLIANCE_CENTER:
				return RoomCategory.OPERATIONS;
			case RoomType.MODULE_DAMAGE_AMPLIFIER:
			case RoomType.MODULE_SHIELD_EXTENDER:
			case RoomType.MODULE_DEFENCE_REINFORCER:
			case RoomType.MODULE_RESOURCE_MULTIPLIER:
			case RoomType.MODULE_CHANCE_ENFORCER:
			case RoomType.MODULE_TIME_ACCELERATOR:
				return RoomCategory.MODULE;
			case RoomType.TURRET:
				return RoomCategory.TURRET;
			default:
				// Any type not listed above ends up here and throws, with code -1.
				throw new TitanException("Room category not defined for " + type, -1);
		}
	}

	/// <summary>
	/// Exactly the eight rooms that Size reports as threes get 3 doors. Every other value,
	/// including types GetCategory would reject, falls back to 2 without throwing.
	/// </summary>
	public static int GetDoors(this RoomType type) {
		switch (type) {
			case RoomType.TRADE_CENTER:
			case RoomType.TITANIUM_FOUNDRY:
			case RoomType.URANIUM_REACTOR:
			case RoomType.RADAR:
			case RoomType.BRIDGE:
			case RoomType.ARMORY:
			case RoomType.TECH_LAB:
			case RoomType.ALLIANCE_CENTER:
				return 3;
			default:
				return 2;
		}
	}

	/// <summary>
	/// These three types are also in GetCategory's RESOURCES group. FormatStats gives them a
	/// capacity row but no production row.
	/// </summary>
	public static bool IsStorage(this RoomType type) {
		switch (type) {
			case RoomType.VAULT:
			case RoomType.TITANIUM_STORAGE:
			case RoomType.URANIUM_STORAGE:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Four ability rooms plus TURRET use projectiles. SHIELD and REPAIR_STATION are abilities but
	/// return false here.
	/// </summary>
	public static bool UsesProjectiles(this RoomType type) {
		switch (type) {
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
			case RoomType.TURRET:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Covers five of the six ability rooms. REPAIR_STATION passes IsAbility but has no trait and
	/// throws here, so IsAbility alone does not guard this call.
	/// </summary>
	public static TraitType ConvertToTraitType(this RoomType type) {
		switch (type) {
			case RoomType.EMP:
				return TraitType.EMP;
			case RoomType.LASER:
				return TraitType.LASER;
			case RoomType.PLASMA:
				return TraitType.PLASMA;
			case RoomType.ROCKET:
				return TraitType.ROCKET;
			case RoomType.SHIELD:
				return TraitType.SHIELD;
			default:
				// Error code -1, as in the other TitanException throws in this class.
				throw new TitanException("No ConvertedEffectType defined for " + type, -1);
		}
	}

	/// <summary>
	/// Must return true for exactly the types GetCategory maps to ABILITY.
	/// </summary>
	public static bool IsAbility(this RoomType type) {
		switch (type) {
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
			case RoomType.SHIELD:
			case RoomType.REPAIR_STATION:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// The eight types returning threes are the same eight that GetDoors gives 3 doors. Everything
	/// else, including unlisted types, gets twoes.
	/// </summary>
	public static IntVector2 Size(this RoomType type) {
		switch (type) {
			case RoomType.TRADE_CENTER: //3-room
			case RoomType.TITANIUM_FOUNDRY: //3-room
			case RoomType.URANIUM_REACTOR: //3-room
			case RoomType.RADAR: //3-room
			case RoomType.BRIDGE: //3-room
			case RoomType.ARMORY: //3-room
			case RoomType.TECH_LAB: //3-room
			case RoomType.ALLIANCE_CENTER: //3-room
				return IntVector2.threes;
			default:
				return IntVector2.twoes;
		}
	}

	/// <summary>
	/// These three are the rooms whose FormatStats case adds a production row, read from the speed
	/// field, ahead of the capacity row.
	/// </summary>
	public static bool IsResourceProduction(this RoomType type) {
		switch (type) {
			case RoomType.TRADE_CENTER:
			case RoomType.TITANIUM_FOUNDRY:
			case RoomType.URANIUM_REACTOR:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// Must return true for exactly the types GetCategory maps to MODULE.
	/// </summary>
	public static bool IsModule(this RoomType type) {
		switch (type) {
			case RoomType.MODULE_DAMAGE_AMPLIFIER:
			case RoomType.MODULE_SHIELD_EXTENDER:
			case RoomType.MODULE_DEFENCE_REINFORCER:
			case RoomType.MODULE_RESOURCE_MULTIPLIER:
			case RoomType.MODULE_CHANCE_ENFORCER:
			case RoomType.MODULE_TIME_ACCELERATOR:
				return true;
			default:
				return false;
		}
	}

	/// <summary>
	/// The level is padded to two digits by the {1:00} format, so level 3 becomes "03" and level 12
	/// stays "12". Each level has its own tech lab sprite.
	/// </summary>
	public static Sprite GetIcon(this RoomType type, int level) {
		return ResourceLoader.Instance.Load<Sprite>(string.Format("TechLab/Textures/Graphic_{0}{1:00}",
			Utils.EnumNameToCamelCase(type.ToString()), level));
	}

	/// <summary>
	/// Shop icon, with no level. It uses the same camel-cased enum name as the other lookups, under
	/// the shop icon folder.
	/// </summary>
	public static Sprite GetIcon(this RoomType type) {
		return ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" + Utils.EnumNameToCamelCase(type.ToString()));
	}

	/// <summary>
	/// Passing combatOnly true makes both roomIsUpgradeable and scoutingRoom false inside
	/// FormatStats. Every bonus entry is then empty, and that list is thrown away.
	/// </summary>
	public static void FormatStatsForScout(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> iconNames) {
		List<string> bonusValuesString;
		// The local only receives the out argument that FormatStats requires. It is never read
		// after the call.
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, true, null);
	}

	/// <summary>
	/// With combatOnly false and no armory levels, each bonus entry shows the gain from this level
	/// to the next, as long as a next level exists.
	/// </summary>
	public static void FormatStatsForUpgrade(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames) {
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, false, null);
	}

	/// <summary>
	/// A non-null armoryLevels switches FormatStats into its scoutingRoom path, and level-to-level
	/// bonuses are turned off. Bonuses then come from armory research factors. The dictionary must
	/// hold every ArmoryResearchType the room's case reads, or the indexer throws
	/// KeyNotFoundException. Passing null makes this behave like FormatStatsForUpgrade.
	/// </summary>
	public static void FormatStatsForInfo(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames, Dictionary<ArmoryResearchType, int> armoryLevels) {
		FormatStats(type, level, out names, out currentValuesString, out bonusValuesString, out iconNames, false, armoryLevels);
	}

	/// <summary>
	/// The mode comes from two inputs. combatOnly true means no bonuses at all. armoryLevels null
	/// means bonuses are the difference to the next upgrade level. armoryLevels set means bonuses
	/// come from armory research. The HP row always comes first, then the rows for the room type.
	/// </summary>
	private static void FormatStats(this RoomType type, int level, out List<string> names, out List<string> currentValuesString, out List<string> bonusValuesString, out List<string> iconNames, bool combatOnly, Dictionary<ArmoryResearchType, int> armoryLevels) {
		// Level 0 is shown as level 1, so upgradeValues index 0 is never read from here.
		if (level == 0) {
			level = 1;
		}
		RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(type);
		RoomUpgradeValue roomUpgradeObtained = roomProperties.upgradeValues[level];
		RoomUpgradeValue roomUpgradeNext = null;
		// The upgradeValues array must hold an entry after the current level. For example, with
		// Length 6, level 4 gives 6 > 5 and compares against entry 5, while level 5 gives 6 > 6,
		// which is false, so no upgrade bonus is shown.
		bool roomIsUpgradeable = !combatOnly && armoryLevels == null && roomProperties.upgradeValues.Length > level + 1;
		// The two flags never both hold, because roomIsUpgradeable requires armoryLevels == null.
		// Every bonus below therefore takes at most one of the two paths.
		bool scoutingRoom = !combatOnly && armoryLevels != null;
		if (roomIsUpgradeable)
			roomUpgradeNext = roomProperties.upgradeValues[level + 1];

		// Fetched in every mode, but only read in the scoutingRoom branches.
		var armoryData = ArmoryManager.GetResearchArmoryData();
		// Every row below adds exactly one entry to each of the four lists, empty when there is
		// nothing to show. Index i then means the same stat in all four lists.
		names = new List<string>();
		currentValuesString = new List<string>();
		iconNames = new List<string>();
		bonusValuesString = new List<string>();
		// HP
		names.Add(LocalizationController.instance.Localize("FormatStats_HP"));
		iconNames.Add("Hitpoints");
		currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.maxHp));
		if (roomIsUpgradeable)
			bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.maxHp - roomUpgradeObtained.maxHp));
		else
		if (scoutingRoom) {
			// The bridge uses HARDENED_HULL research, and every other room uses REINFORCED_WALLS.
			// A level of 0 means no research, and the bonus is left empty.
			int hpLevel = type == RoomType.BRIDGE ? armoryLevels[ArmoryResearchType.HARDENED_HULL] : armoryLevels[ArmoryResearchType.REINFORCED_WALLS];
			if (hpLevel > 0) {
				float hpFactor = type == RoomType.BRIDGE ? armoryData[ArmoryResearchType.HARDENED_HULL][hpLevel].values["bridge_hp_factor"] : armoryData[ArmoryResearchType.REINFORCED_WALLS][hpLevel].values["room_hp_factor"];
				// The research factor multiplies the whole HP, and only the extra part is shown.
				// For example, maxHp 1000 with factor 1.2 gives 1200 - 1000, shown as "+200".
				bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeObtained.maxHp * hpFactor - roomUpgradeObtained.maxHp));
			} else
				bonusValuesString.Add(string.Empty);
		} else
			bonusValuesString.Add(string.Empty);

		// Adds the rows for the room type after HP. BRIDGE, ARMORY and TECH_LAB add nothing, so
		// they show HP alone. Module types are not handled and reach the default branch.
		switch (type) {
			#region RESOURCES
			// Production rooms show production, read from speed, and then capacity. Only the icon
			// name changes between Titanium, Uranium and Coins. Neither row has an armory bonus.
			case RoomType.TITANIUM_FOUNDRY:
				// PROD
				names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
				iconNames.Add("Titanium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.speed - roomUpgradeObtained.speed));
				else
					bonusValuesString.Add(string.Empty);
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Titanium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			case RoomType.URANIUM_REACTOR:
				// PROD
				names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
				iconNames.Add("Uranium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.speed - roomUpgradeObtained.speed));
				else
					bonusValuesString.Add(string.Empty);
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Uranium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			case RoomType.TRADE_CENTER:
				// PROD
				names.Add(LocalizationController.instance.Localize("FormatStats_Production"));
				iconNames.Add("Coins");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.speed - roomUpgradeObtained.speed));
				else
					bonusValuesString.Add(string.Empty);
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Coins");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			// Storage rooms have only a capacity row.
			case RoomType.TITANIUM_STORAGE:
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Titanium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			case RoomType.URANIUM_STORAGE:
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Uranium");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			case RoomType.VAULT:
				// CAPACITY
				names.Add(LocalizationController.instance.Localize("FormatStats_Capacity"));
				iconNames.Add("Coins");
				currentValuesString.Add(string.Format("{0:0}", roomUpgradeObtained.capacity));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.capacity - roomUpgradeObtained.capacity));
				else
					bonusValuesString.Add(string.Empty);
				break;
			#endregion RESOURCES
			#region OPERATIONS
			case RoomType.BRIDGE:
				//nothing defined for the bridge
				break;

			// The reach shown is the level number itself, not a value from upgradeValues. The
			// upgrade bonus is always the fixed text "+1".
			case RoomType.RADAR:
				// RANGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Reach"));
				iconNames.Add("Radar");
				currentValuesString.Add(level.ToString());
				if (roomIsUpgradeable)
					bonusValuesString.Add("+1");
				else
					bonusValuesString.Add(string.Empty);
				break;
			#endregion OPERATIONS
			#region ABILITIES
			// The EMP-specific values are read from the general upgrade entry. The next level's
			// values are read the same way inside each bonus branch.
			case RoomType.EMP:
				EmpRoomUpgradeValue empRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<EmpRoomUpgradeValue>();
				//DAMAGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
				iconNames.Add("Damage");
				currentValuesString.Add(string.Format("{0:0}", empRoomUpgradeObtained.damage));
				if (roomIsUpgradeable) {
					double damageBonus = roomUpgradeNext.GetSpecificRoomUpgradeValue<EmpRoomUpgradeValue>().damage - empRoomUpgradeObtained.damage;
					// The small threshold hides a "+0" when two levels have the same damage, or
					// differ only by float rounding.
					if (damageBonus > 0.0001)
						bonusValuesString.Add(string.Format("+{0:0}", damageBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
				if (scoutingRoom) {
					// EMP damage uses the same EXPLOSIVE_SHELLS research and
					// "physical_damage_factor" key as ROCKET, and shows only the extra damage.
					int pLevel = armoryLevels[ArmoryResearchType.EXPLOSIVE_SHELLS];
					if (pLevel > 0) {
						float damageFactor = armoryData[ArmoryResearchType.EXPLOSIVE_SHELLS][pLevel].values["physical_damage_factor"];
						double damageBonus = empRoomUpgradeObtained.damage * damageFactor - empRoomUpgradeObtained.damage;
						bonusValuesString.Add(string.Format("+{0:0}", damageBonus));
					} else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// DURATION
				names.Add(LocalizationController.instance.Localize("FormatStats_Duration"));
				iconNames.Add("Duration");
				// Duration has no armory path. When scouting, its bonus stays empty.
				currentValuesString.Add(string.Format("{0:0.#}", empRoomUpgradeObtained.duration));
				if (roomIsUpgradeable) {
					double durationBonus = roomUpgradeNext.GetSpecificRoomUpgradeValue<EmpRoomUpgradeValue>().duration - empRoomUpgradeObtained.duration;
					if (durationBonus > 0.0001)
						bonusValuesString.Add(string.Format("+{0:0.#}", durationBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// RANGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
				iconNames.Add("Radius");
				currentValuesString.Add(string.Format("{0:0.#}", empRoomUpgradeObtained.radius));
				if (roomIsUpgradeable) {
					float radiusOld = (float)empRoomUpgradeObtained.radius;
					float radiusBonus = (float)(roomUpgradeNext.GetSpecificRoomUpgradeValue<EmpRoomUpgradeValue>().radius - radiusOld);
					// The radius gain is shown as a percentage of the current radius, not in
					// units. For example, 4 rising to 5 gives 1 / 4 * 100 = 25, shown as "+25%".
					if (radiusBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(((radiusBonus / radiusOld) * 100))));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				// The cooldown row shows the speed field. A bonus appears only when the next
				// level's speed is higher, and here it has no armory path.
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Laser shows cooldown first and then damage, with no radius row.
			case RoomType.LASER:
				LaserRoomUpgradeValue laserRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<LaserRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// DAMAGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
				iconNames.Add("Damage");
				currentValuesString.Add(string.Format("{0:0}", laserRoomUpgradeObtained.damage));
				// Unlike EMP, the laser damage bonus has no threshold, so equal damage on two
				// levels shows "+0".
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<LaserRoomUpgradeValue>().damage - laserRoomUpgradeObtained.damage));
				else
				if (scoutingRoom) {
					// Energy weapons, laser and plasma, read SUPERCHARGE and its
					// "energy_damage_factor" key.
					int eLevel = armoryLevels[ArmoryResearchType.SUPERCHARGE];
					if (eLevel > 0) {
						float damageFactor = armoryData[ArmoryResearchType.SUPERCHARGE][eLevel].values["energy_damage_factor"];
						bonusValuesString.Add(string.Format("+{0:0}", laserRoomUpgradeObtained.damage * damageFactor - laserRoomUpgradeObtained.damage));
					} else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Plasma damage is written as shots x damage per shot.
			case RoomType.PLASMA:
				PlasmaRoomUpgradeValue plasmaRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<PlasmaRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// DAMAGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
				iconNames.Add("Damage");
				// For example, 3 shots of 40 damage read "3x40".
				currentValuesString.Add(string.Format("{0}x{1:0}", plasmaRoomUpgradeObtained.numberOfShots, plasmaRoomUpgradeObtained.damage));
				// Unlike the other rows, the upgrade bonus here is the next level's full
				// shots-and-damage value, with no "+" and no difference taken.
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("{0}x{1:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<PlasmaRoomUpgradeValue>().numberOfShots, roomUpgradeNext.GetSpecificRoomUpgradeValue<PlasmaRoomUpgradeValue>().damage));
				else
				if (scoutingRoom) {
					int nLevel = armoryLevels[ArmoryResearchType.SUPERCHARGE];
					if (nLevel > 0) {
						float damageFactor = armoryData[ArmoryResearchType.SUPERCHARGE][nLevel].values["energy_damage_factor"];
						// The number of shots stays the same, and only the per-shot damage is
						// scaled. For example, 3x40 with factor 1.5 shows "3x60".
						bonusValuesString.Add(string.Format("{0}x{1:0}", plasmaRoomUpgradeObtained.numberOfShots, plasmaRoomUpgradeObtained.damage * damageFactor));
					} else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// RANGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
				iconNames.Add("Radius");
				currentValuesString.Add(string.Format("{0:0.#}", plasmaRoomUpgradeObtained.radius));
				if (roomIsUpgradeable) {
					float radiusOld = (float)plasmaRoomUpgradeObtained.radius;
					// Reads the next level's radius through the static UpgradeValueUtils form of
					// the call. It is compared against the current radius and turned into a
					// percentage, as for EMP.
					float radiusBonus = (float)(UpgradeValueUtils.GetSpecificRoomUpgradeValue<PlasmaRoomUpgradeValue>(roomUpgradeNext).radius - radiusOld);
					if (radiusBonus > 0.0001f)
						bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(((radiusBonus / radiusOld) * 100))));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Rocket shows cooldown, damage and radius. Its damage scouting bonus uses
			// EXPLOSIVE_SHELLS.
			case RoomType.ROCKET:
				RocketRoomUpgradeValue rocketRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<RocketRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// DAMAGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
				iconNames.Add("Damage");
				currentValuesString.Add(string.Format("{0:0}", rocketRoomUpgradeObtained.damage));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<RocketRoomUpgradeValue>().damage - rocketRoomUpgradeObtained.damage));
				else
				if (scoutingRoom) {
					int pLevel = armoryLevels[ArmoryResearchType.EXPLOSIVE_SHELLS];
					if (pLevel > 0) {
						float damageFactor = armoryData[ArmoryResearchType.EXPLOSIVE_SHELLS][pLevel].values["physical_damage_factor"];
						bonusValuesString.Add(string.Format("+{0:0}", rocketRoomUpgradeObtained.damage * damageFactor - rocketRoomUpgradeObtained.damage));
					} else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// RANGE
				names.Add(LocalizationController.instance.Localize("FormatStats_Radius"));
				iconNames.Add("Radius");
				currentValuesString.Add(string.Format("{0:0.#}", rocketRoomUpgradeObtained.radius));
				if (roomIsUpgradeable) {
					float radiusOld = (float)rocketRoomUpgradeObtained.radius;
					float radiusBonus = (float)(roomUpgradeNext.GetSpecificRoomUpgradeValue<RocketRoomUpgradeValue>().radius - radiusOld);
					if (radiusBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0}%", Mathf.RoundToInt(((radiusBonus / radiusOld) * 100))));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Shield shows cooldown and shield charge. Only the charge row has an armory path.
			case RoomType.SHIELD:
				ShieldRoomUpgradeValue shieldRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<ShieldRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// SHIELD
				names.Add(LocalizationController.instance.Localize("FormatStats_Shield"));
				iconNames.Add("Shieldpoints");
				currentValuesString.Add(string.Format("{0:0}", shieldRoomUpgradeObtained.charge));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<ShieldRoomUpgradeValue>().charge - shieldRoomUpgradeObtained.charge));
				else
				if (scoutingRoom) {
					// MEGASHIELDS research scales the charge by "shield_hp_factor", and the extra
					// charge is shown.
					int shLevel = armoryLevels[ArmoryResearchType.MEGASHIELDS];
					if (shLevel > 0) {
						float damageFactor = armoryData[ArmoryResearchType.MEGASHIELDS][shLevel].values["shield_hp_factor"];
						bonusValuesString.Add(string.Format("+{0:0}", shieldRoomUpgradeObtained.charge * damageFactor - shieldRoomUpgradeObtained.charge));
					} else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Repair shows cooldown, repair amount and repair duration. None of these rows has an
			// armory bonus.
			case RoomType.REPAIR_STATION:
				RepairRoomUpgradeValue repairRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<RepairRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				// REPAIR AMOUNT
				names.Add(LocalizationController.instance.Localize("FormatStats_Repair"));
				iconNames.Add("Hitpoints");
				currentValuesString.Add(string.Format("{0:0}", repairRoomUpgradeObtained.repairAmount));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<RepairRoomUpgradeValue>().repairAmount - repairRoomUpgradeObtained.repairAmount));
				else
					bonusValuesString.Add(string.Empty);
				// REPAIR DURATION
				names.Add(LocalizationController.instance.Localize("FormatStats_Duration"));
				iconNames.Add("Duration");
				currentValuesString.Add(string.Format("{0:0.#}", repairRoomUpgradeObtained.repairDuration));
				if (roomIsUpgradeable) {
					float repairDurationBonus = (float)(roomUpgradeNext.GetSpecificRoomUpgradeValue<RepairRoomUpgradeValue>().repairDuration - repairRoomUpgradeObtained.repairDuration);
					// The same small threshold as the EMP rows hides a zero or rounding-only
					// change in duration.
					if (repairDurationBonus > 0.0001f)
						bonusValuesString.Add(string.Format("+{0:0.#}", repairDurationBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
				break;
			// Turret shows cooldown and damage, with no armory path. GetCategory gives it its own
			// category, but it also passes UsesProjectiles.
			case RoomType.TURRET:
				TurretRoomUpgradeValue turretRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<TurretRoomUpgradeValue>();
				// COOLDOWN
				names.Add(LocalizationController.instance.Localize("FormatStats_Cooldown"));
				iconNames.Add("Cooldown");
				currentValuesString.Add(string.Format("{0:0.#}", roomUpgradeObtained.speed));
				if (roomIsUpgradeable) {
					float cooldownBonus = roomUpgradeNext.speed - roomUpgradeObtained.speed;
					if (cooldownBonus > 0f)
						bonusValuesString.Add(string.Format("+{0:0.#}", cooldownBonus));
					else
						bonusValuesString.Add(string.Empty);
				} else
					bonusValuesString.Add(string.Empty);
                // DAMAGE
                names.Add(LocalizationController.instance.Localize("FormatStats_Damage"));
				iconNames.Add("Damage");
				currentValuesString.Add(string.Format("{0:0}", turretRoomUpgradeObtained.damage));
				// Like laser, the turret damage bonus has no threshold.
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<TurretRoomUpgradeValue>().damage - turretRoomUpgradeObtained.damage));
				else
					bonusValuesString.Add(string.Empty);
				break;
			#endregion ABILITIES
			#region OPERATIONS
			case RoomType.ARMORY:
				//nothing defined for the armory
				break;

			case RoomType.TECH_LAB:
				//nothing defined for the Tech Lab
				break;

			// The alliance center's only extra row is its coin donation amount, and it has no
			// armory path.
			case RoomType.ALLIANCE_CENTER:
				AllianceCenterRoomUpgradeValue allianceCenterRoomUpgradeObtained = roomUpgradeObtained.GetSpecificRoomUpgradeValue<AllianceCenterRoomUpgradeValue>();
				// DONATION

				names.Add(LocalizationController.instance.Localize("FormatStats_Donation"));
				iconNames.Add("Coins");
				currentValuesString.Add(string.Format("{0:0}", allianceCenterRoomUpgradeObtained.donationAmountCoins));
				if (roomIsUpgradeable)
					bonusValuesString.Add(string.Format("+{0:0}", roomUpgradeNext.GetSpecificRoomUpgradeValue<AllianceCenterRoomUpgradeValue>().donationAmountCoins - allianceCenterRoomUpgradeObtained.donationAmountCoins));
				else
					bonusValuesString.Add(string.Empty);
				break;
			#endregion OPERATIONS
			// Module types, and any type not handled above, land here. The player sees a localized
			// failure message before the exception is thrown.
			default:
				MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Stats"));
				throw new TitanException("No format defined for " + type, -1);
		}
	}

	/// <summary>
	/// Unlike FormatStats, this produces no bonus list. Module HP comes from the tech lab's upgrade
	/// entry at techLabLevel, not from the module's own upgrade values.
	/// </summary>
	public static void FormatStatsForModule (this RoomType moduleType, int moduleLevel, string moduleFactor, int techLabLevel, out List<string> names, out List<string> currentValuesString, out List<string> iconNames) {
		TechLabRoomUpgradeValue techLabRoomProperties = RoomPropertiesManager.Instance.GetRoomUpgradeValues<TechLabRoomUpgradeValue>(RoomType.TECH_LAB, techLabLevel);
		names = new List<string>();
		currentValuesString = new List<string>();
		iconNames = new List<string>();
		// HP
		names.Add(LocalizationController.instance.Localize("FormatStats_HP"));
		iconNames.Add("Hitpoints");
		int hp;
		// Module level 0 is treated as 1. Levels 1 to 3 each read their own HP field from the tech
		// lab entry, and any other level throws.
		switch (moduleLevel) {
			case 0:
			case 1:
				hp = techLabRoomProperties.module1maxHp;
				break;
			case 2:
				hp = techLabRoomProperties.module2maxHp;
				break;
			case 3:
				hp = techLabRoomProperties.module3maxHp;
				break;
			default:
				throw new TitanException("Unknown module level : " + moduleLevel, -1);
		}
		currentValuesString.Add(string.Format("{0:0}", hp));
		// MODULE BONUS
		currentValuesString.Add(moduleFactor);
		// Picks the label and icon for the bonus row just added, one pair for each of the six
		// module types.
		switch (moduleType) {
			case RoomType.MODULE_CHANCE_ENFORCER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Crit"));
				iconNames.Add("Percent");
				break;
			case RoomType.MODULE_DAMAGE_AMPLIFIER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Boost"));
				iconNames.Add("Damage");
				break;
			case RoomType.MODULE_DEFENCE_REINFORCER:
				names.Add(LocalizationController.instance.Localize("FormatStats_HpBonus"));
				iconNames.Add("Hitpoints");
				break;
			case RoomType.MODULE_RESOURCE_MULTIPLIER:
				names.Add(LocalizationController.instance.Localize("FormatStats_Resource"));
				iconNames.Add("Percent");
				break;
			case RoomType.MODULE_SHIELD_EXTENDER:
				names.Add(LocalizationController.instance.Localize("FormatStats_ShieldBoost"));
				iconNames.Add("Shieldpoints");
				break;
			case RoomType.MODULE_TIME_ACCELERATOR:
				names.Add(LocalizationController.instance.Localize("FormatStats_ShortCooldown"));
				iconNames.Add("Cooldown");
				break;
		}
    }
}
