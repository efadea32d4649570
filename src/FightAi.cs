using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;
using ExtensionMethods;

/// <summary>
/// Computer opponent: each interval it fires at most one charged ability room, aiming by difficulty
/// level.
/// </summary>
public class FightAi : TimedScript
{

	public FightAi.AiDifficultyLevel aiLevel;

	private float aiDifficultyFactor;
	private FightShip fightShip;
	public FightShip FightShip {
		get { return fightShip ?? (fightShip = GetComponent<FightShip>()); }
	}

	/// <summary>
	/// Cache for keeping the number of unassigned rooms per type, including factor caced;
	/// </summary>
	private Dictionary<RoomType, float> leastSpareRoomsFactorCache;

	/// <summary>
	/// Cache for the heroroomID and the walking factor
	/// </summary>
	private Dictionary<string, float> longestWalkFactorCache;
	/// <summary>
	/// Cache for the heroroomID and the power factor
	/// </summary>
	private Dictionary<string, float> powerFactorCache;
	/// <summary>
	/// Cache for the heroroomID and the entire priority factor
	/// </summary>
	private Dictionary<string, RoomWithPriorityValue> roomPriorityFactors;

	// Some global cached values
	private float highestRoomHp;
	private float highestPowerFactor;

	/// <summary>
	/// Only the first charged ability room in room order fires per tick; the rest wait for later
	/// intervals.
	/// </summary>
	public override void TriggerAtInterval() {
		foreach (Room room in FightShip.Ship.Rooms) {
			if (room.FightRoom.IsCharged && room.data.roomType.IsAbility()) {
				UseAbility(room.FightRoom);
				break;
			}
		}
	}

