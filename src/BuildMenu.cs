/*
 * Runs the room shop for the player ship. Init builds one shop button per listed room type, and
 * Open refreshes which buttons can be bought and reorders them. A click places a preview room held
 * in newRoom and shows the floating confirm widget. BuildConfirmed then builds at once, or opens a
 * premium panel whose listener later calls BuildRoom or first finishes the room that is being
 * upgraded. BuildCanceled and BuildRoom both read newRoom, so they are meant to follow a click
 * that actually placed a room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuildMenu : MonoBehaviour, BuildConfirmReceiver
{
	/// <summary>
	/// Used when no build slot is free. Confirming starts the finish-then-build coroutine on
	/// SceneController rather than on this menu, and cancelling discards the preview room through
	/// the static Instance.
	/// </summary>
	private class FinishOtherUpgradePremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly Room otherRoom;

		private readonly RoomType type;

		private readonly bool usePremiumForMissingResources;

		public FinishOtherUpgradePremiumListener(Room otherRoom, RoomType type, bool usePremiumForMissingResources)
		{
			this.otherRoom = otherRoom;
			this.type = type;
			this.usePremiumForMissingResources = usePremiumForMissingResources;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost)
		{
			SceneController.Instance.StartCoroutine(Instance.FinishCurrentUpgradeAndStartNextBuild(otherRoom, type, usePremiumForMissingResources));
		}

		public void PremiumPaymentCancelled()
		{
			Instance.BuildCanceled();
		}
	}

	/// <summary>
	/// Used when a build slot is free but resources are short. Confirming builds from level 0 and
	/// converts the missing resources to premium currency inside BuildRoom.
	/// </summary>
	private class BuildRoomWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
	{
		private readonly BuildMenu parent;

		private readonly RoomType type;

		public BuildRoomWithPremiumListener(RoomType type, BuildMenu parent)
		{
			this.type = type;
			this.parent = parent;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost)
		{
			parent.BuildRoom(type, true, 0);
		}

		public void PremiumPaymentCancelled()
		{
			Instance.BuildCanceled();
		}
	}

	public GameObject buildConfirmPrefab;

	public GameObject buildRoomButtonPrefab;

	/// <summary>
	/// Created once in Init. While a room is being placed it is parented under that room's build
	/// floater; when hidden it is handed back to CommonUi's world floaters.
	/// </summary>
	private GameObject buildConfirmInstance;

	/// <summary>
	/// Holds one entry per room type that has a shop button. Its keys drive Open,
	/// UpdateBuildNotifications and SortButtons, and Add throws if a type is instantiated twice.
	/// </summary>
	private Dictionary<RoomType, GameObject> buildRoomButtons;

	private Button buildCommanderButton;

	private Button buildButton;

	/// <summary>
	/// Holds the preview room from BuildRoomClicked until BuildRoom turns it into a real build or
	/// BuildCanceled destroys it and sets it to null.
	/// </summary>
	private Room newRoom;

	public static BuildMenu Instance { get; private set; }

	public GameObject BuildConfirmInstance
	{
		get
		{
			return buildConfirmInstance;
		}
	}

	public bool DebugRooms { get; set; }

	/// <summary>
	/// Must run before any other member, because it sets Instance and creates the button dictionary
	/// and the confirm widget. The bridge, the repair station and all module-category types get no
	/// shop button.
	/// </summary>
	public void Init()
	{
		Instance = this;
		buildRoomButtons = new Dictionary<RoomType, GameObject>();
		List<RoomType> list = new List<RoomType>();
		foreach (RoomType value in Enum.GetValues(typeof(RoomType)))
		{
			if (value != RoomType.BRIDGE && value != RoomType.REPAIR_STATION && value.GetCategory() != RoomCategory.MODULE)
			{
				list.Add(value);
			}
		}
		foreach (RoomType item in list)
		{
			InstantiateRoomButton(item);
		}
		// Stays hidden until BuildRoomClicked places a room.
		buildConfirmInstance = UnityEngine.Object.Instantiate(buildConfirmPrefab);
		buildConfirmInstance.SetActive(false);
		CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
	}

	/// <summary>
	/// The button shows index 1 of upgradeValues, the first built level. The size text uses only
	/// the x size, so a size of 3 reads "3x3". The click handler passes this menu as the confirm
	/// receiver.
	/// </summary>
	public void InstantiateRoomButton(RoomType type)
	{
		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(type);
		Button b = InstantiateBuildButton(type.GetCategory(), type.GetLocalizedName(), type.ToString().EnumNameToCamelCase(), roomProperties.upgradeValues[1].upgradeTime, roomProperties.upgradeValues[1].cost, string.Format("{0}x{0}", type.Size().x), LocalizationController.instance.Localize("RoomDescription_" + type.ToString().EnumNameToCamelCase()));
		RoomType temp = type;
		b.onClick.AddListener(delegate
		{
			BuildRoomClicked(temp, this);
		});
		buildRoomButtons.Add(type, b.gameObject);
		b.name = string.Format("Build {0} Button", type);
	}

	/// <summary>
	/// Turret buttons are placed in the ability container. The parent is found by the name
	/// "Content/" plus the camel-case category, and the title, visual, time, cost, size and
	/// description are all looked up by child name in the prefab.
	/// </summary>
	private Button InstantiateBuildButton(RoomCategory category, string title, string spriteName, int buildTime, CurrencyBag cost, string sizeText, string description)
	{
		if (category == RoomCategory.TURRET)
		{
			category = RoomCategory.ABILITY;
		}
		GameObject gameObject = UnityEngine.Object.Instantiate(buildRoomButtonPrefab);
		gameObject.transform.SetParent(base.transform.Find("Content/" + category.ToString().EnumNameToCamelCase()), false);
		gameObject.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;
		Sprite sprite = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Shop_" + spriteName);
		gameObject.transform.Find("Visual").GetComponent<Image>().sprite = sprite;
		gameObject.transform.Find("BuildTimeText").GetComponent<TextMeshProUGUI>().text = Utils.FormatAsDurationStatic(buildTime, 2);
		gameObject.transform.Find("CostContainer").GetComponent<CostDisplay>().Set(cost, false);
		gameObject.transform.Find("SizeText").GetComponent<TextMeshProUGUI>().text = sizeText;
		gameObject.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = description;
		return gameObject.GetComponent<Button>();
	}

	/// <summary>
	/// A preview room still pending from an earlier click is cancelled first, so it doesn't stay in
	/// the ship. If a type can't be built, the label says the maximum is reached when
	/// GetBridgeLevelForAdditionalRoom returns -1; otherwise the returned bridge level is formatted
	/// into the upgrade-bridge message.
	/// </summary>
	public void Open()
	{
		Analytics.OpenBuildMenu();
		if (buildConfirmInstance.activeSelf)
		{
			BuildCanceled();
		}
		CommonUi.Instance.SwitchOverlay(base.gameObject);
		string empty = string.Empty;
		foreach (RoomType key in buildRoomButtons.Keys)
		{
			TitanButton button = buildRoomButtons[key].GetComponent<TitanButton>();
			bool flag = SceneController.Instance.PlayerShip.ShipController.CanBuild(key);
			empty = string.Empty;
			if (!flag)
			{
				int bridgeLevelForAdditionalRoom = SceneController.Instance.PlayerShip.ShipController.GetBridgeLevelForAdditionalRoom(key);
				if (bridgeLevelForAdditionalRoom == -1)
				{
					empty = LocalizationController.instance.Localize("BuildMenu_MaxAmountBuilt");
				}
				else
				{
					empty = LocalizationController.instance.Localize("BuildMenu_MustUpgradeBridge");
					empty = string.Format(empty, bridgeLevelForAdditionalRoom);
				}
			}
			SetButtonCanBuy(button, flag, empty);
		}
		SortButtons();
	}

	/// <summary>
	/// Polls every 0.1 seconds, with the loading wheel shown, until the other room has a non-empty
	/// roomId, and then starts finishing it. BuildRoom runs right after FinishRoom is started,
	/// without waiting for it to complete, and builds from level 0.
	/// </summary>
	private IEnumerator FinishCurrentUpgradeAndStartNextBuild(Room otherRoom, RoomType type, bool usePremiumForMissingResources)
	{
		if (string.IsNullOrEmpty(otherRoom.data.roomId))
		{
			CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
			while (string.IsNullOrEmpty(otherRoom.data.roomId))
			{
				yield return new WaitForSeconds(0.1f);
			}
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
		}
		SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.BuildShip.FinishRoom(otherRoom));
		BuildRoom(type, usePremiumForMissingResources, 0);
		CommonUi.Instance.CloseAllOverlays();
	}

	public void ShopClicked()
	{
		PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, "construction");
	}

	/// <summary>
	/// Refuses with a message when the ship can't take another room of this type. Otherwise it
	/// creates room data and spawns a preview with its BuildRoom, FightRoom and Room behaviours
	/// disabled, then tries to fit it into the ship.
	/// </summary>
	public void BuildRoomClicked(RoomType type, BuildConfirmReceiver confirmReceiver, int forceUpgradeLevel = -1)
	{
		if (!SceneController.Instance.PlayerShip.ShipController.CanBuild(type))
		{
			string text = LocalizationController.instance.Localize("RoomName_" + type.ToString().EnumNameToCamelCase());
			MessageSystem.Instance.Message(string.Format(LocalizationController.instance.Localize("MsgSystem_Cant_Build_More_RoomType"), text));
			return;
		}
		BuildUi.Instance.WorldInput.confirmReceiver = confirmReceiver;
		BuildUi.Instance.WorldInput.BuildRoomMode = true;
		bool flag = true;
		RoomData roomData = SceneController.Instance.PlayerShip.ShipController.NewRoomData(type);
		roomData.buildFinished = true;
		// A forceUpgradeLevel of -1 means level 1; for example, 3 gives a level 3 preview.
		roomData.upgradeLevel = ((forceUpgradeLevel != -1) ? forceUpgradeLevel : 1);
		newRoom = SceneController.Instance.PlayerShip.BuildNewRoom(roomData);
		newRoom.BuildRoom.enabled = false;
		newRoom.FightRoom.enabled = false;
		newRoom.enabled = false;
		BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom, false);
		if (!SceneController.Instance.PlayerShip.FitRoomInShip(newRoom, true))
		{
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("BuildMenu_NotEnoughSpace"));
			flag = false;
		}
		// Undoes the placement when the room doesn't fit: it destroys the object, removes its data
		// from the ship controller, clears the ship's Rooms and leaves build-room mode. newRoom
		// still points at the destroyed room afterwards.
		if (!flag)
		{
			BuildUi.Instance.WorldInput.Deselect();
			UnityEngine.Object.DestroyImmediate(newRoom.gameObject);
			newRoom.ParentShip.ShipController.RemoveRoom(roomData);
			newRoom.ParentShip.Rooms = null;
			BuildUi.Instance.WorldInput.BuildRoomMode = false;
			return;
		}
		// Corridors are recomputed so the preview appears connected before the confirm widget is
		// attached to it.
		SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
		SceneController.Instance.PlayerShip.UpdateCorridors();
		buildConfirmInstance.transform.SetParent(newRoom.WorldFloaterBuild.transform, false);
		buildConfirmInstance.SetActive(true);
		CommonUi.Instance.CloseAllOverlays();
		newRoom.UpdateFloaterPosition(true, true);
		CameraControl.Instance.CenterOnPos(newRoom.Center);
	}

	/// <summary>
	/// Reverses BuildRoomClicked in the same order: hide the widget, destroy the room, remove its
	/// data, clear Rooms and rebuild the corridors. It needs newRoom to be set.
	/// </summary>
	public void BuildCanceled()
	{
		BuildUi.Instance.WorldInput.Deselect();
		CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
		buildConfirmInstance.SetActive(false);
		UnityEngine.Object.DestroyImmediate(newRoom.gameObject);
		newRoom.ParentShip.ShipController.RemoveRoom(newRoom.data);
		newRoom.ParentShip.Rooms = null;
		SceneController.Instance.PlayerShip.CorridorPathfinder.MustUpdate();
		SceneController.Instance.PlayerShip.UpdateCorridors();
		newRoom = null;
		BuildUi.Instance.WorldInput.BuildRoomMode = false;
	}

	/// <summary>
	/// There are four cases. Short of resources with no free build slot, or short with a free slot,
	/// both go to a premium panel. With enough resources and no free slot, the other upgrade is
	/// finished first. With enough resources and a free slot, the room is built directly. The price
	/// is always the level-1 cost, and the type is read from the selected room.
	/// </summary>
	public void BuildConfirmed()
	{
		CommonUi.Instance.PlayButtonSound();
		CommonUi.Instance.AddWorldFloater(buildConfirmInstance);
		buildConfirmInstance.SetActive(false);
		Room currentlyUpgradingRoom = SceneController.Instance.PlayerShip.BuildShip.GetCurrentlyUpgradingRoom();
		RoomType roomType = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(roomType);
		if (!PlayerDataManager.Instance.CanPay(roomProperties.upgradeValues[1].cost))
		{
			// currencyBag holds the premium price of the missing part. bag holds the cost minus
			// what the player owns, which is the shortfall shown in the panel.
			CurrencyBag currencyBag = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(roomProperties.upgradeValues[1].cost, CurrencySink.BUILD_UPGRADE_ROOM);
			CurrencyBag bag = new CurrencyBag(roomProperties.upgradeValues[1].cost);
			bag.Remove(PlayerDataManager.Instance.CurrencyBag);
			if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
			{
				UpgradeValue.RoomProperties roomProperties2 = RoomPropertiesManager.Instance.GetRoomProperties(currentlyUpgradingRoom.data.roomType);
				int upgradeTime = roomProperties2.upgradeValues[currentlyUpgradingRoom.data.upgradeLevel + 1].upgradeTime;
				// Counts the seconds already spent on the current upgrade plus any earlier
				// speedup. For example, an upgrade started 600 s ago with a 120 s speedup gives
				// 720, and ConvertSecondsToPremium prices the rest of upgradeTime. The gems for
				// the missing resources are added on top.
				int speedupInSeconds = (int)(TitanTime.TitanUtcNow().Subtract(currentlyUpgradingRoom.data.upgradeDate).TotalMilliseconds / 1000.0) + currentlyUpgradingRoom.data.speedupInSeconds;
				int cost = GameSettingsManager.Instance.ConvertSecondsToPremium(upgradeTime, speedupInSeconds, true) + currencyBag.gems;
				BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"), string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeAndBuyMissingResourcesMessage"), currentlyUpgradingRoom.data.roomType.GetLocalizedName()), cost, null, new FinishOtherUpgradePremiumListener(currentlyUpgradingRoom, roomType, true), CurrencySink.FORCEFINISH_UPGRADE);
			}
			else
			{
				BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"), LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"), currencyBag.gems, bag, new BuildRoomWithPremiumListener(roomType, this), CurrencySink.BUILD_UPGRADE_ROOM);
			}
		}
		else if (!SceneController.Instance.PlayerShip.BuildShip.CanBuildMore())
		{
			UpgradeValue.RoomProperties roomProperties3 = RoomPropertiesManager.Instance.GetRoomProperties(currentlyUpgradingRoom.data.roomType);
			int upgradeTime2 = roomProperties3.upgradeValues[currentlyUpgradingRoom.data.upgradeLevel + 1].upgradeTime;
			int speedupInSeconds2 = (int)(TitanTime.TitanUtcNow().Subtract(currentlyUpgradingRoom.data.upgradeDate).TotalMilliseconds / 1000.0) + currentlyUpgradingRoom.data.speedupInSeconds;
			int num = GameSettingsManager.Instance.ConvertSecondsToPremium(upgradeTime2, speedupInSeconds2, true);
			// When finishing the other upgrade costs no premium, the panel is skipped and the
			// listener is confirmed directly with an empty bag.
			if (num > 0)
			{
				BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeTitle"), string.Format(LocalizationController.instance.Localize("ConfirmPremium_FinishOtherUpgradeMessage"), currentlyUpgradingRoom.data.roomType.GetLocalizedName()), num, null, new FinishOtherUpgradePremiumListener(currentlyUpgradingRoom, roomType, false), CurrencySink.FORCEFINISH_UPGRADE);
			}
			else
			{
				new FinishOtherUpgradePremiumListener(currentlyUpgradingRoom, roomType, false).PremiumPaymentConfirmed(new CurrencyBag());
			}
		}
		else
		{
			BuildRoom(roomType, false, 0);
			BuildUi.Instance.WorldInput.BuildRoomMode = false;
		}
	}

	/// <summary>
	/// Turns the preview into a real build. It resets the dates, speedup and health, sets the level
	/// to startingLevel and enables the behaviours. It then pays for level startingLevel+1, so 0
	/// charges upgradeValues[1], the same cost shown on the button.
	/// </summary>
	public void BuildRoom(RoomType type, bool usePremiumForRest, int startingLevel)
	{
		UpgradeValue.RoomProperties roomProperties = RoomPropertiesManager.Instance.GetRoomProperties(type);
		newRoom.data.buildDate = (newRoom.data.upgradeDate = TitanTime.TitanUtcNow());
		newRoom.data.speedupInSeconds = 0;
		newRoom.data.buildFinished = false;
		newRoom.data.upgradeLevel = startingLevel;
		newRoom.data.health = 100f;
		newRoom.enabled = true;
		newRoom.BuildRoom.enabled = true;
		CameraControl.Instance.CenterOnPos(newRoom.Center);
		CurrencyBag bag = roomProperties.upgradeValues[startingLevel + 1].cost;
		// Module rooms are charged to the module sink, and every other room to the build/upgrade
		// sink.
		CurrencySink type2 = ((type.GetCategory() == RoomCategory.MODULE) ? CurrencySink.BUILD_MODULE : CurrencySink.BUILD_UPGRADE_ROOM);
		// With premium, the bag that is paid comes from ConvertMissingToPremium; that bag is also
		// passed to NewRoomNetwork.
		CurrencyBag currencyBag = ((!usePremiumForRest) ? bag : PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(bag, type2));
		// A failed local payment logs the player bag against the bag to pay and then throws. By
		// then the room data has already been changed and the behaviours enabled.
		if (!PlayerDataManager.Instance.PayLocal(currencyBag, type2, false))
		{
			UnityEngine.Debug.Log("PLAYER BAG - TO PAY BAG:\n" + PlayerDataManager.Instance.CurrencyBag.Compare(currencyBag));
			throw new TitanException(string.Format("Trying to build a {0} lvl {1} but the player doesn't have enough resources.", type, startingLevel));
		}
		Analytics.BuildingRoom(newRoom);
		Analytics.EventRoomStart(newRoom.data.upgradeLevel, newRoom.data.roomType, newRoom.data.roomId);
		SceneController.Instance.PlayerShip.StartCoroutine(SceneController.Instance.PlayerShip.NewRoomNetwork(newRoom, usePremiumForRest, currencyBag));
		BuildUi.Instance.WorldInput.SetSelected(newRoom.BuildRoom, true);
		UpdateBuildNotifications();
		CommonUi.Instance.CloseAllOverlays();
		SceneController.Instance.PlayerShip.UpdateCorridors();
		newRoom.UpdateFloaterPosition(true, true);
		newRoom.BuildRoom.PlayBuildSound();
		BuildUi.Instance.WorldInput.BuildRoomMode = false;
		// Only non-module rooms get a build-finished notification.
		if (!type.IsModule())
		{
			NotificationManager.Instance.SetBuildFinishedNotification(type);
		}
	}

	/// <summary>
	/// Refreshes three levels of badges from CountAvailable: each room button, each category tab,
	/// and the main build button. A negative count adds nothing to the total and hides its badge.
	/// </summary>
	public void UpdateBuildNotifications()
	{
		Dictionary<RoomType, int> dictionary = new Dictionary<RoomType, int>();
		foreach (RoomType key in buildRoomButtons.Keys)
		{
			dictionary.Add(key, SceneController.Instance.PlayerShip.ShipController.CountAvailable(key));
		}
		int num = 0;
		Dictionary<RoomCategory, int> dictionary2 = new Dictionary<RoomCategory, int>();
		foreach (RoomType key2 in dictionary.Keys)
		{
			num += Mathf.Max(dictionary[key2], 0);
			GameObject gameObject = buildRoomButtons[key2].transform.Find("Notification").gameObject;
			if (dictionary[key2] > 0)
			{
				gameObject.SetActive(true);
				gameObject.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = dictionary[key2].ToString();
				if (!dictionary2.ContainsKey(key2.GetCategory()))
				{
					dictionary2.Add(key2.GetCategory(), 0);
				}
				// Only positive counts are summed per category, so a category whose types are all
				// at zero or below has no entry and its tab badge is hidden.
				dictionary2[key2.GetCategory()] += dictionary[key2];
			}
			else
			{
				gameObject.SetActive(false);
			}
			if (dictionary[key2] < 0)
			{
				UnityEngine.Debug.LogWarning(string.Format("Too many {0} rooms for current player level (available:{1} built:{2})", key2, SceneController.Instance.PlayerShip.ShipController.CountAvailable(key2), SceneController.Instance.PlayerShip.ShipController.CountAvailable(key2) - dictionary[key2]));
			}
		}
		foreach (Transform item in base.transform.Find("TabLayout"))
		{
			if (item.name == "ShopTab")
			{
				continue;
			}
			// Tab names are expected to end in three characters that are stripped before parsing,
			// ignoring case; for example, "TurretTab" becomes "Turret". The "ShopTab" tab is
			// skipped above because it has no category.
			RoomCategory key3 = (RoomCategory)Enum.Parse(typeof(RoomCategory), item.name.Substring(0, item.name.Length - 3), true);
			Transform transform = item.Find("Notification");
			if (dictionary2.ContainsKey(key3))
			{
				transform.gameObject.SetActive(true);
				transform.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = dictionary2[key3].ToString();
			}
			else
			{
				transform.gameObject.SetActive(false);
			}
		}
		GameObject gameObject2 = BuildUi.Instance.transform.Find("BuildButton").Find("Notification").gameObject;
		if (num > 0)
		{
			gameObject2.SetActive(true);
			gameObject2.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = num.ToString();
		}
		else
		{
			gameObject2.SetActive(false);
		}
	}

	/// <summary>
	/// Sorts by the level-1 requirement through RoomTypeComparer, then moves each button to the end
	/// of its parent in that order. This orders the buttons within each category container.
	/// List.Sort is not stable, so types with equal requirements can appear in any order.
	/// </summary>
	private void SortButtons()
	{
		List<RoomType> list = new List<RoomType>();
		foreach (RoomType key in buildRoomButtons.Keys)
		{
			list.Add(key);
		}
		list.Sort(new RoomTypeComparer());
		foreach (RoomType item in list)
		{
			buildRoomButtons[item].transform.SetAsLastSibling();
		}
	}

	/// <summary>
	/// An unbuyable button hides its cost, becomes non-interactable and gets the grayscale material
	/// on every Image, inactive ones included. It shows the bridge panel with the reason in that
	/// panel's first text. Setting the material to null restores the default.
	/// </summary>
	private static void SetButtonCanBuy(TitanButton button, bool canBuy, string reason = "")
	{
		button.transform.Find("CostContainer").gameObject.SetActive(canBuy);
		button.SetInteractable(canBuy);
		Image[] componentsInChildren = button.GetComponentsInChildren<Image>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].material = (canBuy ? null : BuildUi.Instance.uiGrayscaleMaterial);
		}
		GameObject gameObject = button.transform.Find("UpgradeBridgePanel").gameObject;
		gameObject.SetActive(!canBuy);
		if (!canBuy)
		{
			gameObject.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = reason;
		}
	}
}
