/*
 * Builds and maintains one room of a ship from a RoomData record: a positioned model, floating UI,
 * icons, and the room's place in the ship grid. NewRoom instantiates the prefab, and Init sets
 * dates, loads one candidate model per door slot with LoadModels, positions the room, then has
 * FitModelToDoorLocation pick and rotate the model for the current door. ToggleDoor cycles door
 * slots until the ship accepts the room, and CheckConsistencyWithServer fetches the server copy
 * and rebuilds the room from it when key fields disagree. Module rooms push stat multipliers into
 * the ModuleBonuses of nearby rooms, and reset them before applying new ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;
using ExtensionMethods;

public class Room : MonoBehaviour
{
	/// <summary>
	/// Shared shader property block for this room's model, created on the first non-destroyed fit
	/// and then reused, so selection and colour settings persist across model swaps.
	/// </summary>
	private MaterialPropertyBlock materialPropertyBlock;

	public RoomData data;

	public Material decalMaterialBlue;
	public Material decalMaterialRed;

	public Material iconMaterialDestroyed;
	public float maxZoomOffset;
	public float minZoomOffset;
	public Material rebuildingParticleMaterial;
	/// <summary>
	/// Polled by CheckConsistencyWithServerInternal, which waits while this is true before fetching
	/// server data.
	/// </summary>
	public bool requestPending;
	public Texture roomTextureBlue;
	public Texture roomTextureRed;
	public GameObject uiFloaterPrefab;
	public Material upgradingParticleMaterial;

	public GameObject warningLightPrefab;
	public GameObject worldFloaterBuildPrefab;
	public GameObject worldFloaterFightPrefab;

	private BuildRoom buildRoom;
	private FightRoom fightRoom;
	private GameObject resourcePile;
	/// <summary>
	/// One prefab per door slot along a wall, filled by LoadModels; FitModelToDoorLocation indexes
	/// it with the door's offset along its wall.
	/// </summary>
	private List<GameObject> roomModels;

	private RectTransform uiFloaterBuildTransform;
	private RectTransform uiFloaterTransform;

	/// <summary>
	/// Rooms this module affected on its last SetModuleBonuses call, kept so ClearModuleBonuses can
	/// reset exactly those rooms.
	/// </summary>
	private List<Room> moduleTouchedRooms = null;
	private ModuleBonuses moduleBonuses = null;

	public GameObject TargetCrosshairPrefab;

	public Ship ParentShip { get; private set; }
	public GameObject UiFloater { get; private set; }
	public GameObject WorldFloaterBuild { get; private set; }
	public GameObject WorldFloaterFight { get; private set; }

	public Transform Icon { get; private set; }
	public GameObject RoomModel { get; private set; }
	public Transform ModelContainer { get; private set; }
	public GameObject TargetCrosshair { get; private set; }

	/// <summary>
	/// Door placement at Init time, written back into data when the server copy is reapplied in
	/// CheckConsistencyWithServerInternal.
	/// </summary>
	public int lastSuccessfulDoorPlacement { get; set; }
	public IntVector2[] lastSuccessfulgridPosition { get; set; }

	/// <summary>
	/// Created on first access, so every room has multipliers of 1 until a module sets them.
	/// </summary>
	public ModuleBonuses ModuleBonuses
	{
		get
		{
			if (moduleBonuses == null)
			{
				moduleBonuses = new ModuleBonuses();
			}
			return moduleBonuses;
		}
	}

	public FightRoom FightRoom
	{
		get { return fightRoom ?? (fightRoom = GetComponent<FightRoom>()); }
	}
	public BuildRoom BuildRoom
	{
		get { return buildRoom ?? (buildRoom = GetComponent<BuildRoom>()); }
	}

	/// <summary>
	/// Looks up the upgrade values for this room type at index data.upgradeLevel, so the level must
	/// be within that type's upgradeValues list.
	/// </summary>
	public UpgradeValue.RoomUpgradeValue UpgradeValue
	{
		get { return RoomPropertiesManager.Instance.GetRoomProperties(data.roomType).upgradeValues[data.upgradeLevel]; }
	}

	/// <summary>
	/// Middle of the room's footprint in world space: position plus half the size on x and z; for
	/// example, a 2x3 room at (4,0,6) gives (5,0,7.5).
	/// </summary>
	public Vector3 Center
	{
		get
		{
			return new Vector3(transform.position.x + data.roomType.Size().x / 2f, transform.position.y,
				transform.position.z + data.roomType.Size().y / 2f);
		}
	}

	/// <summary>
	/// Coroutines started by this room, kept so StopAllRoomCoroutines can stop them together.
	/// </summary>
	private List<Coroutine> coroutines;

	[UsedImplicitly]
	internal void Awake()
	{
		// The "Model" child is the pivot that FitModelToDoorLocation rotates and LoadModels
		// recentres, and the coroutine list must exist before ToggleDoor or
		// CheckConsistencyWithServer run.
		ModelContainer = transform.Find("Model");
		coroutines = new List<Coroutine>();
	}

	public void Init(RoomData roomData, Ship parentShipIn)
	{
		data = roomData;

		ParentShip = parentShipIn;

		// The record holds only elapsed seconds, so absolute dates are rebuilt from the current
		// game clock; for example, 3600 seconds since build puts buildDate one hour before now.
		data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(data.secondsSinceBuild);
		data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(data.secondsSinceUpgrade);

		// Models must be loaded before FitModelToDoorLocation, which indexes roomModels.
		LoadModels();

		transform.position = ParentShip.GetWorldPosition(new IntVector2(data.gridX, data.gridY));

		gameObject.name = string.Format("{0}Room", roomData.roomType);

		// Runs after the position is set, because it places the icon at Center, which depends on
		// transform.position.
		FitModelToDoorLocation();

		if (SceneController.Instance.CurrentScene != Scene.LEVELEDITOR)
		{
			// Existing floaters are destroyed first so a second Init on the same room leaves no
			// orphaned UI behind.
			Destroy(UiFloater);

			UiFloater = Instantiate(uiFloaterPrefab);
			UiFloater.name = "UiFloater(" + data.roomType + ")";
			uiFloaterTransform = UiFloater.GetComponent<RectTransform>();
			CommonUi.Instance.AddUiFloater(UiFloater);

			Destroy(WorldFloaterBuild);
			Destroy(WorldFloaterFight);
			WorldFloaterBuild = Instantiate(worldFloaterBuildPrefab);
			WorldFloaterFight = Instantiate(worldFloaterFightPrefab);
			WorldFloaterBuild.name = "WorldFloaterBuild(" + data.roomType + ")";
			WorldFloaterFight.name = "WorldFloaterFight(" + data.roomType + ")";
			CommonUi.Instance.AddWorldFloater(WorldFloaterBuild);
			CommonUi.Instance.AddWorldFloater(WorldFloaterFight);
			FightRoom.InitFloaters();
			BuildRoom.InitFloaters();

			// The optional "Build" child is the part whose height UpdateFloaterPosition changes
			// with zoom; when it is absent that adjustment is skipped.
			var uiFLoaterBuildOffset = uiFloaterTransform.Find("Build");
			RectTransform rectUiFLoaterBuildOffset = uiFLoaterBuildOffset as RectTransform;
			if (rectUiFLoaterBuildOffset != null)
			{
				uiFloaterBuildTransform = rectUiFLoaterBuildOffset;
			}
		}

		UpdateFloaterPosition(true, true);

		UpdateGridPosition();

		// Recorded as the last known good layout, which is later used when reapplying server data.
		lastSuccessfulDoorPlacement = roomData.doorPlacement;
		lastSuccessfulgridPosition = roomData.GetGridPositions();
	}

	public void UpdateFloaterPosition(bool uiPosition = true, bool worldPosition = true)
	{
		if (UiFloater != null && uiPosition)
		{
			// The viewport point of Center becomes both anchors, so the UI floater follows the
			// room on screen.
			var screenPos = CameraControl.Instance.Camera.WorldToViewportPoint(Center);

			uiFloaterTransform.anchorMin = uiFloaterTransform.anchorMax = screenPos;

			if (uiFloaterBuildTransform != null)
			{
				float value = CameraControl.Instance.GetCurrentZoom();

				var uiPos = uiFloaterTransform.anchoredPosition;
				// Height offset is interpolated by zoom: zoom 0 gives maxZoomOffset and zoom 1
				// gives minZoomOffset; with min 10, max 50 and zoom 0.25 the offset is 10 + 40 ×
				// 0.75 = 40.
				uiPos.y = minZoomOffset + (maxZoomOffset - minZoomOffset) * (1f - value);
				uiFloaterBuildTransform.anchoredPosition = uiPos;
			}
		}

		if (WorldFloaterBuild != null && worldPosition)
		{
			// The two world floaters differ only in z offset (1 against 0.55), so they sit one
			// behind the other above the room.
			WorldFloaterBuild.transform.position = transform.position + new Vector3(0.5f, 1.5f, 1f);
		}

		if (WorldFloaterFight != null && worldPosition)
		{
			WorldFloaterFight.transform.position = transform.position + new Vector3(0.5f, 1.5f, 0.55f);
		}
	}

	/// <summary>
	/// Picks a model folder from the room state and fills roomModels with one prefab per door slot,
	/// then creates the floor icon and crosshair if they are still missing.
	/// </summary>
	private void LoadModels()
	{
		roomModels = new List<GameObject>();

		string roomType;
		string level;

		// Rooms that are destroyed, unfinished, or destroyed in the current fight use generic
		// models at level 00 in place of the typed, levelled model.
		if (data.destroyed || !data.buildFinished || (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
		{
			// "Destroyed" needs a finished build or a fight destruction; a room flagged destroyed
			// before its build finished still shows "Construction".
			if ((data.destroyed && data.buildFinished) || (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed))
			{
				roomType = "Destroyed";
			}
			else
			{
				roomType = "Construction";
			}
			level = "00";
		}
		else
		{
			roomType = data.roomType.ToString().EnumNameToCamelCase();
			level = data.upgradeLevel.ToString("00");
		}

		var doors = data.roomType.GetDoors();

		string subFolderName = string.Format("{0}_{1}x{1}", roomType, doors);
		// The container is moved to the footprint centre, for example (1,y,1) for a two-door room,
		// so rotating it by multiples of 90 degrees keeps the model inside the footprint.
		ModelContainer.localPosition = new Vector3(doors / 2f, ModelContainer.localPosition.y, doors / 2f);

		if (roomType == "Construction")
		{
			for (int potentialDoor = 1; potentialDoor <= doors; potentialDoor++)
			{
				string path = "Rooms/Prefabs/" + subFolderName + "/" + subFolderName;

				if (ResourceLoader.Instance.Exists<GameObject>(path))
				{
					Debug.LogWarning(path);
					roomModels.Add(ResourceLoader.Instance.Load<GameObject>(path));
				}
			}
		}
		else
		{
			for (int potentialDoor = 1; potentialDoor <= doors; potentialDoor++)
			{
				string path;
				// Level 00 is treated as level 1, the lowest number the do-loop below looks up
				// first.
				int levelAsInt = int.Parse(level);
				if (levelAsInt == 0)
				{
					levelAsInt = 1;
				}

				// Searches downward from the current level until a prefab exists; for example, at
				// level 3 with no lvl03 asset it tries lvl02, then lvl01, and throws once the
				// level has passed below zero.
				do
				{
					// Module rooms always use door variant 01 and width-3 rooms always use 02;
					// other rooms use the slot number, so each slot gets its own variant.
					string potentialDoorAsString = data.roomType.GetCategory() == RoomCategory.MODULE ? "01" :
						data.roomType.Size().x == 3 ? "02" : potentialDoor.ToString("00");

					path = string.Format("{0}{1}/{1}_lvl{2}_d{3}_A", "Rooms/Prefabs/", subFolderName,
						levelAsInt.ToString("00"),
						potentialDoorAsString);
					if (levelAsInt < 0)
					{
						throw new TitanException(levelAsInt + " No model found for " + roomType + " at level " + level + ", key : " + path);
					}
					levelAsInt--;
				} while (!ResourceLoader.Instance.Exists<GameObject>(path));
				roomModels.Add(ResourceLoader.Instance.Load<GameObject>(path));
			}
		}

		// load the prefab for ability icons
		if ((Icon == null && data.roomType.IsAbility()) || (Icon == null && data.roomType.GetCategory() == RoomCategory.TURRET))
		{
			string floorIconPath = "Rooms/Prefabs/Room_icons/Room_Icon_" + data.roomType.ToString().ToLower();
			GameObject floorIcon = ResourceLoader.Instance.Load<GameObject>(floorIconPath);
			if (floorIcon != null)
			{
				Icon = Instantiate(floorIcon).transform;
				Icon.SetParent(transform);
				UpdateAbilityIcon();
			}
			else
			{
				Debug.LogWarning("No floor icon found for : " + data.roomType + ", path : " + floorIconPath);
			}
		}

		// add a target crosshair
		if (TargetCrosshair == null && data.roomType.IsAbility() && !ParentShip.isPlayer)
		{
			TargetCrosshair = Instantiate(TargetCrosshairPrefab);
			TargetCrosshair.transform.SetParent(transform);
			TargetCrosshair.transform.localPosition = new Vector3(Center.x, TargetCrosshair.transform.localPosition.y, Center.z);
			TargetCrosshair.SetActive(false);
		}
	}

	public static Room NewRoom(RoomData roomData, Ship parentShip)
	{
		// Instantiates the shared room prefab and initialises it; the prefab must carry a Room
		// component.
		var newRoom = Instantiate(Properties.instance.room);

		Room room = newRoom.GetComponent<Room>();
		room.Init(roomData, parentShip);

		return room;
	}

	/// <summary>
	/// Returns the world centre of each grid cell, row-major by x; in a 2x3 room, cell (1,2) lands
	/// at index 1 × 3 + 2 = 5 with offset (1.5, 0, 2.5).
	/// </summary>
	public Vector3[] GetWorldPositions()
	{
		var size = data.roomType.Size();

		Vector3[] positions = new Vector3[size.x * size.y];

		for (int x = 0; x < size.x; ++x)
		{
			for (int y = 0; y < size.y; ++y)
			{
				positions[x * size.y + y] = transform.position + new Vector3(0.5f, 0, 0.5f) + new Vector3(x, 0, y);
			}
		}

		return positions;
	}

	/// <summary>
	/// Chooses the door-slot model and the container rotation from the door's wall and its offset
	/// along that wall, then reapplies material, warning lights, icon, selection and resource piles
	/// to the new model.
	/// </summary>
	public void FitModelToDoorLocation()
	{
		Direction doorRelative = data.GetDoorWall();

		IntVector2 doorAbsolute = data.GetDoorPositionInGrid();

		int rotation = 0;
		int modelIndex = 0;

		int doorPositionRelativeX = doorAbsolute.x - data.gridX;
		int doorPositionRelativeY = doorAbsolute.y - data.gridY;

		// Each case counts the offset clockwise from that wall's start: on a 2x2 room at grid
		// (4,6) with an east door at y 6, the relative y is 0 and the index is 2 − 0 − 1 = 1.
		switch (doorRelative)
		{
			case Direction.N:
				rotation = 0;
				modelIndex = doorPositionRelativeX;
				break;

			case Direction.E:
				rotation = 90;
				modelIndex = data.roomType.Size().y - doorPositionRelativeY - 1;
				break;

			case Direction.S:
				rotation = 180;
				modelIndex = data.roomType.Size().x - doorPositionRelativeX - 1;
				break;

			case Direction.W:
				rotation = 270;
				modelIndex = doorPositionRelativeY;
				break;
		}

		if (RoomModel != null)
		{
			// The previous model goes back to the pool before a new one is taken, so a refit never
			// keeps two models under the container.
			ObjectPoolManager.Instance.Reset(RoomModel);
		}

		// set room model
		RoomModel = ObjectPoolManager.Instance.Get(roomModels[modelIndex]);
		RoomModel.transform.parent = ModelContainer;
		RoomModel.transform.localPosition = Vector3.zero;
		RoomModel.transform.localRotation = Quaternion.identity;

		// initialize the new room
		if (RoomModel.GetComponent<Construction>() != null)
		{
			RoomModel.GetComponent<Construction>().Init(this);
		}

		// During a fight the live fight state decides destruction; in other scenes the stored flag
		// does.
		bool currentRoomIsDestroyed = SceneController.Instance.CurrentScene == Scene.FIGHT ?
			FightRoom.IsDestroyed : data.destroyed;

		// Only the first renderer, including inactive ones, receives the property block.
		var rend = RoomModel.GetComponentsInChildren<Renderer>(true)[0];
		if (!currentRoomIsDestroyed)
		{
			if (materialPropertyBlock == null)
			{
				materialPropertyBlock = new MaterialPropertyBlock();

				materialPropertyBlock.SetTexture("_MainTex", roomTextureBlue);
				materialPropertyBlock.SetFloat("_SelectionSpeed", Properties.instance.roomFlashing.selectionSpeed);
				materialPropertyBlock.SetFloat("_SelectionFlash", 0f);

				materialPropertyBlock.SetFloat("_EmpSpeed", Properties.instance.roomFlashing.empSpeed);
				materialPropertyBlock.SetColor("_EmpColor", Properties.instance.roomFlashing.empColor);
				materialPropertyBlock.SetFloat("_ModuleSpeed", Properties.instance.roomFlashing.moduleSpeed);
				materialPropertyBlock.SetColor("_ModuleColor", Properties.instance.roomFlashing.moduleColor);

				materialPropertyBlock.SetFloat("_ModuleFlash", 0f);
			}

			// Blue textures mark the player's own ship or a friend being scouted; any other ship
			// is red.
			bool isFriendly = ParentShip.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
			materialPropertyBlock.SetTexture("_MainTex", isFriendly ? roomTextureBlue : roomTextureRed);

			rend.SetPropertyBlock(materialPropertyBlock);
		}

		ModelContainer.localRotation = Quaternion.Euler(0f, rotation, 0f);

		var warningLights = RoomModel.transform.Find("Ability_room_warning_Lights");
		if (warningLights != null)
		{
			warningLights.gameObject.SetActive(false);
			// Points that already hold a child are skipped, so refitting the same model does not
			// stack extra lights.
			for (int i = 0; i < warningLights.childCount; i++)
			{
				var warningLightPoint = warningLights.GetChild(i);
				if (warningLightPoint.childCount != 0)
				{
					continue;
				}
				var warningLight = ObjectPoolManager.Instance.Get(warningLightPrefab);
				warningLight.transform.SetParent(warningLightPoint);
				warningLight.transform.localPosition = Vector3.zero;
				warningLight.transform.localRotation = Quaternion.identity;
				warningLight.SetActive(true);
			}
		}

		if (Icon != null)
		{
			Icon.position = Center;
			Icon.localRotation = Quaternion.Euler(Vector3.zero);
			// The icon is raised slightly above the floor so it draws over the room model.
			Icon.localPosition += Vector3.up * 0.12f;
		}

		ApplySelectedEffect(BuildRoom.Selected);

		// Storage rooms get their pile after the model is fitted, because UpdateResourcePiles
		// parents the pile to RoomModel.
		if (data.roomType == RoomType.TITANIUM_STORAGE || data.roomType == RoomType.URANIUM_STORAGE || data.roomType == RoomType.VAULT)
		{
			UpdateResourcePiles();
		}
	}

	/// <summary>
	/// Derives grid coordinates from the current world position, writes them into data, and moves
	/// the room's cells in the ship's occupancy from the old set to the new set.
	/// </summary>
	public void UpdateGridPosition()
	{
		var prevPos = data.GetGridPositions();

		IntVector2 newGridPosition = ParentShip.GetGridPosition(transform.position);

		data.gridX = newGridPosition.x;
		data.gridY = newGridPosition.y;

		var newPos = data.GetGridPositions();

		ParentShip.UpdateRoomPositions(this, prevPos, newPos);

		// this make sure that the player ship is refreshed correctly
		if (SceneController.Instance.CurrentScene == Scene.BUILD)
		{
			var heroes = SceneController.Instance.PlayerShip.BuildShip.crewHeroes;
			foreach (var crewHero in heroes)
			{
				crewHero.RepositionHeroInAbilityRoom();
				crewHero.UpdateHeroFloaterPosition(true);
			}
		}
	}

	/// <summary>
	/// Keeps the current door when the ship accepts the room as placed; otherwise cycles doors and
	/// returns whether a valid placement was found.
	/// </summary>
	public bool ToggleDoorIfNecessary(bool saveToogleOnServer)
	{
		if (!ParentShip.ValidateSingleRoom(this))
		{
			return ToggleDoor(saveToogleOnServer);
		}
		return true;
	}

	/// <summary>
	/// Tries door slots in turn until the ship validates the room, returning false and restoring
	/// the old slot when every attempt fails.
	/// </summary>
	public bool ToggleDoor(bool saveToogleOnServer)
	{
		bool valid;

		int oldDoorPlacement = data.doorPlacement;
		int loopSecurity = 0;
		var size = data.roomType.Size();
		do
		{
			// 3x3 rooms don't have N/E/S/W options
			if (size.x == 3)
			{
				// Width-3 rooms jump to the middle slot of the next wall: with a perimeter of 12,
				// placement 1 goes to 4, then 7, then 10, then 13 % 12 = 1.
				data.doorPlacement = (data.doorPlacement / 3 * 3 + 4) % (2 * (size.x + size.y));
			}
			else
			{
				// Other sizes step one slot at a time around the perimeter; a 2x2 room has 8
				// slots, so 7 wraps to 0.
				data.doorPlacement = (data.doorPlacement + 1) % (2 * (size.x + size.y));
			}

			valid = ParentShip.ValidateSingleRoom(this);

			// ships are connectd sometimes, which impact the validity of several other rooms
			if (valid && data.roomType == RoomType.BRIDGE)
			{
				valid = ParentShip.ValidateAllRooms(true, false, saveToogleOnServer);
			}

			loopSecurity++;

			// Caps the attempts at the perimeter length, 8 for a 2x2 room, so a room with no valid
			// door cannot loop forever.
			if (loopSecurity > (size.x + size.y) * 2)
			{
				data.doorPlacement = oldDoorPlacement;

				return false;
			}
		} while (!valid);

		// When the search ends where it started, nothing is saved and the model is not refitted.
		if (oldDoorPlacement == data.doorPlacement)
		{
			return true;
		}

		if (saveToogleOnServer)
		{
			// The server move is sent in the level editor, or when this room is not the one
			// currently held in build-room mode; in the other case the move is left to that mode.
			if ((SceneController.Instance.CurrentScene == Scene.LEVELEDITOR)
				|| !(BuildUi.Instance.WorldInput.BuildRoomMode && BuildUi.Instance.WorldInput.Selected == this.BuildRoom))
			{
				coroutines.Add(StartCoroutine(ParentShip.MoveRoomNetwork(this)));
			}
		}

		FitModelToDoorLocation();

		return true;
	}

	/// <summary>
	/// Reloads the model set and refits it; both steps are needed because a refit alone reuses the
	/// old roomModels.
	/// </summary>
	public void UpdateModel()
	{
		LoadModels();
		FitModelToDoorLocation();
	}

	public void UpdateAbilityIcon()
	{
		if (Icon == null)
		{
			return;
		}
		// Destroyed rooms, whether by stored flag or in the fight, show the shared destroyed
		// material; other rooms load a material named after their type.
		var rend = Icon.GetComponentsInChildren<Renderer>(true)[0];

		Material mat;
		if (data.destroyed || FightRoom.IsDestroyed)
		{
			mat = iconMaterialDestroyed;
		}
		else
		{
			mat = ResourceLoader.Instance.Load<Material>("Rooms/Materials/Room_Icon_" + data.roomType.ToString().EnumNameToCamelCase());
		}

		rend.sharedMaterial = mat;

		Icon.position = Center;
		Icon.localRotation = Quaternion.Euler(Vector3.zero);
		Icon.localPosition += Vector3.up * 0.12f;
	}

	public void StopAllRoomCoroutines()
	{
		foreach (var coroutine in coroutines)
		{
			StopCoroutine(coroutine);
		}
		coroutines.Clear();
	}

	[UsedImplicitly]
	internal void OnDestroy()
	{
		// Nothing is cleaned up while the application quits or reloads.
		if (SceneController.ApplicationQuittingOrReloading)
		{
			return;
		}

		// Passing null as the new positions takes this room's cells out of the ship grid.
		ParentShip.UpdateRoomPositions(this, data.GetGridPositions(), null);

		Destroy(UiFloater);

		Destroy(WorldFloaterBuild);
		Destroy(WorldFloaterFight);

		// don't destroy! this gets reused with the hangar room!
		ObjectPoolManager.Instance.Reset(RoomModel);
		ObjectPoolManager.Instance.Reset(resourcePile);
	}

	/// <summary>
	/// Toggles the selection flash on the model while keeping other properties already set on the
	/// renderer, such as module flash.
	/// </summary>
	public void ApplySelectedEffect(bool selected)
	{
		bool currentRoomIsDestroyed = SceneController.Instance.CurrentScene == Scene.FIGHT ?
			FightRoom.IsDestroyed : data.destroyed;

		if (currentRoomIsDestroyed)
		{
			return;
		}

		var rend = RoomModel.GetComponentsInChildren<Renderer>(true)[0];
		// Reading the renderer's current block first keeps values set elsewhere, such as by
		// SetModuleBonuses.
		rend.GetPropertyBlock(materialPropertyBlock);
		materialPropertyBlock.SetFloat("_SelectionFlash", selected ? 1 : 0);

		bool isFriendly = ParentShip.isPlayer || (SceneController.Instance.CurrentScene == Scene.SCOUT && SceneController.Instance.IsScoutingFriend);
		materialPropertyBlock.SetTexture("_MainTex", isFriendly ? roomTextureBlue : roomTextureRed);

		rend.SetPropertyBlock(materialPropertyBlock);
	}

	public void CheckConsistencyWithServer()
	{
		// Started on this room, and recorded so
		// StopAllRoomCoroutines can reach it.
		coroutines.Add(StartCoroutine(CheckConsistencyWithServerInternal()));
	}

	/// <summary>
	/// Waits until the room has a server id and no request is pending, fetches the server copy, and
	/// rebuilds the room from it when key fields differ.
	/// </summary>
	private IEnumerator CheckConsistencyWithServerInternal()
	{
		// wait for the ship data synchro (or ongoing room updates)
		float startTime = Time.time;
		bool tookToLong = false;
		while (string.IsNullOrEmpty(data.roomId) || requestPending)
		{
			// After 5 seconds of waiting a loading wheel is shown once, and it is hidden again
			// when the wait ends.
			if (!tookToLong && (Time.time - startTime) > 5f)
			{
				// taking too long to make sure the rooms are all synchronised : show a loading wheel.
				tookToLong = true;
				CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
			}
			yield return new WaitForSeconds(0.1f);
		}
		if (tookToLong)
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
		}

		IntVector2[] oldPositions = data.GetGridPositions();
		RoomData oldRoomData = data;

		// get the room data on the server
		string url = string.Format(Properties.instance.urls.client.rooms.getRoom, data.roomId);

		TitanWWW www = new TitanWWW(url, null, false);

		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www, false));

		// A failed request shows a localised message and then throws, which ends this coroutine.
		if (!www.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_Room_Info"));
			throw new TitanException("Failed to load room data " + data, www.answer.statusCode);
		}

		// moduleData is copied over from the client copy so it is never counted as a mismatch.
		RoomData serverData = JsonConvert.DeserializeObject<RoomData>(www.answer.text);
		
		// the server doesn't take care of module save data, take this client only data into account.
		serverData.moduleData = data.moduleData;

		// compare, to see if client data is consistent with server's one.
		
		if (serverData.buildFinished != data.buildFinished
			|| serverData.destroyed != data.destroyed
			|| serverData.upgradeLevel != data.upgradeLevel
			|| serverData.health - data.health >= 0.001f
			|| serverData.gridX != data.gridX
			|| serverData.gridY != data.gridY)
		{
			// if not, reload the whole ship
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));

			// The message lists every public field as client value, then server value, for
			// logging.
			string message = "Server and client disagree on " + data;
			message += "\nCLIENT - SERVER\n";

			var Fields = typeof(RoomData).GetFields();
			foreach (var fieldInfo in Fields)
			{
				message += fieldInfo.Name + " : " + fieldInfo.GetValue(data) + " - " + fieldInfo.GetValue(serverData) + "\n";
			}

			// From here the server record replaces the client one and each derived piece is
			// rebuilt: model, icon, position, grid cells, the ship's record list, floaters,
			// corridors and the build menus.
			data = serverData;
			
			// set the building time and upgrade time
			data.buildDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(serverData.secondsSinceBuild);
			data.upgradeDate = TitanTime.TitanUtcNow() - TimeSpan.FromSeconds(serverData.secondsSinceUpgrade);
			
			// reset current positions
			ParentShip.Rooms = null;

			// message, just because
			Debug.LogWarning(message);

			// re-apply model data
			UpdateModel();
			UpdateAbilityIcon();

			// re-apply position
			transform.position = ParentShip.GetWorldPosition(new IntVector2(data.gridX, data.gridY));

			// restore the last valid door placement
			data.doorPlacement = lastSuccessfulDoorPlacement;

			// re-add to grid
			ParentShip.UpdateRoomPositions(this, oldPositions, data.GetGridPositions());

			// replace RoomDatas
			ParentShip.ShipController.RoomDatas.Remove(oldRoomData);
			ParentShip.ShipController.RoomDatas.Add(data);

			// reset heroes position
			SceneController.Instance.PlayerShip.SnapRoomInsideShip(this);

			// reset floater positions
			UpdateFloaterPosition(true, true);

			// check corridors
			ParentShip.CorridorPathfinder.MustUpdate();
			ParentShip.UpdateCorridors(false);

			// update build and edit menus
			if (SceneController.Instance.CurrentScene == Scene.BUILD)
			{
				buildRoom.UpdateUpgradeFloater();
				BuildUi.Instance.WorldInput.UpdateRoomInfoText();
				EditRoomPanel.Instance.UpdateButtons();
			}

			// bridge upgrade may have changed, that means a major rebuild of build menu and game
			if (data.roomType == RoomType.BRIDGE)
			{
				BuildMenu.Instance.UpdateBuildNotifications();
				ParentShip.CheckShipUpgrade();
			}

			EditRoomPanel.Instance.UpdateButtons();
		}
	}

	/// <summary>
	/// Shows a pile prefab whose fill step reflects how full the player's storage is; only titanium
	/// storage, uranium storage and vault rooms have one.
	/// </summary>
	public void UpdateResourcePiles()
	{
		if (data.roomType != RoomType.TITANIUM_STORAGE && data.roomType != RoomType.URANIUM_STORAGE && data.roomType != RoomType.VAULT)
		{
			return;
		}

		// The old pile is always returned to the pool first, so destroyed or empty rooms end with
		// no pile.
		ObjectPoolManager.Instance.Reset(resourcePile);

		// if it's destroyed or not finished it shows nothing
		bool currentRoomIsDestroyed = SceneController.Instance.CurrentScene == Scene.FIGHT ?
			FightRoom.IsDestroyed : data.destroyed;
		if (!data.buildFinished || data.destroyed || currentRoomIsDestroyed)
		{
			return;
		}

		float percentage;

		if (ParentShip.isPlayer)
		{
			switch (data.roomType)
			{
				case RoomType.TITANIUM_STORAGE:
					// Holds the empty fraction: 1 − clamp01(stored / total capacity); 30% full
					// gives 0.7.
					percentage = (float)PlayerDataManager.Instance.Titanium
						/ ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
					percentage = 1f - Mathf.Clamp01(percentage);
					break;
				case RoomType.URANIUM_STORAGE:
					percentage = (float)PlayerDataManager.Instance.Uranium
						/ ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
					percentage = 1f - Mathf.Clamp01(percentage);
					break;
				case RoomType.VAULT:
					percentage = (float)PlayerDataManager.Instance.Coins
						/ ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT);
					percentage = 1f - Mathf.Clamp01(percentage);
					break;
				default:
					throw new TitanException("Unknown storage room :" + data.roomType);
			}
		}
		else
		{
			// Rooms on other ships always show the full pile, step 0.
			percentage = 0f;
		}

		// Divides into five steps: an empty fraction of 0.7 gives step 3, and a full store gives
		// step 0.
		int percentageStep = Mathf.FloorToInt(percentage * 5f);
		if (percentageStep == 5)
		{
			// display nothing if storage is empty
			return;
		}

		string roomType;
		switch (data.roomType)
		{
			case RoomType.TITANIUM_STORAGE:
				roomType = "Rooms/Prefabs/TitaniumStorage_2x2/Storage_Titanium";
				break;
			case RoomType.URANIUM_STORAGE:
				roomType = "Rooms/Prefabs/UraniumStorage_2x2/Storage_Uranium";
				break;
			case RoomType.VAULT:
				roomType = "Rooms/Prefabs/Vault_2x2/Vault_Coins";
				break;
			default:
				throw new TitanException("Unknown storage room :" + data.roomType);
		}

		// Steps 0 to 4 become suffixes A to E; step 3, for example, loads the "_D" variant.
		string path = string.Format("{0}_{1}", roomType, (char)(65 + percentageStep));

		var model = ResourceLoader.Instance.Load<GameObject>(path);

		var newResourcePile = ObjectPoolManager.Instance.Get(model);
		// The pile is a child of the current model, so the next model swap must call this again.
		newResourcePile.transform.parent = RoomModel.transform;
		newResourcePile.transform.localPosition = Vector3.zero;
		newResourcePile.transform.localRotation = Quaternion.identity;
		newResourcePile.transform.localScale = Vector3.one;

		resourcePile = newResourcePile;
	}

	/// <summary>
	/// Resets to 1 the single stat this module type controls on each room it touched before, and
	/// turns off their module flash; any other module type throws.
	/// </summary>
	public void ClearModuleBonuses()
	{
		// A local block, filled from each renderer before writing, so other properties on those
		// renderers are kept.
		MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();

		if (moduleTouchedRooms != null)
		{
			for (int i = 0; i < moduleTouchedRooms.Count; i++)
			{
				// update effect
				var rend = moduleTouchedRooms[i].RoomModel.GetComponentsInChildren<Renderer>(true)[0];
				rend.GetPropertyBlock(materialPropertyBlock);

				materialPropertyBlock.SetFloat("_ModuleFlash", 0f);

				rend.SetPropertyBlock(materialPropertyBlock);

				// update stats
				ModuleBonuses modBonuses = moduleTouchedRooms[i].ModuleBonuses;
				switch (data.roomType)
				{
					case RoomType.MODULE_CHANCE_ENFORCER:
						modBonuses.critChance = 1f;
						break;
					case RoomType.MODULE_DAMAGE_AMPLIFIER:
						modBonuses.damage = 1f;
						break;
					case RoomType.MODULE_DEFENCE_REINFORCER:
						modBonuses.hp = 1f;
						break;
					case RoomType.MODULE_SHIELD_EXTENDER:
						modBonuses.shield = 1f;
						break;
					case RoomType.MODULE_TIME_ACCELERATOR:
						modBonuses.cooldown = 1f;
						break;
					case RoomType.MODULE_RESOURCE_MULTIPLIER:
						modBonuses.production = 1f;
						break;
					default:
						throw new TitanException("Unknown room type to set module bonuses from : " + data);
				}
				moduleTouchedRooms[i].FightRoom.UpdateExternalInfluence();
			}
		}
	}

	/// <summary>
	/// Clears the old effect, then gives every room within the module radius a multiplier of 1 +
	/// bonusFactor × stardust factor for this module's stat, plus the module flash colour.
	/// </summary>
	public void SetModuleBonuses()
	{
		MaterialPropertyBlock materialPropertyBlock = new MaterialPropertyBlock();

		// reset the bonuses that this module module must have given before
		ClearModuleBonuses();

		// Only finished modules with module data apply a bonus; otherwise they stay cleared.
		if (data.buildFinished && data.moduleData != null)
		{
			moduleTouchedRooms = Utils.GetRoomsTouchedByAOE(ParentShip, Center, GameSettingsManager.Instance.GameSettings.moduleSettings.moduleRadius);

			bool hasStardust = data.moduleData.stardustExpirationDate.ToUniversalTime() > TitanTime.TitanUtcNow();
			float bonusMultiplier = hasStardust ? GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor : 1f;

			// Worked case: a factor of 0.2 with an active stardust factor of 2 gives 1.4, and
			// without stardust gives 1.2; a module destroyed in a fight gives 1.
			float newBonus = 1f + data.moduleData.moduleBonusFactor * bonusMultiplier;
			if (SceneController.Instance.CurrentScene == Scene.FIGHT && FightRoom.IsDestroyed)
			{
				newBonus = 1f;
			}
			for (int i = 0; i < moduleTouchedRooms.Count; i++)
			{
				// update effect
				var rend = moduleTouchedRooms[i].RoomModel.GetComponentsInChildren<Renderer>(true)[0];
				rend.GetPropertyBlock(materialPropertyBlock);

				materialPropertyBlock.SetFloat("_ModuleFlash", 1f);
				Color moduleColor = hasStardust ? Properties.instance.roomFlashing.moduleStardustColor : Properties.instance.roomFlashing.moduleColor;
				materialPropertyBlock.SetColor("_ModuleColor", moduleColor);

				rend.SetPropertyBlock(materialPropertyBlock);

				// update stats
				ModuleBonuses modBonuses = moduleTouchedRooms[i].ModuleBonuses;
				switch (data.roomType)
				{
					case RoomType.MODULE_CHANCE_ENFORCER:
						modBonuses.critChance = newBonus;
						break;
					case RoomType.MODULE_DAMAGE_AMPLIFIER:
						modBonuses.damage = newBonus;
						break;
					case RoomType.MODULE_DEFENCE_REINFORCER:
						modBonuses.hp = newBonus;
						break;
					case RoomType.MODULE_SHIELD_EXTENDER:
						modBonuses.shield = newBonus;
						break;
					case RoomType.MODULE_TIME_ACCELERATOR:
						modBonuses.cooldown = newBonus;
						break;
					case RoomType.MODULE_RESOURCE_MULTIPLIER:
						modBonuses.production = newBonus;
						break;
					default:
						throw new TitanException("Unknown room type to set module bonuses from : " + data);
				}
				moduleTouchedRooms[i].FightRoom.UpdateExternalInfluence();
			}
		}
	}

	private void OnDisable()
	{
		FightRoom.ShowHealthBar(false);
	}
}

/// <summary>
/// Per-room stat multipliers written by module rooms; 1 means unchanged, and each field belongs to
/// one module type.
/// </summary>
[System.Serializable]
public class ModuleBonuses
{
	public float damage;
	public float shield;
	public float hp;
	public float critChance;
	public float cooldown;
	public float production;

	public ModuleBonuses()
	{
		damage = 1f;
		shield = 1f;
		hp = 1f;
		critChance = 1f;
		cooldown = 1f;
		production = 1f;
	}
}