	/// <summary>
	/// Calculates the highest hp value of any hp range or support room, to calculate the factor of proportional health for each room, should happen once per update.
	/// </summary>
	private void CalculateHighestHp() {
		highestRoomHp = 0f;
		foreach (Room room in FightShip.Ship.otherShip.Rooms) {
			if (!room.data.roomType.IsAbility() || room.FightRoom.IsDestroyed) {
				continue;
			}
			foreach (Hero hero in FightShip.Ship.otherShip.GetActiveHeroes()) {
				if (room.data.roomType == hero.GetRoomType() && room.FightRoom.MaxHp > highestRoomHp) {
					highestRoomHp = room.FightRoom.MaxHp;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Gets all the active abilityRooms which have a hero assigned to them
	/// </summary>
	/// <param name="ship">The target ship</param>
	/// <returns>Returns the listo of rooms</returns>
	private List<Room> GetAssignedAbilityRoomListFromShip(Ship ship) {
		return ship.Rooms.Where(room => room.data.roomType.IsAbility())
					.Where(room => room.FightRoom.crewHero != null && !room.FightRoom.IsDestroyed &&
						room.FightRoom.crewHero.IsCurrentlyInRoomAndCanWork()).ToList();
	}
	
	/// <summary>
	/// In this method we are going to save the number of undestroyed ability rooms without assigned crew for each active roomtype.
	/// </summary>
	private void CalculateUnassignedRoomsCache() {
		
		if (leastSpareRoomsFactorCache == null) {
			leastSpareRoomsFactorCache = new Dictionary<RoomType, float>();
		}
		
		Dictionary<RoomType, int> noOfAssignedHeroesPerRoom = new Dictionary<RoomType, int>();
		foreach (Hero hero in FightShip.Ship.otherShip.GetActiveHeroes()) {
			if (!noOfAssignedHeroesPerRoom.ContainsKey(hero.GetRoomType())) {
				noOfAssignedHeroesPerRoom.Add(hero.GetRoomType(), 0);
			}
		}
		
		// Populates the noOfAssignedHeroesPerRoom with per roomtype information, counting all undestroyed ability rooms which have no hero assigned to them
		foreach (Room room in FightShip.Ship.otherShip.Rooms) {
			if (!room.data.roomType.IsAbility()) {
				continue;
			}
			
			// Despite the dictionary's name, this counts the spare rooms (undestroyed, no crew) of
			// each type the other ship's heroes use.
			if (room.FightRoom.crewHero != null || room.FightRoom.IsDestroyed) { continue; }
			
			if (noOfAssignedHeroesPerRoom.ContainsKey(room.data.roomType)) {
				noOfAssignedHeroesPerRoom[room.data.roomType]++;
			}
		}
		
		// Fill leastSpareRoomsFactorCache
		foreach (KeyValuePair<RoomType, int> leastPerRoomType in noOfAssignedHeroesPerRoom) {
			// Every threshold the spare count exceeds overwrites the cached factor, so the last
			// matching entry in the settings list wins; types matching none keep any earlier
			// value.
			foreach (GameSettings.NoOfRoomsToFactor noOfRoomsToFactor in GameSettingsManager.Instance.GameSettings.nightmareAiSettings.leastSpareNoOfRoomsToFactor) {
				if (leastPerRoomType.Value <= noOfRoomsToFactor.noOfRooms) {
					continue;
				}
				if (leastSpareRoomsFactorCache.ContainsKey(leastPerRoomType.Key)) {
					leastSpareRoomsFactorCache[leastPerRoomType.Key] = noOfRoomsToFactor.roomFactor;
				}
				else {
					leastSpareRoomsFactorCache.Add(leastPerRoomType.Key, noOfRoomsToFactor.roomFactor);
				}
			}
		}
	}
	
	/// <summary>
	/// Method which calculates the long walking distance "priority value" for each hero/room.
	/// The formula is to first find the heroes closest position to an assigned room, and that distancefactor is a ratio compared to the given distance in the gamesettings.
	/// </summary>
	private void CalculateWalkingDistanceCache() {
		
		if (longestWalkFactorCache == null) {
			longestWalkFactorCache = new Dictionary<string, float>();
		}
		
		if (longestWalkFactorCache.Count > 0) {
			longestWalkFactorCache.Clear();
		}
		
		List<Room> theVerySpeciallySelectedAbilityRoomsSirSoAndSoAreGoingFromTheirCurrentlyLovelyAssignedRoomTypeTo = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
		
		foreach (Room room in theVerySpeciallySelectedAbilityRoomsSirSoAndSoAreGoingFromTheirCurrentlyLovelyAssignedRoomTypeTo) {
			
			// Distance away from that room - heroes current teleport room
			float distanceAwayFromClosestRoom = CalculateClosestRoomPathLength(room.FightRoom.crewHero);
			
			float maxDistance = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.longestWalkDistanceToCheck;
			
			// The ratio is capped at 1 just below, so with a max of 10, a distance of 4 gives 0.4
			// and a distance of 15 gives 1.
			float longestWalkOutPutFactor = (1f / maxDistance) * distanceAwayFromClosestRoom;
			
			if (distanceAwayFromClosestRoom > maxDistance) {
				longestWalkOutPutFactor = 1f;
			}
			
			longestWalkFactorCache.Add(room.data.roomId, longestWalkOutPutFactor);
		}
	}

	/// <summary>
	/// Calculates the aidurability of the room.
	/// </summary>
	/// <param name="room">The roomtype.</param>
	/// <returns>Returns the float of the durability.</returns>
	private float CalculateDurabilityOfRoomFactor(Room room) {
		
		// Below 1 the value counts as not yet computed, so it is worked out lazily on first use.
		if (Math.Abs(highestRoomHp) < 1f) {
			CalculateHighestHp();
		}
		
		// hp in percentages, in range 0-1
		float hpFactor = room.FightRoom.CurrentHp / highestRoomHp;

		// Heal self factor
		float selfhealFactor = 0f;
		
		if (room.FightRoom.crewHero != null) {
			foreach (Trait trait in room.FightRoom.crewHero.Hero.GetTraits()) {
				if (trait.type == TraitType.HEALTH_PER_SECOND_ROOM) {
					selfhealFactor += GameSettingsManager.Instance.GameSettings.nightmareAiSettings.selfHealDurabilityFactor;
				}
			}
		}
		
		// Negated so that healthier rooms and self-healing crews lower the priority total.
		float durabilityFactor = (hpFactor + selfhealFactor) * -1f;
		
		return durabilityFactor;
	}	
	
	/// <summary>
	/// Method for populating global power level of a room and assigned hero
	/// </summary>
	private void CalculatePowerCache() {
		
		if (powerFactorCache == null) {
			powerFactorCache = new Dictionary<string, float>();
		}
		
		// totalTraitLevel is reset per room, so each room's power only counts its own crew's trait
		// levels.
		float totalTraitLevel = 0f;
		
		highestPowerFactor = 0f;
		
		List<Room> theMagnificentlySelectedAbilityRoomsSirSoAndSoAreExtractingTheirPowerFactorLevels = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
		
		if (powerFactorCache.Count > 0) {
			powerFactorCache.Clear();
		}
		
		foreach (Room room in theMagnificentlySelectedAbilityRoomsSirSoAndSoAreExtractingTheirPowerFactorLevels) {
			
			float leaderBonusFactor = 1f;
			totalTraitLevel = 0f;
			
			// Fetching all the trait levels
			foreach (Trait trait in room.FightRoom.crewHero.Hero.GetTraits()) {
				if (trait.type != TraitType.HEALTH_PER_SECOND_ROOM && trait.type != TraitType.BONUS_ROOM_HEALTH && trait.type != TraitType.CHANCE_TO_AVOID_EMP && trait.type != TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS) {
					totalTraitLevel += room.FightRoom.crewHero.Hero.GetTraitLevels()[trait.GetTraitIndex()];
				}
				else if (trait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS) {
					leaderBonusFactor += 4f;
				}
			}
				
			// Totaltraitlevel into a logistic formula, with the logistic curve adjustement in gamesettings
			float tempPowerFactor = room.FightRoom.crewHero.Hero.GetSkill(0) * (float)Math.Pow(totalTraitLevel, GameSettingsManager.Instance.GameSettings.nightmareAiSettings.traitCountPowerOfFactor) * leaderBonusFactor;
			
			powerFactorCache.Add(room.data.roomId, tempPowerFactor);
			
			if (tempPowerFactor > highestPowerFactor) {
				highestPowerFactor = tempPowerFactor;
			}
		}
	}

	/// <summary>
	/// A method estimating the average weapon radii
	/// </summary>
	/// <returns>Returns a float with the average weapon radius of the assigned ability rooms</returns>
	private float GetAverageRadiusOfWeapons() {
		
		float tempRadiuses = 0f;
		int noOfAssignedAbilities = 0;
		
		// Only counts the rooms with ability rooms... well, that has a charger assigned of course..		
		foreach (Room room in FightShip.Ship.Rooms) {
			
			if (!RoomTypeExtensions.IsAbility(room.data.roomType)) {
				continue;
			}
			
			if (room.FightRoom.crewHero == null || room.FightRoom.IsDestroyed) {
				continue;
			}
			
			if (room.data.roomType == RoomType.EMP) {
				tempRadiuses += (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.EmpRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
				noOfAssignedAbilities++;
				continue;
			}
			
			if (room.data.roomType == RoomType.ROCKET) {
				tempRadiuses += (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RocketRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
				noOfAssignedAbilities++;
				continue;
			}
			
			if (room.data.roomType == RoomType.PLASMA) {
				tempRadiuses += (float)RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).radius;
				noOfAssignedAbilities++;
			}
		}
		
		// Returning early on a zero sum also avoids dividing by zero when no assigned weapon rooms
		// are found.
		if (tempRadiuses == 0f) {
			return 0f;
		}
		
		return tempRadiuses / noOfAssignedAbilities;
	}
	
	/// <summary>
	/// Method for getting the prioritization value of the other ship
	/// </summary>
	public void CalculatePriorityRoomValues() {
		
		// Rebuilt from scratch on every call; the three caches must be filled first because
		// CalculateFinalFactorValueForRoom reads them.
		if (roomPriorityFactors == null) {
			roomPriorityFactors = new Dictionary<string, RoomWithPriorityValue>();
		}
		
		if (roomPriorityFactors.Count > 0) {
			roomPriorityFactors.Clear();
		}
		
		CalculateUnassignedRoomsCache();
		
		CalculateWalkingDistanceCache();
		
		CalculatePowerCache();
		
		// Dictionary for keeping information about the roomtypes we have active on the ship, with a default value of 0
		Dictionary<RoomType, int> noOfAssignedHeroesPerRoom = new Dictionary<RoomType, int>();
		foreach (Hero hero in FightShip.Ship.otherShip.GetActiveHeroes()) {
			if (noOfAssignedHeroesPerRoom.ContainsKey(hero.GetRoomType())) { continue; }
			noOfAssignedHeroesPerRoom.Add(hero.GetRoomType(), 0);
		}		
		
		// Saving the active rooms on the ship, false/gray rooms should not be counted to avoid the AI targeting them.
		List<Room> allActiveRooms = new List<Room>();
		
		// Populates the allActiveRooms with all the active ability rooms on that ship
		foreach (Room room in FightShip.Ship.otherShip.Rooms) {
			if (!noOfAssignedHeroesPerRoom.ContainsKey(room.data.roomType) || !room.data.roomType.IsAbility() || room.FightRoom.IsDestroyed) {
				continue;
			}
			allActiveRooms.Add(room);
		}
		
		// Adds all ability rooms for the priority factor cache
		foreach (Room room in allActiveRooms) {
			roomPriorityFactors.Add(room.data.roomId, new RoomWithPriorityValue(room, CalculateFinalFactorValueForRoom(room)));
		}
	}

	private int CalculateClosestRoomPathLength(CrewHero crewHero) {
		return FightShip.Ship.otherShip.FightShip.CrewManager.GetDistanceAwayFromClosestRoom(crewHero);
	}
	
	/// <summary>
	/// Calculates the final factor value for the room, calculating all the gameobject 
	/// </summary>
	/// <param name="room">The room of choice</param>
	/// <returns>Returns a float of the final factor for the given room</returns>
	private float CalculateFinalFactorValueForRoom(Room room) {
		
		float leastSpareAdjustableFactor;
		float longestWalkAdjustableFactor;
		float durabilityAdjustableFactor;
		float powerAdjustableFactor;
			
		if (room.data.roomType == RoomType.EMP) {
			leastSpareAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.leastSpareRoomsAdjustableFactor;
			longestWalkAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.longestWalkAdjustableFactor;
			durabilityAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.durabilityAdjustableFactor;
			powerAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsEmp.powerAdjustableFactor;
		}
		else {
			leastSpareAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.leastSpareRoomsAdjustableFactor;
			longestWalkAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.longestWalkAdjustableFactor;
			durabilityAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.durabilityAdjustableFactor;
			powerAdjustableFactor = GameSettingsManager.Instance.GameSettings.nightmareAiSettings.adjustableFactorsDefault.powerAdjustableFactor;
		}
		
		float leastSpareFactor = 0f;
		if (leastSpareRoomsFactorCache.ContainsKey(room.data.roomType)) {
			leastSpareFactor = leastSpareRoomsFactorCache[room.data.roomType];
		}
		
		float walkingFactor = 0f;
		if (longestWalkFactorCache.ContainsKey(room.data.roomId)) {
			walkingFactor = longestWalkFactorCache[room.data.roomId];
		}
		
		float durabilityFactor = CalculateDurabilityOfRoomFactor(room);
			
		float heroPowerFactorRatio = 0f;
		if (powerFactorCache.ContainsKey(room.data.roomId)) {
			// Power is scaled against the strongest crewed room, so the strongest room gets 1.
			heroPowerFactorRatio = powerFactorCache[room.data.roomId] / highestPowerFactor;
		}
		
		// Squares each factor but keeps its sign, so -0.5 becomes -0.25 before weighting, then
		// weights it by the EMP or default setting.
		leastSpareFactor = leastSpareFactor * leastSpareFactor * Math.Sign(leastSpareFactor) * leastSpareAdjustableFactor;
		walkingFactor = walkingFactor * walkingFactor * Math.Sign(walkingFactor) * longestWalkAdjustableFactor;
		durabilityFactor = durabilityFactor * durabilityFactor * Math.Sign(durabilityFactor) * durabilityAdjustableFactor;
		heroPowerFactorRatio = heroPowerFactorRatio * heroPowerFactorRatio * Math.Sign(heroPowerFactorRatio) * powerAdjustableFactor;
		
		return leastSpareFactor + walkingFactor + durabilityFactor + heroPowerFactorRatio;
	}
	
	/// <summary>
	/// Gets a grouping of rooms overlapped by the aoe, currently only returns the roomtype if the room intersects with the aoe
	/// </summary>
	/// <param name="destination">The destination.</param>
	/// <param name="radius">The radius.</param>
	/// <returns>Returns the List<Room> of the intersected rooms.</returns>
	private List<Room> GetRoomsTouchedByAoe(Vector3 destination, float radius) {
		return FightShip.Ship.otherShip.GetRoomsTouchedByAOE(destination, radius);
	}
	
	public static bool singleTargeting = false;
	
	/// <summary>
	/// Gets the target cluster from a given target pri
	/// </summary>
	/// <returns>Returns the room with the highest prioritization grouping</returns>
	private Room GetTargetClusterFromRoom() {
		
		// ~int.MaxValue equals int.MinValue, so any group total beats this start value.
		RoomWithPriorityValue highestValueGroup = new RoomWithPriorityValue(null, ~int.MaxValue);
		
		List<Room> assignedAbilityRoomsFromShip = GetAssignedAbilityRoomListFromShip(FightShip.Ship.otherShip);
		
		foreach (Room room in assignedAbilityRoomsFromShip) {
			RoomWithPriorityValue tempGroup = new RoomWithPriorityValue(room, 0);
			// radius availability check
			float radius = GetAverageRadiusOfWeapons();
			
			List<Room> intersectingRooms = GetRoomsTouchedByAoe(room.Center, radius);
			
			// With no weapon radius the aoe finds no neighbours, so the room itself is added to
			// count its own value.
			if (radius <= 0f) {
				intersectingRooms.Add(room);
			}
			
			foreach (Room intersectingRoom in intersectingRooms) {
				if (!roomPriorityFactors.ContainsKey(intersectingRoom.data.roomId)) { continue; }
				float factorValue = roomPriorityFactors[intersectingRoom.data.roomId].FactorValue;
				
				tempGroup.FactorValue += factorValue;
			}
			// Keeps the crewed enemy room whose aoe neighbourhood has the greatest summed
			// priority; returns null if there is none.
			if (tempGroup.FactorValue > highestValueGroup.FactorValue) {
				highestValueGroup = new RoomWithPriorityValue(tempGroup.Room, tempGroup.FactorValue);
			}
		}
		return highestValueGroup.Room;
	}
	
	private float GetDamagePerSecForShip(Ship ship) {
		List<Room> abilityRooms = GetAssignedAbilityRoomListFromShip(ship);
		
		float damage = 0;
		foreach (Room room in abilityRooms) {
			CrewHero hero = room.FightRoom.crewHero;
			if (room.data.roomType == RoomType.SHIELD || room.data.roomType == RoomType.REPAIR_STATION) {
				continue;
			}
			TraitType traitType = hero.Hero.GetTraitType();
			Trait specialTrait = hero.Hero.getSpecialAbilityTrait();
			int specialTraitLevel;
			int numShots;
			switch (traitType) {
				case TraitType.PLASMA:
					numShots = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).numberOfShots;
					break;
				case TraitType.PLASMASUPERNOVACANNON:
				case TraitType.PLASMATACHYONBEAM:
				case TraitType.PLASMASHURIKEN:
					// Trait levels start at 1, so level minus one indexes the value table.
					specialTraitLevel = (int)specialTrait.values[1][hero.Hero.GetTraitLevels()[specialTrait.GetTraitIndex()] - 1];
					numShots = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.PlasmaRoomUpgradeValue>(room.data.roomType, room.data.upgradeLevel).numberOfShots + specialTraitLevel;
					break;
				case TraitType.ROCKETQUANTUMBARRAGE:
				case TraitType.ROCKETSTRINGBARRAGE:
					specialTraitLevel = (int)specialTrait.values[1][hero.Hero.GetTraitLevels()[specialTrait.GetTraitIndex()] - 1];
					numShots = specialTraitLevel;
					break;
				default:
					numShots = 1;
					break;
			}
			// Expected damage per shot includes crits: chance times the extra multiplier, plus 1;
			// e.g. chance 0.2 and crit 2 gives 1.2.
			damage += (int)(numShots * room.FightRoom.GetFinalDamage(hero.Hero) * (room.FightRoom.GetCritChance(hero) * (room.FightRoom.GetCritDamage(hero) - 1d) + 1d) / 1d * room.FightRoom.GetFinalCooldownTime());
		}
		
		return damage;
	}
	
	private float GetHealingPerSecForShip(Ship ship) {
		List<Hero> heroes = ship.GetActiveHeroes();
		float healthHealed = 0;
		foreach (Hero hero in heroes) {
			if (hero.GetAssignedRoom() == null ||
					hero.GetAssignedRoom().FightRoom.crewHero == null ||
					!hero.GetAssignedRoom().FightRoom.crewHero.IsCurrentlyInRoomAndCanWork()) {
				continue;
			}
			Trait[] traits = hero.GetTraits();
			int i = 0;
			foreach (Trait trait in traits) {
				if (trait.type == TraitType.LEADER_HEALTH_PERSECOND_ALL_ROOMS) {
					healthHealed += trait.values[0][hero.GetTraitLevels()[i] - 1] * hero.GetAssignedRoom().FightRoom.MaxHp;
				}
				i++;
			}
		}
		
		return healthHealed;
	}
	
	private float GetShipsAbilityRoomsHealth(Ship ship) {
		float health = 0;
		foreach (Room room in ship.Rooms) {
			if (!room.data.roomType.IsAbility() || room.FightRoom.IsDestroyed) {
				continue;
			}
			if (room.FightRoom.crewHero != null && room.FightRoom.crewHero.IsCurrentlyInRoomAndCanWork()) {
				health += room.FightRoom.GetFinalMaxHp(room.FightRoom.crewHero.Hero);
			} else {
				health += room.FightRoom.GetFinalMaxHp(null);
			}
		}
		return health;
	}
	
	private bool SwitchToBridge() {
		Ship enemyShip = this.FightShip.Ship.otherShip;
		Ship thisShip = this.FightShip.Ship;
		
		float DPStoEnemy = GetDamagePerSecForShip(enemyShip);
		float DPSfromEnemy = GetDamagePerSecForShip(thisShip);
		
		float healthOfEnemyBridge = enemyShip.Bridge.FightRoom.CurrentHp;
		float healthOf5BestAbilityRooms = GetShipsAbilityRoomsHealth(thisShip);
		// Compares the time to destroy the enemy bridge, doubled, with the time to lose this
		// ship's ability rooms.
		if (healthOfEnemyBridge / (DPSfromEnemy - GetHealingPerSecForShip(enemyShip)) * 2f < healthOf5BestAbilityRooms / (DPStoEnemy - GetHealingPerSecForShip(thisShip))) {
			return true;
		}
		return false;
	}

	private Room GetTargetRoom(FightRoom fightRoom) {
		Room target = null;
		
		// Nightmare uses the priority table, so CalculatePriorityRoomValues must have filled
		// roomPriorityFactors before this runs.
		if (aiLevel == AiDifficultyLevel.NIGHTMARE) {
			if (singleTargeting) {
				// Starting at 0, only rooms with a positive total can be picked; otherwise the
				// target stays null and the bridge is used.
				RoomWithPriorityValue tempKeeper = new RoomWithPriorityValue(null, 0);
				foreach (KeyValuePair<string, RoomWithPriorityValue> valuePair in roomPriorityFactors) {
					if (valuePair.Value.FactorValue > tempKeeper.FactorValue) {
						tempKeeper = valuePair.Value;
					}
				}
				target = tempKeeper.Room;
			} else {
				target = GetTargetClusterFromRoom();
			}
		}
		
		if (aiLevel == AiDifficultyLevel.HARD)
		{
			target = GetActiveAbilityRoomWithLowestHp(fightRoom.Room.ParentShip.otherShip.Rooms);
		}
		// Hard falls back to a random ability room when no crewed one is left.
		if (aiLevel == AiDifficultyLevel.MEDIUM || (aiLevel == AiDifficultyLevel.HARD && target == null))
		{
			target = GetRandomUndestroyedAbilityRoom(fightRoom.Room.ParentShip.otherShip.Rooms);
		}
		
		// The easy level and every empty result reach this point; the non-easy levels fall back to
		// the enemy bridge.
		if (target == null)
		{
			if (aiLevel == AiDifficultyLevel.EASY)
			{
				target = GetRandomUndestroyedRoom(fightRoom.Room.ParentShip.otherShip.Rooms);
			}
			else
			{
				target = fightRoom.Room.ParentShip.otherShip.Bridge;
			}
		}
		return target;
	}

	private struct RoomWithPriorityValue {
		public readonly Room Room;
		public float FactorValue;

		public RoomWithPriorityValue(Room roomIn, float factorValueIn) {
			Room = roomIn;
			FactorValue = factorValueIn;
		}
	}

	private void UseAbility(FightRoom fightRoom) {
		if (!fightRoom.IsCharged) {
			Debug.LogWarning("AI tried to use uncharged ability " + fightRoom);
			return;
		}
		
		// Aim scatter of up to 5 units on each axis, shrinking to 0 as the difficulty factor nears
		// 1.
		Vector3 fail = new Vector3(Random.Range(-5 * (1 - aiDifficultyFactor), 5 * (1 - aiDifficultyFactor)), 0,
								   Random.Range(-5 * (1 - aiDifficultyFactor), 5 * (1 - aiDifficultyFactor)));

		switch (fightRoom.Room.data.roomType) {
			case RoomType.LASER:
			case RoomType.ROCKET:
			case RoomType.EMP:
			case RoomType.PLASMA:
				Room target = GetTargetRoom(fightRoom);
				// GetTargetRoom never returns null when it reaches this fallback, since the bridge
				// is the last resort.
				fightRoom.Shoot(target.Center + fail);
				break;
			case RoomType.SHIELD:
				fightRoom.Shoot(Vector3.zero);
				break;
			case RoomType.REPAIR_STATION:
				// Only easy may repair non-ability rooms.
				FightRoom roomToRepair = GetMostDamagedRoom(aiLevel != AiDifficultyLevel.EASY);
				if (roomToRepair != null) {
					fightRoom.Shoot(roomToRepair.Room.Center + fail);
				}
				break;
			default:
				throw new TitanException("No AI behaviour defined for " + fightRoom.Room.data.roomType, -1);
		}
	}

	private FightRoom GetMostDamagedRoom(bool needsToBeAbility) {
		Room[] rooms = fightShip.Ship.Rooms;
		float hpPercentage = 1f;
		FightRoom mostDamagedRoom = null;
		for (int i = 0; i < rooms.Length; i++) {
			FightRoom iteratorFightRoom = rooms[i].FightRoom;
			// Rooms at 99% health or more are skipped, so small chip damage does not draw repairs.
			if (iteratorFightRoom.IsDestroyed || iteratorFightRoom.CurrentHp >= iteratorFightRoom.MaxHp * 0.99f || (needsToBeAbility && !iteratorFightRoom.Room.data.roomType.IsAbility())) {
				continue;
			}

			float roomHpPercentage = iteratorFightRoom.CurrentHp / iteratorFightRoom.MaxHp;
			if (roomHpPercentage < hpPercentage) {
				hpPercentage = roomHpPercentage;
				mostDamagedRoom = iteratorFightRoom;
			}
		}

		// When all the available rooms are at full hp, pick the bridge which has max hp
		if (mostDamagedRoom == null) {
			mostDamagedRoom = fightShip.Ship.Bridge.FightRoom;
		}

		return mostDamagedRoom;
	}

	private static Room GetRandomUndestroyedRoom(IList<Room> rooms) {
		List<Room> notDestroyed = new List<Room>();
		for (int i = 0; i < rooms.Count; i++) {
			if (!rooms[i].FightRoom.IsDestroyed) {
				notDestroyed.Add(rooms[i]);
			}
		}

		if (notDestroyed.Count == 0) {
			throw new TitanException("Can't find not destroyed room", -1);
		}

		return notDestroyed.RandomElement();
	}

	private static Room GetRandomUndestroyedAbilityRoom(IList<Room> rooms) {
		List<Room> notDestroyed = new List<Room>();
		for (int i = 0; i < rooms.Count; i++) {
			if (!rooms[i].FightRoom.IsDestroyed && rooms[i].data.roomType.IsAbility()) {
				notDestroyed.Add(rooms[i]);
			}
		}

		// Unlike GetRandomUndestroyedRoom, an empty list is passed on to RandomElement.
		return notDestroyed.RandomElement();
	}

	private static Room GetActiveAbilityRoomWithLowestHp(IList<Room> rooms) {
		Room target = null;
		float hp = float.MaxValue;
		foreach (Room room in rooms) {
			// The target != null clause makes the first candidate win even at float.MaxValue hp;
			// later ones replace it only with strictly lower hp.
			if (room.FightRoom.IsDestroyed || !room.data.roomType.IsAbility() || room.FightRoom.crewHero == null || (room.FightRoom.CurrentHp >= hp && target != null)){
				continue;
			}
			target = room;
			hp = target.FightRoom.CurrentHp;
		}
		return target;
	}

	public void SetAiLevel(AiDifficultyLevel level, float difficultyFactor) {
		aiLevel = level;
		aiDifficultyFactor = difficultyFactor;
		// A factor of 0 gives an interval of 1.6 seconds; a factor of 1 gives 0.3.
		interval = 2.6f / (aiDifficultyFactor + 1f) - 1f;
	}

	public enum AiDifficultyLevel {
		EASY,
		MEDIUM,
		HARD,
		NIGHTMARE
	}
}
