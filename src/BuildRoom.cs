/*
 * Runs the build and upgrade lifecycle of one ship room and drives its on-screen floaters. Start
 * begins a build if the room's data says one is unfinished, and InitFloaters wires the floater
 * children for the player's ship or destroys them on any other ship. Each TriggerAtInterval call
 * refreshes the progress bar, adds production output for resource rooms and then calls
 * CheckBuildState. CheckBuildState finishes an upgrade once elapsed time reaches its upgrade time,
 * and also expires modules and finishes armory research. The fields in Room.data (buildFinished,
 * upgradeLevel, upgradeDate, speedupInSeconds, resources) are shared state read and written
 * throughout. Floater fields stay null until InitFloaters runs, so each update method checks for
 * null first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ExtensionMethods;

/// <summary>
/// Component on a room object; it reads and writes the sibling Room component's data and the shared
/// singletons for player data, UI and scene state.
/// </summary>
public class BuildRoom : TimedScript
{
	public AudioClip buildSound;

	public AudioClip coinCollectionSound;

	public AudioClip finishSound;

	public AudioClip selectionSound;

	public AudioClip titaniumCollectionSound;

	public AudioClip uraniumCollectionSound;

	public ParticleSystem xpEffect2X2;

	public ParticleSystem xpEffect3X3;

	public Sprite titaniumFullFloater;

	public Sprite uraniumFullFloater;

	public Sprite coinFullFloater;

	private AudioSource audioSource;

	/// <summary>
	/// Time of the last production tick or collection; UpdateResources adds output only for the
	/// time since this mark.
	/// </summary>
	private DateTime lastResourceUpdate;

	private GameObject progressBar;

	private Slider progressSlider;

	private Image progressSliderFill;

	private GameObject resourceFloater;

	private Image resourceFloaterImage;

	private Room room;

	private TextMeshProUGUI timerText;

	private GameObject upgradeFloater;

	private GameObject upgradeIcon;

	private Image progressIcon;

	private GameObject textFloater;

	public Room Room
	{
		// Looks up the Room component on first access and caches it in room, so later direct uses
		// of room work once this getter has run.
		get { return room ?? (room = GetComponent<Room>()); }
	}

	public bool Selected { get; private set; }

	internal void Start()
	{
		audioSource = GetComponent<AudioSource>();
		// Starts the production clock at load, so output before this moment is not counted
		// locally.
		lastResourceUpdate = TitanTime.TitanNow();

		if (!Room.data.buildFinished)
		{
			StartBuild();
		}
	}

	public void InitFloaters()
	{
		// Reading Room here fills the room field that the rest of this method uses directly.
		var uiFloater = Room.UiFloater.transform.Find("Build");
		var worldFloater = Room.WorldFloaterBuild.transform;

		if (room.ParentShip.isPlayer)
		{
			upgradeFloater = worldFloater.Find("UpgradeFloater").gameObject;

			// Each of the three resource floaters is kept only when it matches this room's type
			// and destroyed otherwise, so resourceFloater ends up holding at most one of them, or
			// null for non-production rooms.
			var titaniumFloater = worldFloater.Find("TitaniumFloater").gameObject;
			if (room.data.roomType == RoomType.TITANIUM_FOUNDRY)
				resourceFloater = titaniumFloater.gameObject;
			else
				Destroy(titaniumFloater.gameObject);

			var coinFloater = worldFloater.Find("CoinFloater").gameObject;
			if (room.data.roomType == RoomType.TRADE_CENTER)
				resourceFloater = coinFloater.gameObject;
			else
				Destroy(coinFloater.gameObject);

			var uraniumFloater = worldFloater.Find("UraniumFloater").gameObject;
			if (room.data.roomType == RoomType.URANIUM_REACTOR)
				resourceFloater = uraniumFloater.gameObject;
			else
				Destroy(uraniumFloater.gameObject);
			
			if (resourceFloater != null)
			{
				resourceFloater.SetActive(false);
				resourceFloater.AddComponent<ResourceFloater>().LinkedRoom = room;
				resourceFloaterImage = resourceFloater.GetComponent<Image>();
				// A null override is the "storage not full" state; UpdateResourceFloater compares
				// sprite with overrideSprite to tell whether a full-storage icon is set.
				resourceFloaterImage.overrideSprite = null;
			}

			progressBar = uiFloater.Find("ProgressBar").gameObject;
			progressSlider = progressBar.GetComponentsInChildren<Slider>(true)[0];
			progressSliderFill = progressSlider.transform.Find("Fill Area/Fill").GetComponent<Image>();
			progressBar.SetActive(false);

			upgradeIcon = uiFloater.Find("UpgradeIcon").gameObject;
			upgradeIcon.SetActive(false);


			progressIcon = uiFloater.Find("Icon").GetComponent<Image>();
			progressIcon.gameObject.SetActive(false);

			timerText = uiFloater.Find("TimerText").GetComponent<TextMeshProUGUI>();
			timerText.gameObject.SetActive(false);

			textFloater = uiFloater.Find("TextFloater").gameObject;
			// Only tech labs and armories keep a text floater. Its label key is the camel-cased
			// enum name plus "_TextFloaterText".
			if (Room.data.roomType == RoomType.TECH_LAB || Room.data.roomType == RoomType.ARMORY)
			{
				textFloater.SetActive(false);
				textFloater.transform.Find("Text").GetComponent<TextMeshProUGUI>().text =
					LocalizationController.instance.Localize(Room.data.roomType.ToString().EnumNameToCamelCase() + "_TextFloaterText");
				textFloater.GetComponent<TextFloater>().Init(Room.data.roomType);
			}
			else
			{
				Destroy(textFloater);
			}

			// Brings all floaters in line with the current room state right away instead of
			// waiting for the first interval tick.
			UpdateProgressSlider();
			UpdateUpgradeFloater();
			UpdateTextFloater();

			if (room.data.roomType.IsResourceProduction())
				UpdateResourceFloater();
		}
		else
		{
			// Rooms on non-player ships get no floaters, so every floater field stays null and
			// each update method returns early.
			Destroy(uiFloater.gameObject);
			Destroy(worldFloater.gameObject);
		}
	}

	public void SetResources(float amount)
	{
		// Also resets the production clock, so the next UpdateResources call adds only the time
		// after this new amount was set.
		room.data.resources = amount;
		lastResourceUpdate = TitanTime.TitanNow();
	}

	public override void TriggerAtInterval()
	{
		UpdateProgressSlider();

		if (room.data.roomType.IsResourceProduction())
		{
			UpdateResources();
			UpdateResourceFloater();
		}

		CheckBuildState();
	}

	private void UpdateProgressSlider()
	{
		if (progressBar == null)
			return;

		// The bar shows while building, while the armory has research running, or for a module
		// that is the selected room in world input. The timer text follows the same rule.
		var progressEnabled = !Room.data.buildFinished ||
		                      Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType !=
		                      null ||
		                      Room.data.roomType.GetCategory() == RoomCategory.MODULE && BuildUi.Instance.WorldInput.Selected == this;
		if (progressBar.activeSelf != progressEnabled)
			progressBar.SetActive(progressEnabled);

		if (timerText.gameObject.activeSelf != progressEnabled)
			timerText.gameObject.SetActive(progressEnabled);

		if (upgradeIcon.activeSelf != !Room.data.buildFinished)
			upgradeIcon.SetActive(!Room.data.buildFinished);

		var progressIconEnabled = Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null && SceneController.Instance.CurrentScene == Scene.BUILD;
		if (progressIcon.gameObject.activeSelf != progressIconEnabled)
			progressIcon.gameObject.SetActive(progressIconEnabled);

		if (!progressEnabled)
			return;

		// A near-zero default stops division by zero when no next upgrade entry exists.
		// elapsed/duration is then huge, clamps to 1, and the timer text becomes empty.
		var duration = 0.0000001f;
		float elapsed = 0;

		var increasing = false;
		if (!Room.data.buildFinished)
		{
			var properties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
			// upgradeValues is indexed by target level, so the build in progress uses the entry at
			// upgradeLevel + 1.
			if (properties.upgradeValues.Length > room.data.upgradeLevel + 1)
			{
				duration = properties.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
			}

			// Speedups count as extra elapsed seconds. For example, upgradeTime 600, 200 s since
			// upgradeDate and 100 s of speedup give 300/600 = 0.5, with a timer of 300 s.
			elapsed = (float)TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000f +
			          room.data.speedupInSeconds;
		}
		else
		{
			if (Room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null)
			{
				var currentResearchType = PlayerDataManager.Instance.CurrentResearchType.Value;
				progressIcon.overrideSprite = ResourceLoader.Instance.Load<Sprite>("Armory/Textures/Graphic_Armory_" + currentResearchType.ToString().EnumNameToCamelCase());

				duration = PlayerDataManager.Instance.CurrentResearchTime;
				var dateTime = TitanTime.TitanUtcNow();
				elapsed = (float)dateTime.Subtract(PlayerDataManager.Instance.CurrentResearchStartDate.ToUniversalTime()).TotalSeconds;
				// Finishing here lets the bar end the research locally as soon as its time has run
				// out.
				if (duration < elapsed)
				{
					PlayerDataManager.Instance.FinishResearchLocal();
				}
			}
			else if (Room.data.roomType.GetCategory() == RoomCategory.MODULE)
			{
				progressIcon.overrideSprite = BuildUi.Instance.reverseTimerIcon;
				progressIcon.gameObject.SetActive(true);
				
				duration = GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration;
				// Elapsed is the module duration minus the time left. With a 3600 s duration and
				// 900 s left, elapsed is 2700 and pct is 0.75; the inversion below shows 0.25, so
				// the bar shrinks toward expiry.
				elapsed = duration - (float)Room.data.moduleData.moduleExpirationDate.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
				increasing = true;
			}
		}

		var pctComplete = elapsed / duration;

		pctComplete = Mathf.Clamp01(pctComplete);

		progressSliderFill.sprite = BuildUi.Instance.progressFillSprite;
		if (increasing)
		{
			// For modules the fill shows time remaining rather than progress, using the reverse
			// fill sprite.
			pctComplete = 1 - pctComplete;
			progressSliderFill.sprite = BuildUi.Instance.reverseProgressFillSprite;
		}
		progressSlider.value = pctComplete;

		if (pctComplete < 1)
		{
			// Shows the remaining whole seconds, rounded up so a partial second still counts.
			timerText.text = Mathf.CeilToInt(duration - elapsed).FormatAsDurationDynamic();
		}
		else
		{
			timerText.text = string.Empty;
		}
	}

	public void StartBuild()
	{
		// Floater fields may still be null when Start calls this before InitFloaters, hence the
		// null checks below.
		Room.data.buildFinished = false;
		if (progressBar != null)
			progressBar.SetActive(true);
		if (upgradeIcon != null)
			upgradeIcon.SetActive(true);
		if (timerText != null)
			timerText.gameObject.SetActive(true);

		UpdateProgressSlider();
		UpdateUpgradeFloater();
		room.UpdateModel();

		ResourcesPanel.Instance.UpdateResources(false);
	}

	private void UpdateResources()
	{
		// Speed and capacity come from the current level's values; speed is per hour and is scaled
		// by the module production bonus.
		var upgradeValues = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.RoomUpgradeValue>(Room.data.roomType, room.data.upgradeLevel);

		var dateTime = TitanTime.TitanNow();
		var timeDelta = dateTime.Subtract(lastResourceUpdate).TotalSeconds;
		// The mark is moved before adding, so each elapsed interval is counted exactly once.
		lastResourceUpdate = dateTime;
		var timeToAdd = (float)timeDelta;

		var bonus = room.ModuleBonuses.production;
		// 3600 is per hour
		room.data.resources += timeToAdd * upgradeValues.speed / 3600 * bonus;
		// Stored output never exceeds capacity. For example, speed 360/h, 10 s and bonus 1 add
		// 1.0, up to capacity.
		room.data.resources = Math.Min(upgradeValues.capacity, room.data.resources);
	}

	public void PlayXpEffect()
	{
		if (SceneController.Instance.CurrentScene != Scene.BUILD)
			return;

		ParticleSystem prefab;
		// Picks the prefab by room footprint: width 2 uses the 2x2 effect, otherwise height 3 uses
		// the 3x3 effect, and any other size throws.
		if (room.data.roomType.Size().x == 2) prefab = xpEffect2X2;
		else if (room.data.roomType.Size().y == 3) prefab = xpEffect3X3;
		else throw new TitanException("Unknown room size for room xp effect : " + room.data.roomType.Size(), -1);

		var xpEffect = Instantiate(prefab);
		xpEffect.transform.SetParent(room.ModelContainer);
		xpEffect.transform.localPosition = Vector3.zero;

		// The effect object is destroyed after one particle-system duration.
		Destroy(xpEffect.gameObject, xpEffect.duration);
	}

	public void CheckBuildState()
	{
		if (room.data.buildFinished)
		{
			//Module expiration
			if (Room.data.roomType.GetCategory() == RoomCategory.MODULE && Room.ParentShip.isPlayer)
			{
				// An expired module is removed in this order: it is hidden and detached, dropped
				// from the ship controller, the ship's Rooms cache is cleared, any selection is
				// dropped, corridors are rebuilt, and only then are its bonuses cleared and the
				// object destroyed.
				if (Room.data.moduleData.moduleExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow())
				{
					room.gameObject.SetActive(false);
					room.transform.SetParent(null);
					room.ParentShip.ShipController.RemoveRoom(room.data);
					room.ParentShip.Rooms = null;
					if (SceneController.Instance.CurrentScene == Scene.BUILD)
						BuildUi.Instance.WorldInput.Deselect();
					room.ParentShip.UpdateCorridors(false);
					Room.ClearModuleBonuses();
					Destroy(room.gameObject);
				}
				else if (Room.data.moduleData.stardustExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow())
				{
					// When the stardust period has passed but the module has not expired, the
					// bonuses are recalculated.
					Room.SetModuleBonuses();
				}
			}
			//Armory research finish
			else if (Room.data.roomType == RoomType.ARMORY)
			{
				if (PlayerDataManager.Instance.CurrentResearchType != null)
				{
					var finishDate = PlayerDataManager.Instance.CurrentResearchStartDate +
					                 TimeSpan.FromSeconds(PlayerDataManager.Instance.CurrentResearchTime);
					// Research that is still running leaves everything unchanged until a later
					// tick.
					if (finishDate > TitanTime.TitanUtcNow())
					{
						return;
					}
					
					EditRoomPanel.Instance.UpdateButtons();
					PlayerDataManager.Instance.FinishResearchLocal();
				}
			}
			return;
		}

		//Building completion
		var upgradeValue = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType).upgradeValues[room.data.upgradeLevel + 1];
		var duration = upgradeValue.upgradeTime;
		var elapsed = (float)TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate).TotalMilliseconds / 1000f + room.data.speedupInSeconds;

		if (elapsed < duration)
			return;
		
		// Level 0 is the first build; only real upgrades cancel the pending upgrade-finished
		// notification.
		if (room.data.upgradeLevel > 0)
		{
			NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
		}

		// The level is raised before analytics, XP and the messages, so they all report the new
		// level.
		room.data.upgradeLevel++;
		Analytics.EventRoomNormalFinish(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
		PlayerDataManager.Instance.WinXp(upgradeValue.xpReward);

		if (SceneController.Instance.CurrentScene == Scene.BUILD)
		{
			room.ParentShip.BuildShip.PlayRoomDialogIfNeeded(room.data.roomType);
			PlayXpEffect();
		}
		else
		{
			// After the increment, a level above 1 means an upgrade and level 1 means a first
			// build, which chooses the message.
			if (room.data.upgradeLevel > 1)
			{
				MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomUpgradeFinished"), room.data.roomType.GetLocalizedName(), room.data.upgradeLevel));
			}
			else
			{
				MessageSystem.Instance.InfoMessage(string.Format(LocalizationController.instance.Localize("Build_RoomBuildFinished"), room.data.roomType.GetLocalizedName()));
			}

			// Outside the build scene the room is remembered, so the build ship can handle it
			// later.
			room.ParentShip.BuildShip.NewlyUpgradedRoom = Room;
		}

		// Set before the refresh calls below, because several of them (such as
		// RequirementsForUpgradeFulfilled) read buildFinished.
		room.data.buildFinished = true;

		if (room.data.roomType.GetCategory() == RoomCategory.MODULE)
		{
			// A finished module's lifetime starts at completion time and lasts the configured
			// module duration.
			room.data.moduleData.moduleExpirationDate = TitanTime.TitanUtcNow() +
			                                            TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.moduleDuration);
			room.SetModuleBonuses();
		}

		AllianceButtons.Instance.UpdateButtons();

		UpdateStatusAfterUpgrade(true);
		PlayFinishSound();
		UpdateUpgradeFloater();
		EditRoomPanel.Instance.UpdateButtons();
		PlayerAvatar.Instance.UpdatePlayerInfos();
		MiscButtons.Instance.UpdateButtons();

		// Only reaching exactly the bridge level required for leagues triggers a league data sync.
		if (Room.data.roomType == RoomType.BRIDGE && Room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
		{
			LeagueRankingWindow.Instance.SyncLeagueData();
		}
	}

	public void UpdateStatusAfterUpgrade(bool checkConsistencyWithServer = false)
	{
		// A bridge upgrade can change the ship itself, so ship upgrade state, build notifications
		// and resources are refreshed, and an open build menu is reopened to redraw it.
		if (room.data.roomType == RoomType.BRIDGE)
		{
			room.ParentShip.CheckShipUpgrade();

			BuildMenu.Instance.UpdateBuildNotifications();
			ResourcesPanel.Instance.UpdateResources(false);
			// Refresh build menu if open
			if (BuildMenu.Instance.gameObject.activeSelf)
				BuildMenu.Instance.Open();
		}
		// Every room's upgrade floater is refreshed, not just this one, because affordability and
		// free builders are shared across the ship.
		for (var i = 0; i < room.ParentShip.Rooms.Length; i++)
		{
			room.ParentShip.Rooms[i].BuildRoom.UpdateUpgradeFloater();
		}

		BuildUi.Instance.WorldInput.UpdateRoomInfoText();
		EditRoomPanel.Instance.UpdateButtons();
		room.UpdateModel();
		if (checkConsistencyWithServer)
			room.CheckConsistencyWithServer();
		if (room.data.roomType.IsStorage())
			ResourcesPanel.Instance.UpdateResources(false);
		// Ability and turret rooms affect the ship's weapons, so the cannons are set up again.
		if (room.data.roomType.IsAbility() || Room.data.roomType.GetCategory() == RoomCategory.TURRET)
			Room.ParentShip.SetupCanons();
		UpdateTextFloater();
	}

	public void UpdateResourceFloater()
	{
		if (resourceFloater == null)
			return;

		// The floater shows only in the build scene when not loading, the room is finished, it
		// holds at least 2 units, and it holds at least 1% of its level's capacity. For capacity
		// 1000 that means at least 10; for capacity 100, the 2-unit minimum applies.
		if (SceneController.Instance.CurrentScene == Scene.BUILD && !SceneController.Instance.LoadingScene &&
		    Room.data.resources >= 2 && room.data.buildFinished)
		{
			if (Room.data.roomType == RoomType.TITANIUM_FOUNDRY && Room.data.resources >=
			    0.01f *
			    RoomPropertiesManager.Instance
				    .GetRoomUpgradeValues<UpgradeValue.TitaniumFoundryRoomUpgradeValue>(RoomType.TITANIUM_FOUNDRY,
					    Room.data.upgradeLevel).capacity ||
			    Room.data.roomType == RoomType.TRADE_CENTER && Room.data.resources >=
			    0.01f *
			    RoomPropertiesManager.Instance
				    .GetRoomUpgradeValues<UpgradeValue.TradeCenterRoomUpgradeValue>(RoomType.TRADE_CENTER,
					    Room.data.upgradeLevel).capacity ||
			    Room.data.roomType == RoomType.URANIUM_REACTOR && Room.data.resources >=
			    0.01f *
			    RoomPropertiesManager.Instance
				    .GetRoomUpgradeValues<UpgradeValue.UraniumReactorRoomUpgradeValue>(RoomType.URANIUM_REACTOR,
					    Room.data.upgradeLevel).capacity)
			{
				//Check if there's still space in storages
				var full = Room.data.roomType == RoomType.TITANIUM_FOUNDRY &&
				           Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE) <=
				           PlayerDataManager.Instance.Titanium ||
				           Room.data.roomType == RoomType.TRADE_CENTER &&
				           Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT) <=
				           PlayerDataManager.Instance.Coins ||
				           Room.data.roomType == RoomType.URANIUM_REACTOR &&
				           Room.ParentShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) <=
				           PlayerDataManager.Instance.Uranium;
				// Image.overrideSprite returns the base sprite when no override is set, so
				// equality means the full icon isn't applied yet; each branch changes the sprite
				// only on a state change.
				if (full && resourceFloaterImage.sprite == resourceFloaterImage.overrideSprite)
				{
					Sprite sprite;
					switch (Room.data.roomType)
					{
						case RoomType.TITANIUM_FOUNDRY:
							sprite = titaniumFullFloater;
							break;
						case RoomType.URANIUM_REACTOR:
							sprite = uraniumFullFloater;
							break;
						case RoomType.TRADE_CENTER:
							sprite = coinFullFloater;
							break;
						default:
							throw new TitanException("Unknown resource production room : " + Room.data, -1);
					}
					resourceFloaterImage.overrideSprite = sprite;
				}
				else if (!full && resourceFloaterImage.sprite != resourceFloaterImage.overrideSprite)
				{
					resourceFloaterImage.overrideSprite = null;
				}
				if (!resourceFloater.activeSelf)
					resourceFloater.SetActive(true);
				return;
			}
		}
		if (resourceFloater.activeSelf)
			resourceFloater.SetActive(false);
	}

	public bool IsResourceFloaterActive()
	{
		// Needs InitFloaters to have set resourceFloater, meaning a production room on the
		// player's ship.
		return resourceFloater.activeSelf;
	}

	public void UpdateUpgradeFloater()
	{
		if (upgradeFloater == null)
			return;

		// Shown only for non-module rooms that can be upgraded and afforded, in the build scene,
		// while the number of busy builders is below the player's builder count.
		upgradeFloater.SetActive(Room.data.roomType.GetCategory() != RoomCategory.MODULE &&
		                         CanUpgrade() &&
		                         SceneController.Instance.CurrentScene == Scene.BUILD &&
		                         SceneController.Instance.PlayerShip.BuildShip.BusyBuilders() <
		                         PlayerDataManager.Instance.BuilderCount);
	}

	private bool CanUpgrade()
	{
		if (!RequirementsForUpgradeFulfilled())
			return false;
		var properties = RoomPropertiesManager.Instance.GetRoomProperties(Room.data.roomType);
		if (properties == null)
			throw new TitanException("No upgrade values for " + @room.data.roomType, -1);
		var values = properties.upgradeValues;

		// The next level's cost, at upgradeLevel + 1, decides whether the player can pay.
		var upgradeValues = values[room.data.upgradeLevel + 1];

		return PlayerDataManager.Instance.CanPay(upgradeValues.cost);
	}

	public bool RequirementsForUpgradeFulfilled()
	{
		// The room must be finished, and the ship must allow this room type to reach the next
		// level.
		return room.data.buildFinished && room.ParentShip.BuildShip.CanUpgrade(room.data.roomType, room.data.upgradeLevel + 1);
	}

	internal void OnEnable()
	{
		// A room marked destroyed is restored when re-enabled, and its model is rebuilt.
		if (Room.data.destroyed)
		{
			room.data.destroyed = false;
			room.UpdateModel();
		}

		room.UpdateAbilityIcon();

		UpdateUpgradeFloater();
		UpdateTextFloater();
	}

	internal void OnDisable()
	{
		// Hides every floater this component owns and clears selection, so a disabled room leaves
		// no UI behind.
		if (resourceFloater != null)
			resourceFloater.SetActive(false);
		if (upgradeFloater != null)
			upgradeFloater.SetActive(false);
		if (progressBar != null)
			progressBar.SetActive(false);
		if (upgradeIcon != null)
			upgradeIcon.SetActive(false);
		if (timerText != null)
			timerText.gameObject.SetActive(false);
		if (textFloater != null)
			textFloater.SetActive(false);
		if (progressIcon != null)
			progressIcon.gameObject.SetActive(false);
		Deselect();
	}

	public void UpdateTextFloater()
	{
		if (textFloater == null)
			return;

		// Text floaters show only in the build scene, for finished rooms, and not while the world
		// input is in build-room mode.
		if (SceneController.Instance.CurrentScene != Scene.BUILD || !Room.data.buildFinished ||
		    BuildUi.Instance.WorldInput.BuildRoomMode)
		{
			textFloater.SetActive(false);
			return;
		}

		switch (Room.data.roomType)
		{
			case RoomType.TECH_LAB:
				var activate = false;
				// Tech lab: active if some module type not yet on the ship has a level from 1 up
				// that the player can pay for, with a requirement at or below this lab's level.
				foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
				{
					if (type.GetCategory() != RoomCategory.MODULE ||
					    Room.ParentShip.GetAllRoomsOfType(type).Count != 0)
						continue;
					var upgradeValues = RoomPropertiesManager.Instance.GetRoomProperties(type);
					for (var i = 1; i < upgradeValues.upgradeValues.Length; i++)
					{
						if (!PlayerDataManager.Instance.CanPay(upgradeValues.upgradeValues[i].cost) ||
						    !(upgradeValues.upgradeValues[i].requirement <= Room.data.upgradeLevel))
							continue;

						activate = true;
						break;
					}
					if (activate)
						break;
				}
				textFloater.SetActive(activate);
				break;
			case RoomType.ARMORY:
				textFloater.SetActive(false);
				// Armory: active only when no research is running and some research line has a
				// next level whose coin cost is affordable and whose required armory level is met.
				if (PlayerDataManager.Instance.CurrentResearchType == null)
				{
					var currentResearchUpgrades = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades;
					foreach (var type in ArmoryManager.GetResearchArmoryData().Keys)
					{
						// currentResearchUpgrades[type] + 1 is the next research index; the length
						// check skips lines that are already at max.
						if (ArmoryManager.GetResearchArmoryData()[type].Length >
						    currentResearchUpgrades[type] + 1)
						{
							var nextResearchData = ArmoryManager.GetResearchArmoryData()[type][currentResearchUpgrades[type] + 1];
							if (nextResearchData.coinCost <= PlayerDataManager.Instance.Coins &&
							    nextResearchData.requiredArmoryLevel <= Room.data.upgradeLevel)
							{
								textFloater.SetActive(true);
								break;
							}
						}
					}
				}

				break;
				
		}
	}

	public void Select()
	{
		Selected = true;

		// Animation
		if (!LeanTween.isTweening(gameObject))
		{
			var y = transform.position.y;
			// Bounces 0.5 units up over 0.1 s, then back to the stored height over another 0.1 s.
			LeanTween.moveY(gameObject, y + 0.5f, 0.1f).setEase(LeanTweenType.easeInOutSine);
			LeanTween.moveY(gameObject, y, 0.1f).setEase(LeanTweenType.easeInOutSine).setDelay(0.1f);
		}
		
		Room.ApplySelectedEffect(true);
		
		if (audioSource == null)
		{
			audioSource = GetComponent<AudioSource>();
		}
		audioSource.PlayOneShot(selectionSound);
	}

	public void Deselect()
	{
		Selected = false;

		Room.ApplySelectedEffect(false);
	}

	/// <summary>
	/// Builds a walk between rooms: this room's door and the cell in front of it are put before the
	/// given path, and the target room's door is added at the end.
	/// </summary>
	private List<GraphNode> GetFullPathTo(KeyValuePair<Room, List<GraphNode>> pair)
	{
		var path = new List<GraphNode>(pair.Value);

		var targetRoom = pair.Key;

		//Start node
		var doorPos = room.data.GetDoorPositionInGrid();
		path.Insert(0, new GraphNode(doorPos.x, doorPos.y, GraphNodeType.OPEN));
		var doorFrontPos = room.data.GetDoorFrontPositionInGrid();
		path.Insert(1, new GraphNode(doorFrontPos.x, doorFrontPos.y, GraphNodeType.OPEN));

		//End node
		var endDoorPos = targetRoom.data.GetDoorPositionInGrid();
		path.Add(new GraphNode(endDoorPos.x, endDoorPos.y, GraphNodeType.OPEN));

		return path;
	}

	public void PlayBuildSound()
	{
		if (audioSource == null)
		{
			audioSource = GetComponent<AudioSource>();
		}
		audioSource.PlayOneShot(buildSound);
	}

	public void PlayFinishSound()
	{
		if (audioSource == null)
		{
			audioSource = GetComponent<AudioSource>();
		}
		// The audio source is fetched first, but the finish sound plays only in the build scene.
		if (SceneController.Instance.CurrentScene != Scene.BUILD)
			return;
		audioSource.PlayOneShot(finishSound);
	}

	public void PlayResourceCollectionSound()
	{
		// Only the three production room types have a collection sound; any other type throws.
		switch (Room.data.roomType)
		{
			case RoomType.TITANIUM_FOUNDRY:
				audioSource.PlayOneShot(titaniumCollectionSound);
				break;
			case RoomType.URANIUM_REACTOR:
				audioSource.PlayOneShot(uraniumCollectionSound);
				break;
			case RoomType.TRADE_CENTER:
				audioSource.PlayOneShot(coinCollectionSound);
				break;
			default:
				throw new TitanException("Trying to play collection sound on not production room", -1);
		}
	}

	public void PlaySelectionSound()
	{
		audioSource.PlayOneShot(selectionSound);
	}
}
