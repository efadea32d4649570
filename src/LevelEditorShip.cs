/*
 * Lets a level editor change the rooms and heroes of the Ship on the same GameObject, repair
 * invalid room layouts and send the result to the server. Edits touch both the scene objects and
 * the data held by Ship.ShipController. Convert tries stronger repairs in turn: a door-placement
 * patch for rooms three cells wide, then refitting only invalid rooms, then rebuilding every
 * non-bridge room. The FixType it returns names the stage that worked.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

public class LevelEditorShip : MonoBehaviour
{
	public Ship Ship { get; private set; }

	private void Awake()
	{
		// Every other method goes through this reference, so Awake must have run before any editor
		// call.
		Ship = GetComponent<Ship>();
	}

	public void BuildNewRoom(RoomType type)
	{
		var data = Ship.ShipController.NewRoomData(type);
		data.destroyed = false;
		data.buildFinished = true;
		data.upgradeLevel = 1;
		data.roomId = string.Empty;

		var newRoom = Ship.BuildNewRoom(data);

		// The room is placed before UpdateCorridors, so the corridors take the new room into
		// account.
		Ship.FitRoomInShip(newRoom, true);

		Ship.UpdateCorridors(false);
	}

	public void RemoveRoom(Room room)
	{
		Ship.Rooms = null;
		Ship.ShipController.RemoveRoom(room.data);
		// DestroyImmediate removes the object at once, so the UpdateCorridors call below no longer
		// sees the room.
		DestroyImmediate(room.gameObject);
		Ship.UpdateCorridors(false);
	}

	public LevelEditorUi.FixType Convert()
	{
		//patch door placements (not working before, so we have to convert them)
		var triedRoomConvert = false;

		foreach (var room in Ship.Rooms)
		{
			// Only rooms three cells wide have their door placement checked.
			if(RoomTypeExtensions.Size(room.data.roomType).x != 3)
				continue;

			switch ((DoorPlacement)room.data.doorPlacement)
			{
				case DoorPlacement.BOTTOM_LEFT:
				case DoorPlacement.BOTTOM_MIDDLE:
				case DoorPlacement.BOTTOM_RIGHT:
				case DoorPlacement.NONE:
					break;
				// Any door placement outside the bottom row or NONE is forced to BOTTOM_LEFT, and
				// the flag is set so a layout that then validates reports ROTATED rather
				// than NONE.
				default:
					triedRoomConvert = true;
					room.data.doorPlacement = (int)DoorPlacement.BOTTOM_LEFT;
					room.ToggleDoor(false);
					break;
			}
		}

		// If the whole layout is valid after the door patch, no room is moved.
		if (Ship.ValidateAllRooms(true, true, false))
			return triedRoomConvert?LevelEditorUi.FixType.ROTATED:LevelEditorUi.FixType.NONE;

		foreach (var room in Ship.Rooms)
		{
			// On SCOUT ships the bridge and uranium reactor are put back at fixed grid cells
			// before the per-room fitting runs.
			if (Ship.ShipController.ShipData.shipType == ShipType.SCOUT && room.data.roomType == RoomType.BRIDGE)
			{
				room.data.gridX = 16;
				room.data.gridY = 13;
				room.Init(room.data, Ship);
			}

			if (Ship.ShipController.ShipData.shipType == ShipType.SCOUT && room.data.roomType == RoomType.URANIUM_REACTOR)
			{
				room.data.gridX = 16;
				room.data.gridY = 16;
				room.Init(room.data, Ship);
			}
		}

		var easy = FixInvalidRooms();

		if (easy)
		{
			// Reloading from ShipData rebuilds the scene from the repaired data.
			Ship.LoadFromData(Ship.ShipController.ShipData);
			return LevelEditorUi.FixType.EASY;
		}

		var hard = ReplaceAllRooms();

		if (hard)
		{
			Ship.LoadFromData(Ship.ShipController.ShipData);
			return LevelEditorUi.FixType.HARD;
		}

		// When this is reached, rooms moved by FixInvalidRooms or rebuilt by ReplaceAllRooms stay
		// as they are.
		return LevelEditorUi.FixType.FAILED;
	}

	private bool FixInvalidRooms()
	{
		// The bridge is checked and fitted first, so the other rooms are fitted around it.
		var bridge = Ship.Bridge;

		if (!Ship.ValidateSingleRoom(bridge) && !Ship.FitRoomInShip(bridge, false))
			return false;

		foreach (var room in Ship.Rooms)
		{
			if (room.data.roomType == RoomType.BRIDGE)
				continue;

			if (Ship.ValidateSingleRoom(room))
				continue;

			// Stops at the first room that cannot be fitted, and keeps the moves already made.
			if (!Ship.FitRoomInShip(room, false))
				return false;
		}

		return true;
	}

	private bool ReplaceAllRooms()
	{
		// These are the same four placements that Convert's switch keeps.
		var validDoorPlacments = new List<DoorPlacement>{ DoorPlacement.BOTTOM_LEFT, DoorPlacement.BOTTOM_MIDDLE, DoorPlacement.BOTTOM_RIGHT, DoorPlacement.NONE};
		var otherRoomDatas = new List<RoomData>();
		var singleSizedRoomDatas = new List<RoomData>();

		foreach (var room in Ship.Rooms)
		{
			if (room.data.roomType != RoomType.BRIDGE)
			{
				if (RoomTypeExtensions.Size(room.data.roomType).x == 3)
				{
					if(!validDoorPlacments.Contains((DoorPlacement)room.data.doorPlacement))
						room.data.doorPlacement = (int)DoorPlacement.BOTTOM_LEFT;

					otherRoomDatas.Add(room.data);
				}
				else
				{
					singleSizedRoomDatas.Add(room.data);
				}

				// Every room except the bridge loses its data entry and its GameObject. The bridge
				// stays and moves to cell 16,16, not to the 16,13 that Convert uses for SCOUT
				// bridges.
				Ship.ShipController.ShipData.rooms.Remove(room.data);
				DestroyImmediate(room.gameObject);
			}
			else
			{
				//patch door placements (not working before, so we have to convert them)
				if (!validDoorPlacments.Contains((DoorPlacement)room.data.doorPlacement))
					room.data.doorPlacement = (int)DoorPlacement.BOTTOM_LEFT;

				room.data.gridX = 16;
				room.data.gridY = 16;
				room.Init(room.data, Ship);
			}
		}

		Ship.Rooms = null;

		// Rooms three cells wide are rebuilt and fitted before rooms of all other widths. The
		// first room that does not fit ends the rebuild with false.
		foreach (var roomData in otherRoomDatas)
		{
			// Each room is rebuilt from a copy of its saved data.
			var newRoomData = new RoomData(roomData);
			Ship.ShipController.RoomDatas.Add(newRoomData);
			var room = Ship.BuildNewRoom(newRoomData);

			if (!Ship.FitRoomInShip(room, false))
			{
				return false;
			}
		}

		foreach (var roomData in singleSizedRoomDatas)
		{
			var newRoomData = new RoomData(roomData);
			Ship.ShipController.RoomDatas.Add(newRoomData);
			var room = Ship.BuildNewRoom(newRoomData);

			if (!Ship.FitRoomInShip(room, false))
			{
				return false;
			}
		}

		return true;
	}

	public void AddHero(Hero hero)
	{
		// The copy starts at one star and gets an id from the game time. For example, at Time.time
		// 12.5 the id is "NEW_HERO_12.5".
		var newHeroData = new Hero.HeroData(hero.data) {currentStars = 1, heroId = "NEW_HERO_" + Time.time};
		var newHero = new Hero(newHeroData, Ship);

		Ship.AddActiveHero(newHero);

		// The array is replaced by a new one that has the new entry at the end.
		var heroDatas = new List<Hero.HeroData>(Ship.ShipController.ShipData.activeHeroes) {newHeroData};

		Ship.ShipController.ShipData.activeHeroes = heroDatas.ToArray(); 
	}

	public void RemoveCommander(Hero hero)
	{
		Ship.GetActiveHeroes().Remove(hero);

		var heroDatas = new List<Hero.HeroData>(Ship.ShipController.ShipData.activeHeroes);

		// Only the first data entry whose id matches is removed.
		foreach (var heroData in heroDatas)
		{
			if (heroData.heroId == hero.GetHeroId())
			{
				heroDatas.Remove(heroData);

				break;
			}
		}

		Ship.ShipController.ShipData.activeHeroes = heroDatas.ToArray();
	}

	public void SaveNetwork()
	{
		var url = Properties.instance.urls.admin.updateShip;
		var request = new TitanWWW(url, Ship.ShipController.ShipData, false, false, string.Empty);
		CommunicationUtils.WaitForAdminRequest(request, 0);

		// On success, the ship data sent back by the server replaces the loaded ship. On failure,
		// only an error is logged, and the local data stays unchanged.
		if (request.answer.isSuccess)
		{
			var json = request.answer.text;
			var shipData = JsonConvert.DeserializeObject<ShipData>(json);

			Ship.LoadFromData(shipData);
		}
		else
		{
			Debug.LogErrorFormat("saving ship failed. (shipId:{0},response:{1})",Ship.ShipController.ShipData.shipId,request.answer.text);
		}
	}
}
