/*
 * Runs the player's ship in the build scene. It places the ship, spawns crew heroes and patrol
 * guards, and lets the player collect resources from cargo containers and production rooms. It
 * also force-finishes room upgrades with premium currency and colours the placement grid.
 * Collecting and finishing change local state first (currencies, room resources, floaters,
 * effects) and then start a coroutine that sends the request to the server; on success the
 * server's totals overwrite the local ones, and on failure a full resync starts and the coroutine
 * throws. Awake must run before anything else, and Init or SetupBuildGrid must run before the crew
 * and grid methods that use what they create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using Random = UnityEngine.Random;

public class BuildShip : MonoBehaviour
{
	/// <summary>
	/// Maps each occupied ship cell, keyed (y, x) row first, to the first renderer of its grid
	/// tile. SetupBuildGrid fills it, and ColorBuildGrid and CleanBuildGrid read it, so those two
	/// need SetupBuildGrid to have run first.
	/// </summary>
	private Dictionary<IntVector2, Renderer> buildTiles;
	/// <summary>
	/// The three cargo containers are found by scene object name in Init. UpdateCargo skips any
	/// that are still null, so calling it before Init does nothing.
	/// </summary>
	private Cargo cargoCoins;
	private Cargo cargoTitanium;
	private Cargo cargoUranium;
	private CrewPathfinder crewPathfinder;
	private CrewManager crewManager;
	public List<CrewHero> crewHeroes;
	private List<CrewPatroller> crewPatrollers;
	/// <summary>
	/// Cycles 1, 2, 3 and back to 1 as patrollers are added, and Init resets it to 1 on every call.
	/// </summary>
	private int patrollerIndex;
	/// <summary>
	/// Keeps Init from adding the bridge-level guards again when it runs a second time.
	/// </summary>
	private bool crewPatrollersInitialised;
	public Material buildGridBlankMaterial;
	public Material buildGridInvalidMaterial;
	public GameObject buildGridTilePrefab;
	public Material buildGridValidMaterial;
	public GameObject coinCollectEffectPrefab;
	public GameObject titaniumCollectEffectPrefab;
	public GameObject uraniumCollectEffectPrefab;
	public Color coinCollectionTextColor;
	public Color titaniumCollectionTextColor;
	public Color uraniumCollectionTextColor;
	public Vector3 floatingTextSpeed;
	public int floatingTextFontSize;

	public Ship Ship { get; private set; }
	public Transform BuildGridContainer { get; private set; }
	public List<Room> ProductionModuleTouchedRooms { get; private set; }

	//Crew container hosts all CrewHeroes for the current ship
	private GameObject CrewContainer { get; set; }

	/// <summary>
	/// Set from outside. While it is non-null, Init and OnEnable start the delayed finish effect
	/// for it, and that coroutine sets it back to null when done.
	/// </summary>
	public Room NewlyUpgradedRoom {
		private get; set;
	}

	/// <summary>
	/// Caches the Ship component on the same GameObject. Every other member reads Ship, so none of
	/// them works before this runs.
	/// </summary>
	internal void Awake()
	{
		Ship = GetComponent<Ship>();
		ProductionModuleTouchedRooms = new List<Room>();
	}

	/// <summary>
	/// Returns null both when no room covers the position and when the room found has no BuildRoom
	/// component.
	/// </summary>
	public BuildRoom GetBuildRoomAtPosition(Vector3 worldPosition)
	{
		var room = Ship.GetRoomAtPosition(worldPosition);
		return room != null ? room.GetComponent<BuildRoom>() : null;
	}

	public void UpdateCargo()
	{
		if (cargoCoins != null)
		{
			cargoCoins.UpdateCargo();
		}

		if (cargoTitanium != null)
		{
			cargoTitanium.UpdateCargo();
		}

		if (cargoUranium != null)
		{
			cargoUranium.UpdateCargo();
		}
	}

	/// <summary>
	/// Links the three cargo containers and preloads three pooled copies of each collect effect.
	/// For a non-player ship it stops there. For the player ship it also repositions the ship,
	/// creates the crew once and adds the guards once.
	/// </summary>
	public void Init()
	{
		cargoCoins = GameObject.Find("CargoContainerCoins").GetComponent<Cargo>();
		cargoCoins.Init(Ship);
		cargoTitanium = GameObject.Find("CargoContainerTitanium").GetComponent<Cargo>();
		cargoTitanium.Init(Ship);
		cargoUranium = GameObject.Find("CargoContainerUranium").GetComponent<Cargo>();
		cargoUranium.Init(Ship);

		ObjectPoolManager.Instance.PreloadPool(coinCollectEffectPrefab, 3);
		ObjectPoolManager.Instance.PreloadPool(titaniumCollectEffectPrefab, 3);
		ObjectPoolManager.Instance.PreloadPool(uraniumCollectEffectPrefab, 3);

		//Non player ships keep the same build grid over time, no need to update neither reposition floaters
		if (!Ship.isPlayer)
		{
			return;
		}

		//Build the ship in the upper part of the screen
		var rampPos = SceneController.Instance.SceneContainer.transform.Find("RampPosition").position;
		var areaSizeZ = Ship.FloorBounds.size.z;
		// Places the ship's centre half a floor depth beyond the ramp, so its near edge sits on
		// the ramp. For example, ramp z 10 and floor depth 7 give 13.5, which Mathf.Round makes
		// 14.
		var reposition = rampPos.z + (areaSizeZ / 2);

		transform.position = new Vector3(0, 0, Mathf.Round(reposition));

		var rooms = Ship.Rooms;
		for (var i = 0; i < rooms.Length; i++)
		{
			// Each room's floater is refreshed after the ship moves.
			rooms[i].UpdateFloaterPosition(true, true);
		}

		//We only create the CrewContainer for the player ship. We don't do it when it's enemy ship because:
		//1) when hijacking, it's already the player's ship in this scene
		//2) when scouting, the crew hero making trip isn't required
		if (CrewContainer == null)
		{
			CrewContainer = new GameObject { name = "Crew Container Build Scene" };
			CrewContainer.transform.parent = transform;
			CrewContainer.transform.position = transform.position;

			crewPathfinder = new CrewPathfinder(Ship);
			crewManager = CrewContainer.AddComponent<CrewManager>();
			crewManager.Init(Ship);
			crewHeroes = new List<CrewHero>();
			crewPathfinder.MustUpdate();
			UpdateCrewheroes();
		}

		CrewContainer.SetActive(true);

		//Display the finish upgrade effect if player saw the upgrade being done
		if (NewlyUpgradedRoom != null)
		{
			StartCoroutine(DisplayBelatedFinishUpgradeEffect());
		}

		// Reset so that patrollers added below start again at index 1.
		patrollerIndex = 1;

		if (!crewPatrollersInitialised)
		{
			crewPatrollers = new List<CrewPatroller>();

			//We add 1 guard to the build scene per two bridge upgrade levels
			for (var i = 0; i < Ship.ShipController.BridgeData.upgradeLevel / 2; i++)
			{
				AddPatroller();
			}

			//We must set this flag so that when player goes back to the build scene, the guards won't be added again
			crewPatrollersInitialised = true;
		}
	}

	/// <summary>
	/// Repeats Init's placement and floater refresh without touching cargo, crew or guards.
	/// </summary>
	public void RepositionShip()
	{
		//Build the ship in the upper part of the screen
		var rampPos = SceneController.Instance.SceneContainer.transform.Find("RampPosition").position;
		var areaSizeZ = Ship.FloorBounds.size.z;
		var reposition = rampPos.z + (areaSizeZ / 2);

		transform.position = new Vector3(0, 0, Mathf.Round(reposition));
		var rooms = Ship.Rooms;
		for (var i = 0; i < rooms.Length; i++)
		{
			rooms[i].UpdateFloaterPosition(true, true);
		}
	}

	/// <summary>
	/// Skips heroes Unity has already destroyed. Destroy only takes effect at the end of the frame,
	/// and the list is emptied right away.
	/// </summary>
	private void DestroyAllCrewHeroes()
	{
		foreach (var crewHero in crewHeroes)
		{
			if (crewHero != null)
			{
				Destroy(crewHero.gameObject);
			}
		}
		crewHeroes?.Clear();
	}

	/// <summary>
	/// Rebuilds every hero from scratch from Ship.GetActiveHeroes on each call. Null entries are
	/// logged and skipped, so the list can hold fewer heroes than that collection has entries.
	/// </summary>
	public void UpdateCrewheroes()
	{
		DestroyAllCrewHeroes();
		for (var i = 0; i < Ship.GetActiveHeroes().Count; i++)
		{
			var hero = Ship.GetActiveHeroes()[i];

			if (hero == null)
			{
				Debug.LogWarning("Player data contains empty activeHeroes data");
				continue;
			}

			AddHero(hero);
		}
	}

	/// <summary>
	/// Needs CrewContainer and crewPathfinder, both of which the player-ship branch of Init
	/// creates.
	/// </summary>
	private void AddHero(Hero hero)
	{
		var crewHero = Instantiate(Properties.instance.crewHero);
		crewHero.Init(Ship, crewPathfinder, hero);
		crewHero.transform.SetParent(CrewContainer.transform);
		crewHero.enabled = true;
		crewHeroes.Add(crewHero);
	}

	private void AddPatroller()
	{
		var crewPatroller = Instantiate(Properties.instance.crewPatroller);
		// The index is passed before it is bumped, so the first four guards get 1, 2, 3 and then 1
		// again.
		crewPatroller.Init(Ship, crewPathfinder, patrollerIndex);
		crewPatroller.transform.SetParent(CrewContainer.transform);
		crewPatroller.enabled = true;
		crewPatrollers.Add(crewPatroller);
		patrollerIndex++;
		if (patrollerIndex > 3)
		{
			patrollerIndex = 1;
		}
	}

	/// <summary>
	/// Unity calls this right after Awake, before Init has made CrewContainer, so heroes are only
	/// rebuilt here on later re-enables.
	/// </summary>
	internal void OnEnable()
	{
		if (CrewContainer != null)
		{
			UpdateCrewheroes();
			CrewContainer.SetActive(true);
		}

		// The model is refreshed before the effect coroutine starts, and the coroutine plays the
		// effect after its delay.
		if (NewlyUpgradedRoom != null)
		{
			//Update to force combined options that might have been changed
			NewlyUpgradedRoom.UpdateModel();
			StartCoroutine(DisplayBelatedFinishUpgradeEffect());
		}
	}

	private IEnumerator DisplayBelatedFinishUpgradeEffect()
	{
		//Needs a delay, as there is a fade to black transition
		yield return new WaitForSeconds(0.5f);

		// Init and OnEnable can both start this coroutine. Whichever resumes first clears the
		// room, so the second one exits here and the effect plays only once.
		if (NewlyUpgradedRoom == null) yield break;
		NewlyUpgradedRoom.BuildRoom.PlayFinishSound();
		NewlyUpgradedRoom.BuildRoom.PlayXpEffect();

		// The dialog, analytics and clearing the room happen after the delay, so they fire only
		// once the scene is visible again.
		PlayRoomDialogIfNeeded(NewlyUpgradedRoom.data.roomType);

		Analytics.EventRoomNormalFinish(NewlyUpgradedRoom.data.upgradeLevel, NewlyUpgradedRoom.data.roomType, NewlyUpgradedRoom.data.roomId);

		NewlyUpgradedRoom = null;
	}

	/// <summary>
	/// Hero objects are destroyed, but patrollers stay as children of the hidden container until
	/// the next enable.
	/// </summary>
	internal void OnDisable()
	{
		if (CrewContainer != null)
		{
			DestroyAllCrewHeroes();
			CrewContainer.SetActive(false);
		}
	}

	/// <summary>
	/// Four random jumps of 0.15 units, each tweened over 0.025 s and staggered by 0.025 s,
	/// followed by a return to the starting local position at 0.1 s; the whole shake takes 0.125 s.
	/// </summary>
	private static void ShakeFloater(GameObject floater)
	{
		Vector3 intialPosition = floater.transform.localPosition;
		LeanTween.moveLocal(floater, intialPosition + Random.onUnitSphere * 0.15f, 0.025f);
		LeanTween.moveLocal(floater, intialPosition + Random.onUnitSphere * 0.15f, 0.025f).setDelay(0.025f);
		LeanTween.moveLocal(floater, intialPosition + Random.onUnitSphere * 0.15f, 0.025f).setDelay(0.05f);
		LeanTween.moveLocal(floater, intialPosition + Random.onUnitSphere * 0.15f, 0.025f).setDelay(0.075f);
		LeanTween.moveLocal(floater, intialPosition, 0.025f).setDelay(0.1f);
	}

	/// <summary>
	/// Returns false without any change when the cargo holds less than 1 or the amount works out to
	/// zero. When storage is full it also returns false after the one-time warning and shake.
	/// Otherwise it moves min(cargo, free space), floored. For example, cargo 120 with capacity
	/// 1000 and 950 held collects 50 and leaves 70.
	/// </summary>
	public bool CollectFrom(Cargo cargo)
	{
		if (cargo.resources < 1)
		{
			return false;
		}

		int max = 0;
		int current = 0;
		Color first = Color.white;

		switch (cargo.type)
		{
			case Cargo.CargoType.TITANIUM:
				current = PlayerDataManager.Instance.Titanium;
				max = GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
				first = titaniumCollectionTextColor;
				break;
			case Cargo.CargoType.URANIUM:
				current = PlayerDataManager.Instance.Uranium;
				max = GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
				first = uraniumCollectionTextColor;
				break;
			case Cargo.CargoType.COINS:
				current = PlayerDataManager.Instance.Coins;
				max = GetTotalStorageCapacity(RoomType.VAULT);
				first = coinCollectionTextColor;
				break;
			default:
				// Unknown types throw here, before any state has changed.
				throw new TitanException("Unknown cargo type : " + cargo.type);
		}

		if (current >= max)
		{
			//Display a warning to the player that his storage is full
			var fullStorageDialogPlayed = PlayerPrefs.GetString("DialogStorageFullPlayed", "false");

			if (fullStorageDialogPlayed == "false")
			{
				DialogController.Instance.PlayDialog("DIALOG_STORAGE_FULL_WARNING", Properties.instance.characters.luna);
				PlayerPrefs.SetString("DialogStorageFullPlayed", "true");
			}

			ShakeFloater(cargo.ResourceFloater);
			return false;
		}

		var amount = Mathf.FloorToInt(Mathf.Min(cargo.resources, max - current));

		if (amount <= 0)
		{
			return false;
		}

		CommonUi.Instance.MakeFloatingText(cargo.transform.position, amount.ToString(), first, floatingTextSpeed, floatingTextFontSize);

		// Cargo, player currency and the floater are all updated locally before the server has
		// confirmed anything.
		cargo.resources -= amount;
		var bag = new CurrencyBag { coins = (cargo.type == Cargo.CargoType.COINS ? amount : 0), titanium = (cargo.type == Cargo.CargoType.TITANIUM ? amount : 0), uranium = (cargo.type == Cargo.CargoType.URANIUM ? amount : 0) };
		PlayerDataManager.Instance.WinResourcesLocal(bag, CurrencySource.LOCATION_CONTRIBUTION, false);

		//First update the floater based on local resources (This assumes the server will answer).
		cargo.UpdateResourceFloater();
		// Not awaited: the server answer arrives later and then overwrites the player's totals.
		StartCoroutine(CollectOnServer(cargo));
		cargo.PlayCollectionAnimation();

		GameObject effect;
		switch (cargo.type)
		{
			case Cargo.CargoType.TITANIUM:
				effect = titaniumCollectEffectPrefab;
				// Map resources are reduced by the same amount as the cargo.
				PlayerDataManager.Instance.MapResources.titanium -= amount;
				break;
			case Cargo.CargoType.URANIUM:
				effect = uraniumCollectEffectPrefab;
				PlayerDataManager.Instance.MapResources.uranium -= amount;
				break;
			case Cargo.CargoType.COINS:
				effect = coinCollectEffectPrefab;
				PlayerDataManager.Instance.MapResources.coins -= amount;
				break;
			default:
				throw new TitanException("Unknown cargo type");
		}

		var effectGo = ObjectPoolManager.Instance.Get(effect);
		effectGo.transform.position = cargo.transform.position;
		var p = effectGo.GetComponent<ParticleSystem>();
		p.Play();
		// The pooled effect is handed back once its particle duration has elapsed.
		ObjectPoolManager.Instance.ResetDelayed(effectGo, p.duration);

		//Play dialog when collecting from a cargo for the first time
		var cargoCollectedDialogPlayed = PlayerPrefs.GetString("CARGO_FIRST_COLLECT", "true");
		if (cargoCollectedDialogPlayed == "true")
		{
			DialogController.Instance.PlayDialog("DIALOG_CARGO_FIRST_COLLECT", Properties.instance.characters.luna);
			PlayerPrefs.SetString("CARGO_FIRST_COLLECT", "false");
		}

		return true;
	}

	/// <summary>
	/// Follows the same flow as the cargo overload, but throws for rooms that are not resource
	/// production. It also marks the room's request as pending before the server call.
	/// </summary>
	public bool CollectFrom(Room productionSource)
	{
		if (!productionSource.data.roomType.IsResourceProduction())
		{
			throw new TitanException("Can only collect from production rooms");
		}

		if (productionSource.data.resources < 1)
		{
			return false;
		}

		int max;
		int current;
		Color first;

		// Each production room feeds one storage: a titanium foundry feeds titanium storage, a
		// trade centre feeds the vault, and a uranium reactor feeds uranium storage.
		switch (productionSource.data.roomType)
		{
			case RoomType.TITANIUM_FOUNDRY:
				max = GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
				current = PlayerDataManager.Instance.Titanium;
				first = titaniumCollectionTextColor;
				break;
			case RoomType.TRADE_CENTER:
				max = GetTotalStorageCapacity(RoomType.VAULT);
				current = PlayerDataManager.Instance.Coins;
				first = coinCollectionTextColor;
				break;
			case RoomType.URANIUM_REACTOR:
				max = GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
				current = PlayerDataManager.Instance.Uranium;
				first = uraniumCollectionTextColor;
				break;
			default:
				throw new TitanException("Unknown room production type");
		}

		if (current >= max)
		{
			//Display a warning to the player that his storage is full
			var fullStorageDialogPlayed = PlayerPrefs.GetString("DialogStorageFullPlayed", "false");
			if (fullStorageDialogPlayed == "false")
			{
				DialogController.Instance.PlayDialog("DIALOG_STORAGE_FULL_WARNING", Properties.instance.characters.luna);
				PlayerPrefs.SetString("DialogStorageFullPlayed", "true");
			}

			ShakeFloater(productionSource.WorldFloaterBuild);
			return false;
		}

		// The amount is capped by the free space. For example, 300 in the room with 80 free
		// collects 80 and leaves 220.
		var amount = Mathf.FloorToInt(Mathf.Min(productionSource.data.resources, max - current));
		if (amount <= 0)
		{
			return false;
		}

		CommonUi.Instance.MakeFloatingText(productionSource.Center, amount.ToString(), first, floatingTextSpeed, floatingTextFontSize);
		productionSource.BuildRoom.SetResources(productionSource.data.resources - amount);
		var bag = new CurrencyBag { coins = (productionSource.data.roomType == RoomType.TRADE_CENTER ? amount : 0), titanium = (productionSource.data.roomType == RoomType.TITANIUM_FOUNDRY ? amount : 0), uranium = (productionSource.data.roomType == RoomType.URANIUM_REACTOR ? amount : 0) };
		PlayerDataManager.Instance.WinResourcesLocal(bag, CurrencySource.COLLECT_RESOURCE, false);

		//First update the floater based on local resources (This assumes the server will answer).
		productionSource.BuildRoom.UpdateResourceFloater();
		productionSource.requestPending = true;
		StartCoroutine(CollectOnServer(productionSource));

		GameObject effect;
		switch (productionSource.data.roomType)
		{
			case RoomType.TITANIUM_FOUNDRY:
				effect = titaniumCollectEffectPrefab;
				break;
			case RoomType.URANIUM_REACTOR:
				// Run after collecting, since the reactor's stored amount has just dropped.
				NotificationManager.Instance.SetUraniumReactorFullNotification(); // May have been full before collection
				effect = uraniumCollectEffectPrefab;
				break;
			case RoomType.TRADE_CENTER:
				effect = coinCollectEffectPrefab;
				break;
			default:
				throw new TitanException("Unknown production source");
		}

		var effectGo = ObjectPoolManager.Instance.Get(effect);
		effectGo.transform.position = productionSource.Center;
		var p = effectGo.GetComponent<ParticleSystem>();
		p.Play();
		ObjectPoolManager.Instance.ResetDelayed(effectGo, p.duration);

		productionSource.BuildRoom.PlayResourceCollectionSound();

		return true;
	}

	/// <summary>
	/// Maps the room type to the resource name placed in the URL; any other type leaves it empty.
	/// On failure the room is checked against the server, a resync starts, the pending flag is
	/// cleared and the coroutine throws. On success the room's leftover amount and the player's
	/// totals come from the server.
	/// </summary>
	private IEnumerator CollectOnServer(Room room)
	{
		var resource = string.Empty;
		switch (room.data.roomType)
		{
			case RoomType.TITANIUM_FOUNDRY:
				resource = "titanium";
				break;
			case RoomType.URANIUM_REACTOR:
				resource = "uranium";
				break;
			case RoomType.TRADE_CENTER:
				resource = "coins";
				break;
		}

		//Force wait until we receive a server answer (to prevent bypass when dealing with long lags)
		room.requestPending = true;
		var titanWww = new TitanWWW(string.Format(Properties.instance.urls.client.rooms.collectResources, resource));
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww, false));

		if (!titanWww.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_ResourceCollectionFail"));
			room.CheckConsistencyWithServer();

			//Reset resources to last known values + deduced durationd between last sync and now
			StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			room.requestPending = false;
			throw new TitanException("Failed to collect on server for " + room.data, titanWww.answer.statusCode);
		}

		var answer = JsonConvert.DeserializeObject<CollectAnswer>(titanWww.answer.text);
		room.BuildRoom.SetResources(answer.leftInRoom);

		PlayerDataManager.Instance.Titanium = answer.titanium;
		PlayerDataManager.Instance.Uranium = answer.uranium;
		PlayerDataManager.Instance.Coins = answer.coins;
		ResourcesPanel.Instance.UpdateResources(false);
		room.requestPending = false;
	}

	/// <summary>
	/// Unlike the room version, this sets no pending flag, and on failure the cargo's local amount
	/// is restored only through the resync.
	/// </summary>
	private IEnumerator CollectOnServer(Cargo cargo)
	{
		var resource = string.Empty;
		switch (cargo.type)
		{
			case Cargo.CargoType.COINS:
				resource = "coins";
				break;
			case Cargo.CargoType.TITANIUM:
				resource = "titanium";
				break;
			case Cargo.CargoType.URANIUM:
				resource = "uranium";
				break;
		}

		var url = string.Format(Properties.instance.urls.client.collectCargo, resource);

		//Force wait until we receive a server answer (to prevent bypass when dealing with long lags)
		var titanWww = new TitanWWW(url);
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww, false));

		if (!titanWww.answer.isSuccess)
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_CargoCollectionFail"));

			//Reset resources to last known values + deduced durationd between last sync and now
			StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			throw new TitanException("Failed to collect on server for " + cargo, titanWww.answer.statusCode);
		}

		var answer = JsonConvert.DeserializeObject<CollectCargoAnswer>(titanWww.answer.text);
		PlayerDataManager.Instance.Titanium = answer.titanium;
		PlayerDataManager.Instance.Uranium = answer.uranium;
		PlayerDataManager.Instance.Coins = answer.coins;
		ResourcesPanel.Instance.UpdateResources(false);
	}

	/// <summary>
	/// Base storage plus what the ship's upgrades add. For example, a base of 500 with 1500 from
	/// storage rooms gives 2000.
	/// </summary>
	public int GetTotalStorageCapacity(RoomType type)
	{
		var baseStorage = GameSettingsManager.Instance.GetBaseStorage(type);
		var upgradesStorage = Ship.ShipController.GetShipStorageCapacity(type);
		return baseStorage + upgradesStorage;
	}

	/// <summary>
	/// Replaces any earlier grid with one tile for each true cell in Ship.Tiles. The new grid is
	/// left hidden, so the caller has to activate it.
	/// </summary>
	public void SetupBuildGrid()
	{
		if (BuildGridContainer != null)
		{
			Destroy(BuildGridContainer.gameObject);
		}
		BuildGridContainer = new GameObject().transform;
		BuildGridContainer.name = "BuildGridContainer";
		BuildGridContainer.SetParent(transform);
		BuildGridContainer.localPosition = Vector3.zero;
		BuildGridContainer.localRotation = Quaternion.identity;

		buildTiles = new Dictionary<IntVector2, Renderer>();

		var shipTiles = Ship.Tiles;

		for (var y = 0; y < shipTiles.GetLength(0); y++)
		{
			for (var x = 0; x < shipTiles.GetLength(1); x++)
			{
				if (!shipTiles[y, x])
				{
					continue;
				}

				var tileGo = Instantiate(buildGridTilePrefab);
				var tile = new IntVector2(y, x);
				tileGo.name = "BuildTile " + tile;
				tileGo.transform.SetParent(BuildGridContainer);
				// The tile is raised 0.601 units above the cell's world position.
				tileGo.transform.position = Ship.GetWorldPosition(tile) + (Vector3.up * 0.601f);

				// Includes inactive children, so the renderer is found even on a prefab whose
				// child is disabled.
				buildTiles.Add(tile, tileGo.GetComponentsInChildren<Renderer>(true)[0]);
			}
		}

		BuildGridContainer.gameObject.SetActive(false);
	}

	/// <summary>
	/// Tiles whose rooms include the selected room get the valid or invalid material, and every
	/// other tile goes blank. sharedMaterial swaps the material without creating a copy for each
	/// renderer.
	/// </summary>
	public void ColorBuildGrid(Room selected, bool validPosition)
	{
		foreach (var tile in buildTiles.Keys)
		{
			var renderer = buildTiles[tile];
			var buildRooms = selected.ParentShip.GetRoomsAtPosition(tile);

			var isTileBad = buildRooms != null && buildRooms.Contains(selected);

			if (isTileBad)
			{
				renderer.sharedMaterial = validPosition ? buildGridValidMaterial : buildGridInvalidMaterial;
			}
			else
			{
				renderer.sharedMaterial = buildGridBlankMaterial;
			}
		}
	}

	/// <summary>
	/// Every tile goes back to the blank material, whatever it showed before.
	/// </summary>
	public void CleanBuildGrid()
	{
		foreach (var tile in buildTiles.Keys)
		{
			var renderer = buildTiles[tile];
			renderer.sharedMaterial = buildGridBlankMaterial;
		}
	}

	public void FreezeCrew()
	{
		// GetComponentsInChildren without true skips inactive objects.
		var activeHeroes = CrewContainer.GetComponentsInChildren<CrewHero>();
		foreach (var crewHero in activeHeroes)
		{
			crewHero.enabled = false;
		}
	}

	/// <summary>
	/// The pathfinder is flagged first, since the layout may have changed while the crew was
	/// frozen. Each hero is then routed to its current task room. When no path exists, the hero is
	/// moved to the door front of its assigned room.
	/// </summary>
	public void UnfreezeCrew()
	{
		crewPathfinder.MustUpdate();
		var activeHeroes = CrewContainer.GetComponentsInChildren<CrewHero>();
		foreach (var crewHero in activeHeroes)
		{
			crewHero.enabled = true;
			var hasValidPath = crewHero.SetDestination(crewHero.CurrentTask.Room);
			if (!hasValidPath)
			{
				Debug.LogWarning("invalid path");
				crewHero.transform.position = Ship.GetWorldPosition(crewHero.Hero.GetAssignedRoom().data.GetDoorFrontPositionInGrid());
			}
		}
	}

	/// <summary>
	/// Determines whether this instance can upgrade the specified room type and upgraded level.
	/// </summary>
	/// <returns><c>true</c> if this instance can upgrade the specified type; otherwise, <c>false</c>.</returns>
	/// <param name="type">Type.</param>
	/// <param name="upgradedLevel">Upgraded level.</param>
	public bool CanUpgrade(RoomType type, int upgradedLevel)
	{
		// Uses the player's current level as the third argument.
		return Ship.ShipController.CanUpgrade(type, upgradedLevel, PlayerDataManager.Instance.Level);
	}

	/// <summary>
	/// Charges gems for the remaining time, waits for the room to have a server id, and applies the
	/// upgrade locally. Only then does it send the finish request, undoing the local state through
	/// a resync if that request fails.
	/// </summary>
	public IEnumerator FinishRoom(Room room)
	{
		var qualifiedRoomProperties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
		// The level after this one indexes the upgrade table, so a room at level 2 is priced by
		// entry 3.
		var totalTime = qualifiedRoomProperties.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
		// Elapsed time is whole seconds since the upgrade started plus any speedup already
		// granted, so a 600 s upgrade started 400 s ago with a 100 s speedup counts 500 s done and
		// only the remaining 100 s is priced; as on the finish button, time within the free-finish
		// threshold is free.
		var elapsedTime = (int)(TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000) + room.data.speedupInSeconds;
		var premiumCost = GameSettingsManager.Instance.ConvertSecondsToPremium(totalTime, elapsedTime, true);

		//Must affect pay before modifying local ship as the pay bag is kept in memory and assuming the player data has not changed.
		if (!PlayerDataManager.Instance.PayLocal(new CurrencyBag { gems = premiumCost }, CurrencySink.FORCEFINISH_UPGRADE, false))
		{
			// When payment fails, a resync and a consistency check start, and the coroutine then
			// stops by throwing.
			StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			room.CheckConsistencyWithServer();

			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Not_Enough_Gems_FinishRoom"));
			throw new TitanException("Player was supposed to have enough premium currency at this stage");
		}

		var displayLoadingWheel = false;
		// A room that is still being created has no id yet. The loop polls every 0.1 s and turns
		// the loading wheel on once.
		while (string.IsNullOrEmpty(room.data.roomId))
		{
			if (!displayLoadingWheel)
			{
				CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true);
				displayLoadingWheel = true;
			}
			yield return new WaitForSeconds(0.1f);
		}

		if (displayLoadingWheel)
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false, false);
		}

		room.data.upgradeLevel ++;
		// Resetting the date starts the timing of the next upgrade from now.
		room.data.upgradeDate = TitanTime.TitanUtcNow();

		if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
			// The module expires moduleDuration seconds from now.
			room.data.moduleData.moduleExpirationDate = TitanTime.TitanUtcNow() + TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration);
			room.SetModuleBonuses();
		}

		room.data.buildFinished = true;
		Analytics.EventRoomForceFinishUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);

		// The XP reward is read at the new level, after the increment.
		PlayerDataManager.Instance.WinXp(qualifiedRoomProperties.upgradeValues[room.data.upgradeLevel].xpReward);

		// Reaching level 1 means the room has just been built, so the build notification is
		// cancelled instead of the upgrade one.
		if (room.data.upgradeLevel == 1)
		{
			PlayRoomDialogIfNeeded(room.data.roomType);
			NotificationManager.Instance.CancelNotification(NotificationType.BUILD_FINISHED);
		}
		else
		{
			NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
		}

		//Give some positive feedback to the player
		room.UpdateModel();
		room.BuildRoom.UpdateStatusAfterUpgrade();
		room.BuildRoom.PlayXpEffect();

		// The pending flag stays set from here until the server answers.
		room.requestPending = true;
		ResourcesPanel.Instance.UpdateResources(false);

		var url = string.Format(Properties.instance.urls.client.rooms.finishUpgradePremium, room.data.roomId);

		//Force wait until we receive a server answer (to prevent bypass when dealing with long lags)
		var titanWww = new TitanWWW(url);
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(titanWww, false));
		room.requestPending = false;

		if (!titanWww.answer.isSuccess)
		{
			room.CheckConsistencyWithServer();
			//Reset resources to last known values + deduced durationd between last sync and now
			SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, false));
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Finish_Upgrade_Failed"));
			throw new TitanException("Failed to instant finish upgrade on server " + room.data, titanWww.answer.statusCode);
		}

		// Modules are checked against the server again after a successful finish.
		if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
			room.CheckConsistencyWithServer();
		}

		EditRoomPanel.Instance.UpdateButtons();
	}

	/// <summary>
	/// Plays the first-room dialog only for ability rooms other than the laser, or for an armory.
	/// It does so only when exactly one room of that type exists; for example, building a second
	/// armory counts 2 and plays nothing. The dialog key is made from the type name.
	/// </summary>
	public void PlayRoomDialogIfNeeded(RoomType type)
	{
		if (!type.IsAbility() && type != RoomType.ARMORY)
		{
			return;
		}

		//Laser dialog is managed elsewhere
		if (type == RoomType.LASER)
		{
			return;
		}

		var roomCount = 0;
		var rooms = Ship.Rooms;
		for (var i = 0; i < rooms.Length; i++)
		{
			if (rooms[i].data.roomType == type)
			{
				roomCount++;
			}
		}

		if (roomCount != 1)
		{
			return;
		}

		DialogController.Instance.PlayDialog("DIALOG_FIRSTROOM_" + type, Properties.instance.characters.luna);

	}

	/// <summary>
	/// Reads the scene's player ship instead of Ship. Among its unfinished, non-module rooms it
	/// returns the one that is cheapest to finish now. On equal cost the first one wins, and it
	/// returns null when no room qualifies.
	/// </summary>
	public Room GetCurrentlyUpgradingRoom()
	{
		var minPremium = int.MaxValue;
		Room res = null;

		foreach (var room in SceneController.Instance.PlayerShip.Rooms)
		{
			if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
			{
				continue;
			}

			var qualifiedRoomProperties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
			var totalTime = qualifiedRoomProperties.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
			var elapsedTime = (int)(TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000) + room.data.speedupInSeconds;
			var premiumCost = GameSettingsManager.Instance.ConvertSecondsToPremium(totalTime, elapsedTime);

			// The null check makes sure the first candidate is taken even if its cost equals
			// int.MaxValue.
			if (res == null || premiumCost < minPremium)
			{
				minPremium = premiumCost;
				res = room;
			}
		}

		return res;
	}

	/// <summary>
	/// Counts the unfinished, non-module rooms, using the same filter as GetCurrentlyUpgradingRoom.
	/// </summary>
	public int BusyBuilders()
	{
		var count = 0;
		foreach (var room in SceneController.Instance.PlayerShip.Rooms)
		{
			if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
			{
				continue;
			}
			++count;
		}
		return count;
	}

	public bool CanBuildMore()
	{
		var busy = 0;
		foreach (var room in SceneController.Instance.PlayerShip.Rooms)
		{
			if (room.data.buildFinished || room.data.roomType.GetCategory() == RoomCategory.MODULE)
			{
				continue;
			}
			++busy;
			// Returns false as soon as the busy count reaches BuilderCount. For example, two
			// builders and two unfinished rooms give false. With no unfinished rooms the check
			// never runs, so the result is true.
			if (busy >= PlayerDataManager.Instance.BuilderCount)
			{
				return false;
			}
		}
		return true;
	}

	#region deserialization classes

	/// <summary>
	/// Json.NET fills these public fields by name from the collect response body.
	/// </summary>
	private class CollectAnswer
	{
		public int titanium;
		public int uranium;
		public int coins;
		public int leftInRoom;
	}

	/// <summary>
	/// The same totals as above, without a room remainder, since the cargo's amount is not set from
	/// the response.
	/// </summary>
	private class CollectCargoAnswer
	{
		public int titanium;
		public int uranium;
		public int coins;
	}

	#endregion
}
