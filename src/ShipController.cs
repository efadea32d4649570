/*
 * Wraps a ShipData record with the rules for building, upgrading and rebuilding rooms. Most limits
 * come from the bridge: its upgrade level, looked up through the room properties manager, sets how
 * many rooms of each type may exist and which upgrades are allowed. Hull choice comes from the
 * ship properties manager. Init must supply both managers before any method that consults them,
 * and ShipData must be set before the accessors are used. The bridge room is found once and cached
 * until ShipData is replaced, and rebuild timing and cost also read the scene's player ship.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using Newtonsoft.Json;
using UnityEngine;
using UpgradeValue;

[Serializable]
public class ShipController
{
	/// <summary>
	/// Cached bridge room, cleared whenever ShipData is assigned.
	/// </summary>
	RoomData bridgeData;
	IRoomPropertiesManager roomPropertiesManager;

	ShipData shipData;

	IShipPropertiesManager shipPropertiesManager;

	public ShipController ()
	{
	}

	public ShipCategory ShipCategory {
		get {
			return shipData.category;
		} set {
			shipData.category = value;
		}
	}

	public string ShipId {
		get {
			return shipData.shipId;
		} set {
			shipData.shipId = value;
		}
	}

	public string ShipName {
		get {
			return shipData.name;
		} set {
			shipData.name = value;
		}
	}

	public int ShipDifficulty {
		get {
			return shipData.difficulty;
		} set {
			shipData.difficulty = value;
		}
	}

	public ShipType ShipType {
		get {
			return shipData.shipType;
		}
	}

	public List<RoomData> RoomDatas {
		get {
			return shipData.rooms;
		} 
	}

	public ShipData ShipData {
		get {
			return shipData;
		} set {
			shipData = value;
			// Clear the bridge caching.
			bridgeData = null;
		}
	}
	
	public RoomData BridgeData {
		get {
			if (bridgeData == null) {
				// If several rooms are bridges, the last one found is the one cached.
				for (int i = 0; i < shipData.rooms.Count; i++) {
					if (shipData.rooms[i].roomType == RoomType.BRIDGE) {
						bridgeData = shipData.rooms [i];
					}
				}
			} 
			// A ship without a bridge throws on every access, so every method that reads
			// BridgeData throws too.
			if (bridgeData == null) {
				throw new System.Exception ("Bridge data not found");
			}
			return bridgeData;
		}
	}

	public void Init(IShipPropertiesManager shipPropertiesManagerIn, IRoomPropertiesManager roomPropertiesManagerIn)
	{
		this.shipPropertiesManager = shipPropertiesManagerIn;
		this.roomPropertiesManager = roomPropertiesManagerIn;
	}

	public int GetNbCommanders(bool premium)
	{
		int nbCommanders = 0;
		for (int i = 0; i < shipData.activeHeroes.Length; i++)
		{
			nbCommanders++;
		}
		return nbCommanders;
	}



	public int GetShipStorageCapacity (RoomType roomType)
	{
		// Non-storage types throw, while null data or properties only log an error and return 0.
		if (!roomType.IsStorage ()) {
			throw new TitanException("Asking for storage capacity of non-storage type : "+roomType, -1);
		}

		if (shipData == null) {
			Debug.LogError ("ShipData is null");
			return 0;
		}

		List<RoomData> allRooms = shipData.rooms;
		var capacity = 0;
		if (allRooms == null) {
			Debug.LogError ("allRooms is null");
			return 0;
		}
		RoomProperties storageRoomProperties = roomPropertiesManager.GetRoomProperties (roomType);
		if (storageRoomProperties == null) {
			Debug.LogError ("StorageRoomProperties is null");
			return 0;
		}
		for (int i = 0; i < allRooms.Count; i++) {
			// Rooms at level 0 add nothing; each other room adds the capacity for its level, e.g.
			// rooms at levels 1 and 2 add upgradeValues[1].capacity plus
			// upgradeValues[2].capacity.
			if (allRooms [i].roomType == roomType && allRooms [i].upgradeLevel > 0) {
				RoomUpgradeValue upgradeValue = storageRoomProperties.upgradeValues [allRooms [i].upgradeLevel];
				capacity += upgradeValue.capacity;
			}
		}
		return capacity;
	}

	public bool CanBuild (RoomType type)
	{
		// Non-module rooms are limited by the count the current bridge level allows, minus rooms
		// of that type already owned: an allowance of 3 with 2 owned leaves 1, so building is
		// allowed.
		if (type.GetCategory () != RoomCategory.MODULE) {
			BridgeUpgradeValue bridgeValue = roomPropertiesManager.GetRoomUpgradeValues<BridgeUpgradeValue>(BridgeData.roomType, BridgeData.upgradeLevel);
			int upgrades = bridgeValue.GetAvailableRoom (type);
			for (int i = 0; i < shipData.rooms.Count; i++) {
				if (shipData.rooms [i].roomType == type)
					upgrades--;
			}
			return upgrades > 0;
		}
		// A module type can be built only if the ship has none of it.
		for (int i = 0; i < shipData.rooms.Count; i++) {
			if (shipData.rooms [i].roomType == type)
				return false;
		}
		return true;
	}

	public int CountAvailable (RoomType type)
	{
		// Same rules as CanBuild, but returns the count: 1 or 0 for modules, and allowance minus
		// owned for other types.
		if (type.GetCategory () == RoomCategory.MODULE) {
			for (int i = 0; i < shipData.rooms.Count; i++) {
				if (shipData.rooms [i].roomType == type) {
					return 0;
				}
			}
			return 1;
		}
		BridgeUpgradeValue bridgeValue = roomPropertiesManager.GetRoomUpgradeValues<BridgeUpgradeValue>(BridgeData.roomType, BridgeData.upgradeLevel);
		var remainingUpgrades = bridgeValue.GetAvailableRoom (type);
		for (int i = 0; i < shipData.rooms.Count; i++) {
			if (shipData.rooms [i].roomType == type)
				remainingUpgrades--;
		}
		return remainingUpgrades;
	}

	public bool CanUpgrade (RoomType type, int upgradedLevel, int playerLevel)
	{
		if (type.GetCategory() == RoomCategory.MODULE) {
			return false;
		}

		RoomProperties properties = roomPropertiesManager.GetRoomProperties (type);
		// upgradedLevel is the target level and indexes upgradeValues directly, so a level past
		// the end of the table cannot be reached.
		if (upgradedLevel >= properties.upgradeValues.Length) {
			return false;
		}
		int requiredBridgeLevel = properties.upgradeValues [upgradedLevel].requirement;
		// The bridge's own upgrade is gated by player level, and every other room by the bridge's
		// level.
		if (type == RoomType.BRIDGE) {
			return playerLevel >= requiredBridgeLevel;
		} else {
			return BridgeData.upgradeLevel >= requiredBridgeLevel;
		}
	}

	public RoomData NewRoomData (RoomType type)
	{
		RoomData data = new RoomData { roomType = type };
		// Rooms three cells wide get door placement 1.
		if (type.Size ().x == 3) {
			data.doorPlacement = 1;
		}
		// Build and upgrade dates start from the same timestamp.
		data.buildDate = data.upgradeDate = TitanTime.TitanUtcNow ();
		data.speedupInSeconds = 0;
		data.buildFinished = false;
		data.shipId = shipData.shipId;
		if (type.GetCategory () == RoomCategory.MODULE) {
			data.moduleData = new RoomData.ModuleData ();
		}
		// The room joins the ship immediately, while buildFinished is still false.
		shipData.rooms.Add (data);
		return data;
	}

	public void UpdateShipType ()
	{
		// Find the largest hull that can be used with this bridge level
		ShipType? shipType = null;
		// The strict > below keeps the first enum value among hulls that share the same required
		// level.
		int maxBridgeLevel = Int32.MinValue;
		foreach (ShipType type in Enum.GetValues(typeof(ShipType))) {
			// GetProperties throws if any ShipType has no loaded properties.
			ShipProperties properties = shipPropertiesManager.GetProperties (type);
			if (properties.requiredBridgeLevel <= this.BridgeData.upgradeLevel
				&& properties.requiredBridgeLevel > maxBridgeLevel) 
			{
				shipType = properties.shipType;
				maxBridgeLevel = properties.requiredBridgeLevel;
			}
		}
		if (shipType == null) {
			throw new TitanException ("Couldn't find a ship hull that fit bridge level " + BridgeData.upgradeLevel);
		}
		shipData.shipType = (ShipType)shipType;
	}

	public int GetBridgeLevelForAdditionalRoom(RoomType type) 
	{
		// Checks the level-1 requirement first: if the bridge has not reached it yet, that
		// requirement is the answer.
		int requiredBridgeLevel = roomPropertiesManager.GetRoomUpgradeValues<RoomUpgradeValue>(type, 1).requirement;
		if (requiredBridgeLevel > this.BridgeData.upgradeLevel) {
			return requiredBridgeLevel;
		}
		int ownedRooms = 0;
		for (int i = 0; i < shipData.rooms.Count; i++) {
			if (shipData.rooms [i].roomType == type)
				ownedRooms++;
		}
		RoomProperties properties = roomPropertiesManager.GetRoomProperties (RoomType.BRIDGE);
		// Reads the cached field directly, relying on the BridgeData call above to have filled it.
		// Scans from the current bridge level upward for the first level whose allowance exceeds
		// the rooms owned; -1 means no level allows another room.
		for (int i = this.bridgeData.upgradeLevel; i < properties.upgradeValues.Length; i++) {
			int remainingUpgrades = properties.upgradeValues[i].GetSpecificRoomUpgradeValue<BridgeUpgradeValue>().GetAvailableRoom (type);
			if (remainingUpgrades > ownedRooms) {
				return i;
			}
		}
		return -1;
	}

	public string SerializeData()
	{
		// Uses the shared converters from CommunicationUtils.
		return JsonConvert.SerializeObject(shipData, CommunicationUtils.converters);
	}

	public bool RemoveRoom(RoomData roomData)
	{
		// Returns false when the room is not in the list.
		return shipData.rooms.Remove(roomData);
	}

	public int GetArmoryUpgradeLevel()
	{
		var level = 0;
		for (int i = 0; i < RoomDatas.Count; i++)
		{
			// Only the first armory's level is returned, and 0 when there is none.
			if (RoomDatas[i].roomType == RoomType.ARMORY)
			{
				level = RoomDatas[i].upgradeLevel;
				break;
			}
		}

		return level;
	}

	public UnityEngine.Sprite GetCurrentShipFloater()
	{
		// The sprite comes from the scene's player ship type, not from this controller's data.
		var shipNameForFloater = SceneController.Instance.PlayerShip.ShipController.ShipType.ToString().EnumNameToCamelCase();
		return ResourceLoader.Instance.Load<UnityEngine.Sprite>("WorldMap/Textures/Floater_Ship_" + shipNameForFloater + "_Blue");
	}

	public bool RebuildInProgress()
	{
		if (!ShipData.rebuildStartedAt.HasValue)
		{
			return false;
		}
		
		// Stays true until the elapsed time passes the rebuild duration, including the moment when
		// exactly 0 seconds are left.
		return GetRebuildSecondsLeft() >= 0;
	}

	public int GetRebuildTimeInSeconds()
	{
		// Duration grows with missing bridge health and with the player ship's bridge level:
		// health 50 at level 2 gives 60 * 0.5 * 5 = 150 seconds, and full health gives 0.
		return (int)(60f * (1f - BridgeData.health / 100f) * (SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel * 2 + 1));

	}

	public static int GetRebuildCost()
	{
		var rebuildCost = 0;
		var rooms = SceneController.Instance.PlayerShip.Rooms;
		foreach (var room in rooms)
		{
			// Only ability rooms below full health add to the cost.
			if (!room.data.roomType.IsAbility() || !(room.data.health < 100f))
			{
				continue;
			}
			
			var upgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel];
			// Cost scales with missing health and is truncated: rebuildCost 200 at health 40 gives
			// 0.6 * 200 = 120, and rooms without that key add 0.
			rebuildCost += upgradeValue.roomSpecificValues.ContainsKey("rebuildCost") ? (int) ((1f - (room.data.health / 100f)) * (int)upgradeValue.roomSpecificValues["rebuildCost"]) : 0;
		}

		return rebuildCost;
	}

	public int GetRebuildSecondsLeft()
	{
		if (!ShipData.rebuildStartedAt.HasValue)
		{
			return 0;
		}

		var seconds = 0;
		var serverTime = TitanTime.TitanUtcNow();
		var startedAt = ShipData.rebuildStartedAt.Value.ToUniversalTime();
		// Elapsed time runs from the stored start, converted to UTC, to the game's server-time
		// clock, rounded to whole seconds.
		seconds = UnityEngine.Mathf.RoundToInt((float)serverTime.Subtract(startedAt).TotalSeconds);
		var rebuildTime = GetRebuildTimeInSeconds();
		// Goes negative once the rebuild time has passed.
		var secondsLeft = rebuildTime - seconds;
		
		return secondsLeft;
	}
}
