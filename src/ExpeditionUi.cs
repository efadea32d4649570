/*
 * Runs the expedition map screen: it lays out stage and treasure markers and the dotted path
 * markers between them over the world map, moves the ship indicator along those paths, and drives
 * the chest-opening and premium-chest flows with their server calls. Init must run first, because
 * it fills nearly every field the other members read. UpdateUI rebuilds the screen from the stored
 * expedition state. When SceneController.MustAnimateExpeditionState is set, it hands off to the
 * post-battle dialogue and then to AnimateStageIndicator, which calls UpdateUI again once the ship
 * arrives. The shared fields animationInProgress, stageIndicatorWorldPos, paths and
 * waitForPremiumconfirmation link the frame loop, the coroutines and the button handlers.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using TMPro;

using ExtensionMethods;

using Newtonsoft.Json;


public class ExpeditionUi : MonoBehaviour{
	public const string PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY = "PLAYER_PREFS_KEY_EXPEDITION_LAST_RESET_TIME_OF_DAY";
	/// <summary>
	/// Added to a dialogue name to build the PlayerPrefs key that marks the dialogue as played. The
	/// key is set to 1 once the dialogue starts, and a missing key reads as 0, which means unseen.
	/// </summary>
	public const string PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX = "_SEEN";

	public GameObject expeditionRoomTypeModifierPrefab;

	public RectTransform stageIndicatorPrefab;
	public RectTransform locationFloaterPrefab;
	public RectTransform pathPrefab;
	public Sprite locationSpriteConquered, locationSpriteEnemy, pathSpriteConquered, pathSpriteEnemy;

	/// <summary>
	/// Together with floaterScaleMin, this maps camera zoom linearly to marker scale as scale =
	/// zoom * (max - min) + min. For example, with min 0.5, max 1.5 and zoom 0.25, the scale is
	/// 0.75.
	/// </summary>
	public float floaterScaleMax;
	public float floaterScaleMin;
	public Material standardChestRef, premiumChestRef;

	public Sprite premiumChestOpen, premiumChestClosed, 
		basicChestOpen, basicChestClosed, 
		VictoryFloater, EnemyPlayerSprite;

	public GameObject treasureModelContainerPrefab;
	public Transform rewardLinePrefab;
	public ExpeditionResetWindow expeditionResetWindowPrefab;
	public EventExpeditionRewardWindow eventExpeditionRewardWindowPrefab;
	
	public TitanButton resetButton;

	/// <summary>
	/// Assigned in Init. UpdateCurrentIndicatorPosition reads the scale limits through this
	/// property rather than through this.
	/// </summary>
	public static ExpeditionUi Instance { get; private set; }
	public StarmapWorldInput WorldInput { get; private set; }

	public GameObject treasureModelContainer;
	public Transform treasureModelBottom { get; private set; }
	public Transform treasureModelLid { get; private set; }
	private Transform particleAnimation;
	/// <summary>
	/// The number of seconds PlayAnimationThenReset waits before it turns on the reveal particles.
	/// </summary>
	public const float PARTICLE_DELAY = 0.9f;
	private GameObject normalUiContainer, standardChestUIContainer, premiumChestUIContainer, freePremiumChestContainer;

	private TextMeshProUGUI eventTimerText;

	private Transform overlayContainer;
	private List<GameObject> overlays;

	RectTransform stageIndicator;
	TitanButton stageIndicatorButton;
	/// <summary>
	/// Set while the premium purchase panel is showing. Update polls it every frame and shows the
	/// premium chest again once no purchase, shop, confirm panel or monetization flow is active.
	/// ConfirmBuyPremiumChest, ResetPremiumChest and the premium server-failure path clear it.
	/// </summary>
	private bool waitForPremiumconfirmation = false;

	private Transform rewardPanelContainer;
	private Transform eventRewardPanel;

	/// <summary>
	/// True while AnimateStageIndicator is moving the ship. In that state, UpdateUI shows no active
	/// encounter or treasure, leaves the indicator position alone, and queues the
	/// treasure-to-location leg that leads into the current stage.
	/// </summary>
	private bool animationInProgress = false;

	/// <summary>
	/// A pool of path marker overlays that UpdateUI reuses by index. Each array holds the marker's
	/// world position, then the leg's origin, then the leg's goal. Only the first entry is read
	/// again, by UpdatePathPositions.
	/// </summary>
	private Dictionary<RectTransform, Vector3[]> paths;

	/// <summary>
	/// Rebuilt on every UpdateUI call, in layout order. AnimateStageIndicator switches these
	/// markers to the conquered sprite one after another as the ship covers the distance.
	/// </summary>
	private List<RectTransform> pathsTobeAnimated;

	/// <summary>
	/// The world point the ship indicator follows. UpdateCurrentIndicatorPosition turns it into a
	/// viewport anchor.
	/// </summary>
	private Vector3 stageIndicatorWorldPos = Vector3.zero;

	/// <summary>
	/// A horizontal world offset added to the attack floater position before the camera centers on
	/// it, so the floater sits beside the centre of the view.
	/// </summary>
	public float attackfloaterOffset;

	public void Init(){
		Instance = this;
		// Takes the first StarmapWorldInput under this object, including inactive ones. If there
		// is none, indexing the empty array throws.
		WorldInput = GetComponentsInChildren<StarmapWorldInput>(true)[0];

		//initialize scene panels
		ExpeditionResetWindow resetWindow = GameObject.Instantiate(expeditionResetWindowPrefab);
		resetWindow.gameObject.SetActive(false);
		CommonUi.Instance.AddOverlay(resetWindow.gameObject);
		resetWindow.Init();

		EventExpeditionRewardWindow eventExpeditionRewardWindow = GameObject.Instantiate(eventExpeditionRewardWindowPrefab);
		eventExpeditionRewardWindow.gameObject.SetActive(false);
		CommonUi.Instance.AddOverlay(eventExpeditionRewardWindow.gameObject);
		eventExpeditionRewardWindow.Init();

		standardChestUIContainer = ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI").gameObject;
		premiumChestUIContainer = ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI").gameObject;
		// Both chest panels start hidden. TreasureClicked, OpenPremiumChestUi and Update are what
		// show them.
		standardChestUIContainer.SetActive(false);
		premiumChestUIContainer.SetActive(false);

		//move the particle effects to the right spot
		ChestUIWindow.Instance.transform.Find("RewardReveal").SetParent(CameraControl.Instance.CameraTopOverlayUi.transform);
		particleAnimation = CameraControl.Instance.CameraTopOverlayUi.transform.Find("RewardReveal");
		particleAnimation.transform.localPosition = new Vector3(-0.16f, -0.2f, 26f);

		overlayContainer = transform.Find("FloaterContainer");
		normalUiContainer = transform.Find("NormalUI").gameObject;
		overlays = new List<GameObject>();

		// Button and title texts are localized once here. The premium gem cost is set in UpdateUI
		// instead, because it depends on the current expedition's settings.
		ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI/OpenButtonGems/Content/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Open");
		ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI/SkipButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Skip");
		ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_FoundPremiumChest");
		ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI/Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Bonus");
		ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_FoundStandardChest");
		ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/OpenButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Open");

		// The bonus banner inside the standard chest panel. Only TreasureClicked(true) shows it,
		// and TreasureCollectedInternal or the premium failure path hide it.
		freePremiumChestContainer = ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/Image").gameObject;
		ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/Image/Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_Bonus");
		ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/Image/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Expedition_FreePremiumChest");


		//create the location indicator that moves along with the expedition
		stageIndicator = Instantiate(stageIndicatorPrefab);
		stageIndicatorButton = stageIndicator.GetComponent<TitanButton>();
		stageIndicatorButton.onClick.AddListener(() => StageIndicatorClicked());
		AddOverlay(stageIndicator.gameObject);

		resetButton = transform.Find("NormalUI/ButtonContainer/ResetButton").GetComponent<TitanButton>();
		eventTimerText = transform.Find("NormalUI/EventTimer/Text").GetComponent<TextMeshProUGUI>();

		paths = new Dictionary<RectTransform, Vector3[]>();

		//create the treasure model and reveal effect
		treasureModelContainer = Instantiate(treasureModelContainerPrefab);
		treasureModelContainer.transform.parent = null;
		// Placing the chest under the model overlay camera keeps it drawn over the map. The local
		// position on the next line overrides whatever world position SetParent kept.
		treasureModelContainer.transform.SetParent(CameraControl.Instance.CameraModelOverlay.transform);
		treasureModelContainer.transform.localPosition = new Vector3(0, -0.07f, 1.2f);


		// Sets a base local rotation about Y, and Rotate then applies a further Euler turn in the
		// model's own space.
		treasureModelContainer.transform.localRotation = new Quaternion(0, 1, 0, 1);
		treasureModelContainer.transform.Rotate(new Vector3(10, 160, 20));

		treasureModelBottom = treasureModelContainer.transform.Find("TreasureChests").GetComponent<Transform>();
		// The lid is a child of TreasureChests. The chest-opening code swaps the material on both
		// parts together so the whole chest matches.
		treasureModelLid = treasureModelBottom.transform.Find("Lid").GetComponent<Transform>();

        treasureModelContainer.SetActive(false);

		particleAnimation.gameObject.SetActive(false);

		animationInProgress = false;
		waitForPremiumconfirmation = false;

		rewardPanelContainer = transform.Find("RewardPanel/RewardContainer");
		eventRewardPanel = transform.Find("EventRewardPanel");

		// Keeps the ship picture in the indicator current when the skin changes. OnDestroy removes
		// this subscription.
		ShipSkin.UpdatePlayerShipIcons += UpdatePlayerShipIcon;
	}

	private void UpdatePlayerShipIcon()
	{
		// Called for skin-change events and also on every indicator reposition, so the texture is
		// refreshed often.
		stageIndicator.Find("ShipIcon").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconTexture();
	}

	public void OnDestroy()
	{
		ShipSkin.UpdatePlayerShipIcons -= UpdatePlayerShipIcon;
	}

	void Update(){
        //simple update function that gets called every frame
		if (waitForPremiumconfirmation){
			// Shows the premium chest again only when all four purchase-related flows are closed.
			// The wait flag is not cleared here, so this block runs every frame until
			// ConfirmBuyPremiumChest, ResetPremiumChest or the failure path clears it.
			if (!IapController.Instance.PurchaseInProgress &&
				!PremiumShopMenu.Instance.gameObject.activeSelf && 
				!BuildUi.Instance.IsConfirmPremiumPanelOpen() && 
				!MonetizationManager.Instance.InProgress){

				ChestUIWindow.Instance.gameObject.SetActive(true);
				treasureModelContainer.SetActive(true);
				premiumChestUIContainer.SetActive(true);
				WorldInput.gameObject.SetActive(false);
			}
		}

		// update event timer
		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		if (expSettings.eventExpeditionSettings != null) {
			// Computes the whole seconds from now until availableUntil, both in UTC, truncated
			// toward zero. For example, 90.7 seconds left gives 90.
			int timeLeftSeconds = (int)(expSettings.eventExpeditionSettings.availableUntil.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds);
			eventTimerText.text = string.Format(LocalizationController.instance.Localize("Event_EndsIn"), timeLeftSeconds.FormatAsDurationDynamic());

			// return to starmap once event ends
			if (timeLeftSeconds <= 0) {
				SceneController.Instance.SwitchToStarmapScene();
			}
		}
	}
		
	public void PlayEntryDialogueIfNecessary() {
		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// The key combines the expedition id and the tier. For expedition id abc at tier 2, it is
		// ExpeditionDynamicDialogue_abc_T2_Entry.
		string dialogueName = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_Entry";
		// Plays only on the first stage while an encounter is waiting, and only once per
		// expedition and tier. The seen flag is stored as soon as the dialogue starts.
		if (PlayerPrefs.GetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 0) == 0 && expState.stage == 0 && expState.encounter != null && DialogController.Instance.Exists(dialogueName)) {
			DialogController.Instance.PlayDialogDynamic(dialogueName);
			PlayerPrefs.SetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 1);
		}
	}

	public void PlayPreBattleDialogueIfNecessary() {
		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// The stage in the name is one-based: stage 0 gives _S1_PreBattle. When the dialogue ends,
		// preBattleDialogueDone opens the hero selection overlay.
		string dialogueName = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_S" + (expState.stage + 1) + "_PreBattle";
		if (PlayerPrefs.GetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 0) == 0 && DialogController.Instance.Exists(dialogueName)) {
			DialogController.Instance.PlayDialogDynamic(dialogueName, preBattleDialogueDone);
			PlayerPrefs.SetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 1);
		}
	}

	private void preBattleDialogueDone() {
		CommonUi.Instance.SwitchOverlay(FightHeroSelectionUI.Instance.gameObject, false);
	}

	public void PlayPostBattleDialogueIfNecessary() {
		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];
		string dialogueName = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + expState.tier + "_S" + (expState.stage + 1) + "_PostBattle";
		// Whichever branch runs, MoveShipToNextTreasure runs exactly once: either as the callback
		// after the dialogue closes, or right away when there is nothing to play.
		if (PlayerPrefs.GetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 0) == 0 && DialogController.Instance.Exists(dialogueName)) {
			DialogController.Instance.PlayDialogDynamic(dialogueName, MoveShipToNextTreasure);
			PlayerPrefs.SetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 1);
		}
		else {
			MoveShipToNextTreasure();
		}
	}

	public void PlayTierCompletedDialogueIfNecessary(DialogController.Callback callback) {
		ExpeditionState expState = PlayerDataManager.Instance.MapState.multiExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// Uses tier minus one because the completed tier has already been left behind. For
		// example, tier 3 plays the T2_Completed dialogue.
		string dialogueName = "ExpeditionDynamicDialogue_" + SceneController.Instance.CurrentExpeditionId + "_T" + (expState.tier - 1) + "_Completed";
		Debug.Log("playing completion dialogue: " + dialogueName);
		if (PlayerPrefs.GetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 0) == 0 && DialogController.Instance.Exists(dialogueName)) {
			DialogController.Instance.PlayDialogDynamic(dialogueName, callback);
			PlayerPrefs.SetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 1);
		}
		else {
			// Invoking the callback directly keeps the caller's continuation running when no
			// dialogue plays.
			callback.Invoke();
		}
	}

	/// <summary>
	/// Returns true only when the dialogue started, in which case the callback fires later. On
	/// false, this method never invokes the callback, so the caller must continue on its own.
	/// </summary>
	public bool PlayExpeditionStarmapDialogueIfNecessary(string expeditionId, string dialogueType, DialogController.Callback callback) {
		string dialogueName = "ExpeditionDynamicDialogue_" + expeditionId + "_" + dialogueType;
		if (PlayerPrefs.GetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 0) == 0 && DialogController.Instance.Exists(dialogueName)) {
			DialogController.Instance.PlayDialogDynamic(dialogueName, callback);
			PlayerPrefs.SetInt(dialogueName + PLAYER_PREFS_KEY_DIALOGUE_SEEN_SUFFIX, 1);
			return true;
		}
		return false;
	}

	public void PlayResetReminderDialogue() {
		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		if (!DialogController.Instance.gameObject.activeSelf) {
			// Skipped while another dialogue is active. Event expeditions use the name with the
			// Event prefix. No seen flag is stored, so the reminder can play again.
			DialogController.Instance.PlayDialogDynamic(((expSettings.eventExpeditionSettings != null) ? "Event" : string.Empty) + "ExpeditionDialogue_ResetReminder");
		}
	}

	public void UpdateUI(){
		// Rebuilds the screen from the stored state. It returns early when there is no state for
		// the current expedition or when this object is inactive, so SetEnabled has to activate
		// the object before calling it.
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		if (expState == null){
			return;
		}

		if (!base.gameObject.activeSelf){
			return;
		}

        GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];

		//update text fields
		ChestUIWindow.Instance.transform.Find("ChestUI/PremiumUI/OpenButtonGems/Content/Cost/Amount").GetComponent<TextMeshProUGUI>().text = (expSettings.premiumRewardCost).ToString();
		normalUiContainer.transform.Find("ButtonContainer/RewindPanel/Text").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.CurrencyBag.chronoSphere.ToString();
		eventTimerText.transform.parent.gameObject.SetActive(expSettings.eventExpeditionSettings != null);

		//update path positions
		foreach(var a in paths.Keys) a.gameObject.SetActive(false);
		pathsTobeAnimated = new List<RectTransform>();
		int count = 0;
		int pathCount = 0;
		// Each stage is a location followed by a treasure, and count is the stage index.
		// stageTreasures is indexed with the same count, so both lists must cover the stages up to
		// maxStage.
		foreach(var location in ExpeditionController.Instance.stageLocations){
			if (count >= expSettings.maxStage) {
				location.Floater.SetActive(false);
				continue;
			}

			location.Floater.SetActive (true);

			EncounterData enc = null;
			// Only the current stage shows an encounter, and only when no ship animation is
			// running. A boss stage renames the encounter after its hero and flags it as human,
			// and the camera centers on that location.
			bool thisHasEncounter = !animationInProgress && expState.stage == count && expState.encounter != null;
			if (thisHasEncounter) {
				enc = expState.encounter;
				if (expState.bossStages.ContainsKey(expState.stage.ToString())) {
					enc.name = GachaUi.Instance.GetHeroType(expState.bossStages[expState.stage.ToString()]).GetLocalizedName();
					enc.isHuman = true;
				}
				CameraControl.Instance.CenterOnPos(location.transform.position);
			}
				
			// A location counts as conquered if it is an earlier stage, if it is the current stage
			// with no encounter left, or if stage is -1, which means the whole run is finished.
			// For example, with stage 2 and no encounter, locations 0 to 2 are conquered.
			bool isConquered = count < expState.stage || (expState.stage == count && expState.encounter == null && !thisHasEncounter) || expState.stage == -1;
			location.UpdateLocation(enc, isConquered, thisHasEncounter, 
				expState.bossStages.ContainsKey(count.ToString()) ? GachaUi.Instance.GetHeroType(expState.bossStages[count.ToString()]) : null);
			
			//setup location path
			Vector3 origin = location.transform.position;
			Vector3 goal = ExpeditionController.Instance.stageTreasures[count].transform.position;
			Vector3 distance = goal - origin;
			float distanceMagnitude = distance.magnitude;
			// Splits the leg into quarters. With i starting at one quarter and stopping before the
			// full distance, markers normally land at 1/4, 2/4 and 3/4 of the way to the goal.
			float pathLength = distanceMagnitude / 4f;
			for (float i = pathLength; i < distanceMagnitude; i += pathLength){
				RectTransform pathFloater;
				// pathCount runs across both loops. An existing marker at that index in key order
				// is reused; otherwise a new one is created, added as an overlay and sent behind
				// the other overlays.
				if (paths.Count > pathCount)
					pathFloater = paths.Keys.ToArray()[pathCount];
				else {
					pathFloater = Instantiate(pathPrefab);
					AddOverlay(pathFloater.gameObject);
					pathFloater.SetAsFirstSibling();
					paths.Add(pathFloater, new Vector3[3]);
				}
				paths[pathFloater][0] = origin + (distance.normalized * i);
				paths[pathFloater][1] = origin;
				paths[pathFloater][2] = goal;
				pathFloater.gameObject.SetActive(true);
				
				// After a battle that still needs animating, the current stage's
				// location-to-treasure leg is queued so the ship can colour it as it travels.
				bool pathHasEncounter = SceneController.Instance.MustAnimateExpeditionState && count == expState.stage;
				pathFloater.GetComponentInChildren<Image>().overrideSprite = count < expState.stage && !pathHasEncounter || (count == expState.stage && expState.encounter == null && !pathHasEncounter) || expState.stage == -1 ? pathSpriteConquered : pathSpriteEnemy;
				if (pathHasEncounter){ 
					pathsTobeAnimated.Add(pathFloater);
				}
				pathCount++;
			}
			count++;
		}

		count = 0;
		foreach(var location in ExpeditionController.Instance.stageTreasures){
			if (count >= expSettings.maxStage) {
				location.Floater.SetActive(false);
				continue;
			}

			location.Floater.SetActive (true);

			// The treasure is active once the current stage's battle is won, meaning no encounter
			// is left, and no ship animation is running.
			bool thisHasTreasure = !animationInProgress && expState.stage == count && expState.encounter == null;
			bool isConquered = count < expState.stage || expState.stage == -1;

			EncounterData enc = null;
			if (thisHasTreasure){
				enc = expState.encounter;
			}
			
			location.UpdateLocation(enc, isConquered, thisHasTreasure, expState.bossStages.ContainsKey(count.ToString()) ? GachaUi.Instance.GetHeroType(expState.bossStages[count.ToString()]) : null);

			//setup treasure path
			if(expSettings.maxStage > count + 1 ) {
				Vector3 origin = location.transform.position;
				Vector3 goal = ExpeditionController.Instance.stageLocations[count + 1].transform.position;
				Vector3 distance = goal - origin;
				float distanceMagnitude = distance.magnitude;
				float pathLength = distanceMagnitude / 4f;
				for (float i = pathLength; i < distanceMagnitude; i += pathLength){
					RectTransform pathFloater;
					if (paths.Count > pathCount)
						pathFloater = paths.Keys.ToArray()[pathCount];
					else {
						pathFloater = Instantiate(pathPrefab);
						AddOverlay(pathFloater.gameObject);
						pathFloater.SetAsFirstSibling();
						paths.Add(pathFloater, new Vector3[3]);
					}
					paths[pathFloater][0] = origin + (distance.normalized * i);
					paths[pathFloater][1] = origin;
					paths[pathFloater][2] = goal;

					// During an animation, the leg from the previous stage's treasure to the
					// current location is queued. That is the route TreasureCollectedInternal
					// animates.
					bool pathHasEncounter = animationInProgress && count == expState.stage - 1;
					pathFloater.gameObject.SetActive(true);
					pathFloater.GetComponentInChildren<Image>().overrideSprite = count < expState.stage && !pathHasEncounter || expState.stage == -1 ? pathSpriteConquered : pathSpriteEnemy;
					if (pathHasEncounter){ 
						pathsTobeAnimated.Add(pathFloater);
					}

					pathCount++;
				}
			}
			count++;
		}

		if (!animationInProgress) {
			//positions the travel indicator at correct position
			if(expState.stage == -1)
				stageIndicatorWorldPos = ExpeditionController.Instance.stageTreasures[expSettings.maxStage - 1].transform.position;
			else if (expState.encounter != null || SceneController.Instance.MustAnimateExpeditionState)
				stageIndicatorWorldPos = ExpeditionController.Instance.stageLocations[expState.stage].transform.position;
			else
				stageIndicatorWorldPos = ExpeditionController.Instance.stageTreasures[expState.stage].transform.position;

			UpdateCurrentIndicatorPosition(); //must update it here too, because moving the camera zoom will not cause the indicator to move (the screen space position it takes up)
		}

		// determine whether to play the post battle dialogue, or start travelling across the map
		if (SceneController.Instance.MustAnimateExpeditionState) {
			// The post-battle path ends in MoveShipToNextTreasure, which clears the animation flag
			// so later UpdateUI calls don't start it again.
			PlayPostBattleDialogueIfNecessary();
		}

		// update reward panel
		if (expSettings.eventExpeditionSettings == null) {	// regular expedition
			rewardPanelContainer.parent.gameObject.SetActive(true);
			eventRewardPanel.gameObject.SetActive(false);

			//clear the reward panels first
			foreach (Transform child in rewardPanelContainer) {
				GameObject.Destroy(child.gameObject);
			}
			foreach (LootDisplay display in expSettings.GetRewardPreviewDisplays()) {
				Transform rewardLine = GameObject.Instantiate(rewardLinePrefab);
				rewardLine.SetParent(rewardPanelContainer, false);
				rewardLine.GetComponent<TitanClickable>().SetText(display.toolTip);
				rewardLine.GetComponent<Image>().enabled = false;
				rewardLine.Find("Icon").GetComponent<Image>().overrideSprite = display.icon;
				rewardLine.Find("Value").GetComponent<TextMeshProUGUI>().text = "";
				rewardLine.Find("Bonus").GetComponent<TextMeshProUGUI>().text = "";
			}
		}
		else {	// event expedition
			rewardPanelContainer.parent.gameObject.SetActive(false);
			eventRewardPanel.gameObject.SetActive(true);

			int currentTierIndex = expSettings.eventExpeditionSettings.GetCurrentRewardTierIndex();
			// The header shows the current tier index and the total number of reward tiers.
			eventRewardPanel.Find("Title").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("ExpeditionEvent_RewardHeader"), currentTierIndex, expSettings.eventExpeditionSettings.rewards.Length); 
			Slider tokenSlider = eventRewardPanel.Find("TokenSlider/Slider").GetComponent<Slider>();
			TextMeshProUGUI tokenSliderText = eventRewardPanel.Find("TokenSlider/Text").GetComponent<TextMeshProUGUI>();
			if (currentTierIndex >= expSettings.eventExpeditionSettings.rewards.Length) {
				tokenSlider.value = 1f;
				tokenSliderText.text = LocalizationController.instance.Localize("ExpeditionEvent_AllRewardsUnlocked"); 
			}
			else {
				// Progress is measured within the current tier only. For example, if the previous
				// tier needed 100 tokens, the current one needs 250 and the player has 160, the
				// slider shows 60/150, which is 0.4.
				int expeditionTokenOfCurrentTier = currentTierIndex == 0 ? 0 : expSettings.eventExpeditionSettings.rewards[currentTierIndex-1].expeditionTokensRequired;
				tokenSlider.value = (float)(PlayerDataManager.Instance.CurrencyBag.expeditionToken - expeditionTokenOfCurrentTier) / (float)(expSettings.eventExpeditionSettings.rewards[currentTierIndex].expeditionTokensRequired - expeditionTokenOfCurrentTier);
				tokenSliderText.text = (PlayerDataManager.Instance.CurrencyBag.expeditionToken - expeditionTokenOfCurrentTier) + "/" + (expSettings.eventExpeditionSettings.rewards[currentTierIndex].expeditionTokensRequired - expeditionTokenOfCurrentTier);
			}
		}

		// Reset is disabled only at the very start of an expedition, that is, tier 1 and stage 0.
		resetButton.SetInteractable(expState.tier != 1 || expState.stage != 0);
	}

	void MoveShipToNextTreasure() {
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// The coroutine runs on SceneController, so deactivating this object does not stop it.
		// Clearing the flag afterwards keeps later UpdateUI calls from replaying the dialogue or
		// the move.
		SceneController.Instance.StartCoroutine(AnimateStageIndicator(ExpeditionController.Instance.stageTreasures[expState.stage].transform.position, 
			1f));
		SceneController.Instance.MustAnimateExpeditionState = false;
	}

	IEnumerator AnimateStageIndicator(Vector3 targetWorldPos, float delay){
		// Locks the indicator button for the whole move, and sets animationInProgress so UpdateUI
		// treats the stages as in transit.
		stageIndicatorButton.SetInteractable(false);
		animationInProgress = true;
		yield return new WaitForSeconds(delay);

		float distance = (targetWorldPos - stageIndicatorWorldPos).magnitude;
		float distancePerTick = 0.3f;

		int pathAnimationCounter = 1;
		// Each tick moves 0.3 world units toward the target and keeps the camera on the ship. The
		// wait per tick is 0.3 / distance / 1.5, which makes the total waiting about two thirds of
		// a second whatever the distance, plus frame rounding. For example, a 30-unit trip takes
		// about 100 ticks of roughly 0.0067 seconds each.
		while ((targetWorldPos - stageIndicatorWorldPos).magnitude > distancePerTick) {
			stageIndicatorWorldPos += (targetWorldPos - stageIndicatorWorldPos).normalized * distancePerTick;
			CameraControl.Instance.CenterOnPos(stageIndicatorWorldPos);
			UpdateCurrentIndicatorPosition();

			// Holds the distance already covered, so the division below gives the fraction
			// travelled, from 0 to 1.
			float distanceLeft = distance - (targetWorldPos - stageIndicatorWorldPos).magnitude;
			float distanceTraveled = distanceLeft / distance;
			// Switches the queued path markers to the conquered sprite in order. With three
			// markers, the first switches once a third of the trip is done and the second after
			// two thirds.
			if (distanceTraveled > (float)pathAnimationCounter / pathsTobeAnimated.Count) {
				pathsTobeAnimated[pathAnimationCounter-1].GetComponentInChildren<Image>().overrideSprite = pathSpriteConquered;
				pathAnimationCounter++;
			}
			yield return new WaitForSeconds(distancePerTick / distance / 1.5f);
		}
		// Snaps to the exact target, because the loop stops within one tick of it. UpdateUI then
		// runs with the flag cleared, so the encounter or treasure at the destination appears.
		stageIndicatorWorldPos = targetWorldPos;
		UpdateCurrentIndicatorPosition();
		stageIndicatorButton.SetInteractable(true);
		animationInProgress = false;

		//make sure to re-evaluate the locations whether they have encounters
		UpdateUI();
	}
	private void ConfirmBuyPremiumChest(CurrencyBag cost){
		// Charges the cost locally, hides the chest panel but keeps the model showing, and clears
		// the wait flag so Update stops reopening the panel. Then it plays the opening sequence.
		PlayerDataManager.Instance.PayLocal(cost, CurrencySink.EXPEDITION_PREMIUM_CHEST);
		ChestUIWindow.Instance.gameObject.SetActive(false);
		treasureModelContainer.SetActive(true);
		waitForPremiumconfirmation = false;
		StartCoroutine( PremiumChestOpenedInternal() );

		CommonUi.Instance.overlayFadeOut.SetActive(true);
	}

	public void AddOverlay(GameObject overlay){
		// Each overlay is parented into the floater container at unit scale. Moving the indicator
		// to the last sibling afterwards keeps it drawn above every marker.
		overlay.transform.SetParent(overlayContainer);
		overlay.transform.localScale = Vector3.one;
		overlays.Add(overlay);
		stageIndicator.transform.SetAsLastSibling();
	}

	public void SetEnabled(bool set){
		// Turning the screen on shows the avatar and resources and hides the starmap buttons, and
		// turning it off does the reverse. The object is activated before UpdateUI, which does
		// nothing while inactive.
		PlayerAvatar.Instance.gameObject.SetActive(set);
		MiscButtons.Instance.gameObject.SetActive(!set);
		AllianceButtons.Instance.gameObject.SetActive(!set);
		ResourcesPanel.Instance.gameObject.SetActive(set);
		this.gameObject.SetActive(set);

		if (set){
			UpdateUI();
			CameraControl.Instance.CenterOnPos(stageIndicatorWorldPos);
		}
	}

	public void StarmapClicked(){
		CloseAllOverlays();
		animationInProgress = false;
		SceneController.Instance.SwitchToStarmapScene(); 
	}

	public void ResetClicked() {
		CloseAllOverlays();
		var expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// No encounter on an unfinished run means the chest at the current stage has not been
		// opened yet. In that case a warning asks for confirmation before the reset window opens.
		if ((expState.encounter == null) && expState.stage != -1) { 
			// show warning if no encounter, yet there is still an unopened treasure
			ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Expedition_ConfirmResetWithUnopenTreasureTitle"), LocalizationController.instance.Localize("Expedition_ConfirmResetWithUnopenTreasureMessage"), ExpeditionResetWindow.Instance.Show, ExpeditionResetWindow.Instance.ResetCancelled, false);
		}
		else {
			ExpeditionResetWindow.Instance.Show();
		}
	}

	public void HelpClicked() {
		CloseAllOverlays();
		StarmapUi.Instance.ShowExpeditionWindow();
	}

	public void CloseAllOverlays(){
		CommonUi.Instance.CloseAllOverlays();
		AttackFloater.Instance.gameObject.SetActive(false);
	}
		
	void ShowAttackFloater(DiscoveredLocationData locationData, Vector3 floaterPos)
    {
		AttackFloater.Instance.gameObject.SetActive(true);

		//Dynamically update
		AttackFloater.Instance.UpdateUI(locationData, floaterPos);
		CameraControl.Instance.CenterOnPos(floaterPos + new Vector3(attackfloaterOffset, 0, 0), null, true);


	}

	public void UpdateCurrentIndicatorPosition(){
		if(stageIndicator == null){
			return;
		}
			
		// Uses the viewport point, from 0 to 1, for both anchors and zeroes the offset, which pins
		// the indicator over its world position. The same zoom-to-scale mapping as the path
		// markers follows.
		Vector2 screenPos = CameraControl.Instance.Camera.WorldToViewportPoint(stageIndicatorWorldPos);
		stageIndicator.anchorMin = screenPos;
		stageIndicator.anchorMax = screenPos;
		stageIndicator.anchoredPosition = Vector3.zero;

        //Update a player picture
        UpdatePlayerShipIcon();

        // update scale
		float zoomValue = CameraControl.Instance.GetCurrentZoom();
		float newScale = zoomValue * (Instance.floaterScaleMax - Instance.floaterScaleMin) + Instance.floaterScaleMin;
		stageIndicator.localScale = new Vector3(newScale, newScale, newScale);
	}

	public void StageIndicatorClicked() { 
		// Checks cases in order. A finished run does nothing. A boss stage with its battle won
		// opens the free premium chest. A pending encounter opens the attack floater 5 units to
		// the right. Anything else opens the standard chest.
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId]; 
		if (expState.stage == -1) {
			return;
		}
		else if (expState.bossStages.ContainsKey(expState.stage.ToString()) && expState.encounter == null) {
			TreasureClicked(true);
		}
		else if (expState.encounter != null) {
			StageClicked(ExpeditionController.Instance.stageLocations[expState.stage].transform.position + new Vector3(5, 0, 0));
		}
		else {
			TreasureClicked();
		}
	}

    public void StageClicked(Vector3 floaterPos) {
        DiscoveredLocationData locationData = new DiscoveredLocationData();
        locationData.encounter = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId].encounter;
        // The encounter comes from ExpeditionState by reference, so giving it an empty Loot here
        // also replaces the reward on the stored encounter.
        locationData.encounter.reward = new Loot();
        locationData.locationId = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId].locationId;
        locationData.occupiedSince = -1;
        locationData.alert = false;
        ShowAttackFloater(locationData, floaterPos);
    }

	public void OpenChestButtonClicked(){
		// Plays the lid animation and starts the collect-and-reveal coroutine, then hides the
		// standard panel.
		treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>().Play();
		StartCoroutine(OpenTreasureInternal());
		standardChestUIContainer.SetActive(false);
		}

	public void TreasureClicked(bool freePremiumChest = false) {
		CommonUi.Instance.overlayFadeOut.SetActive (true);
		stageIndicatorButton.SetInteractable(false);
		// The reward window is shrunk almost to nothing so the later LeanTween scale-up can grow
		// it into view.
		ChestsRewardWindow.Instance.transform.localScale = new Vector3(0.001f, 0.001f, 0.001f);
		normalUiContainer.SetActive(false);
		WorldInput.gameObject.SetActive(false);

		// For a free premium chest, the standard found-chest text is hidden and the bonus banner
		// shown instead, and both model parts get the premium material.
		ChestUIWindow.Instance.transform.Find("ChestUI/StandardUI/Text").gameObject.SetActive(!freePremiumChest);
		ChestUIWindow.Instance.gameObject.SetActive(true);
		treasureModelContainer.SetActive(true);
		standardChestUIContainer.SetActive(true);
		if (!freePremiumChest) {
			treasureModelBottom.GetComponent<MeshRenderer>().material = standardChestRef;
			treasureModelLid.GetComponent<MeshRenderer>().material = standardChestRef;
		}
		else {
			treasureModelBottom.GetComponent<MeshRenderer>().material = premiumChestRef; 
			treasureModelLid.GetComponent<MeshRenderer>().material = premiumChestRef;
			freePremiumChestContainer.SetActive(true);
		}
		ResourcesPanel.Instance.gameObject.SetActive(false);
		PlayerAvatar.Instance.gameObject.SetActive(false);
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// The stored reward is credited locally when the chest is clicked, before CollectOnServer
		// replaces the state.
		PlayerDataManager.Instance.WinLootLocal(expState.reward, CurrencySource.EXPEDTION_REWARD);
	}

	public void OpenPremiumChestUi(){
		CommonUi.Instance.overlayFadeOut.SetActive (true);
		// Shows the chest with the premium material and blocks map input while the panel is open.
		treasureModelBottom.GetComponent<MeshRenderer>().material = premiumChestRef;
		treasureModelLid.GetComponent<MeshRenderer>().material = premiumChestRef;
		ChestUIWindow.Instance.gameObject.SetActive(true);
		treasureModelContainer.SetActive(true);
		premiumChestUIContainer.SetActive(true);
		WorldInput.gameObject.SetActive(false);
	}

	public void PremiumChestOpenClicked(){
		// Hides the chest UI while the gem confirmation panel is open. Update brings it back after
		// the panel closes, whether the player confirmed or cancelled, because the listener's
		// cancel does nothing.
		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		CurrencyBag cost = new CurrencyBag();
		cost.gems = expSettings.premiumRewardCost;
		BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("Expedition_Buy_Premium"),  LocalizationController.instance.Localize("Expedition_Confirm_PremiumChest"), cost.gems, (CurrencyBag)null, new PremiumListener(this), CurrencySink.EXPEDITION_PREMIUM_CHEST);
		waitForPremiumconfirmation = true;

		ChestUIWindow.Instance.gameObject.SetActive(false);
		treasureModelContainer.SetActive(false);
		premiumChestUIContainer.SetActive(false);
		WorldInput.gameObject.SetActive(false);
	}

	public void ResetPremiumChest() {
		// Rewinds the clip named Take 001 to time 0 and samples it, then disables it, so the chest
		// rests in its starting pose for the next opening.
		Animation chestAnimation = treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>();
		chestAnimation.Play();
		chestAnimation["Take 001"].time = 0;
		chestAnimation.Sample();
		chestAnimation["Take 001"].enabled = false;

		treasureModelContainer.SetActive(false);
		particleAnimation.gameObject.SetActive(false);
		premiumChestUIContainer.SetActive(false);
		standardChestUIContainer.SetActive(false);
		WorldInput.gameObject.SetActive(true);
		waitForPremiumconfirmation = false;
	}

	IEnumerator PremiumChestOpenedInternal(){
		// The server collect starts without being awaited. The state object is taken before the
		// animation wait, and its previousPremiumReward is what the reward window shows.
		treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>().Play();

		premiumChestUIContainer.SetActive(false);
		StartCoroutine(CollectPremiumOnServer());
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
        yield return StartCoroutine(PlayAnimationThenReset());
		ChestsRewardWindow.Instance.transform.localScale = new Vector3(0.001f, 0.001f, 0.001f);
		LeanTween.scale(ChestsRewardWindow.Instance.gameObject, Vector3.one, 0.3f);
		ChestUIWindow.Instance.gameObject.SetActive(false);
		treasureModelContainer.SetActive(false);
		particleAnimation.gameObject.SetActive(false);
		standardChestUIContainer.SetActive(false);
		WorldInput.gameObject.SetActive(true);
		ChestsRewardWindow.Instance.Open(expState.previousPremiumReward, true, false);
	}

	IEnumerator CollectPremiumOnServer(){
		// The id is formatted into the URL template, then the result is formatted again with the
		// same id.
		var url = string.Format(Properties.instance.urls.client.expeditions.expeditionCollectPremiumReward, SceneController.Instance.CurrentExpeditionId);
        url = string.Format(url, SceneController.Instance.CurrentExpeditionId);
		TitanWWW www = new TitanWWW(url);

		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));
        // On failure, shows an error, resyncs state with the server, restores the whole map UI and
        // clears the premium wait. Then it throws to end the coroutine.
        if (!www.answer.isSuccess) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Expedition_ErrorOpeningTreasure"));
            PlayerDataManager.Instance.SyncMapState();
            yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            normalUiContainer.SetActive(true);
            ResourcesPanel.Instance.gameObject.SetActive(true);
            PlayerAvatar.Instance.gameObject.SetActive(true);
            freePremiumChestContainer.SetActive(false);
            stageIndicatorButton.SetInteractable(true);
            WorldInput.gameObject.SetActive(true);
            UpdateUI();
            ChestUIWindow.Instance.gameObject.SetActive(false);
            treasureModelContainer.SetActive(false);
            particleAnimation.gameObject.SetActive(false);
            waitForPremiumconfirmation = false;
            throw new TitanException("Failed open Expedition treasure", www.answer.statusCode);
        }

		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		Analytics.ExpeditionPremiumChestOpened(expSettings.premiumRewardCost);
		// On success, records the gem price and credits the premium reward locally, passing the
		// gem cost along with it.
		PlayerDataManager.Instance.WinLootLocal(expState.previousPremiumReward, CurrencySource.EXPEDTION_REWARD, false, "EXPEDITION_REWARD_PREMIUM", new CurrencyBag { gems = expSettings.premiumRewardCost });
	}

	public IEnumerator PlayAnimationThenReset(){
        // Waits 0.9 seconds, turns on the particles, waits another 0.7 seconds, then rewinds the
        // chest clip the same way ResetPremiumChest does. The whole sequence takes about 1.6
        // seconds.
        yield return new WaitForSeconds(PARTICLE_DELAY);
        particleAnimation.gameObject.SetActive(true);
		yield return new WaitForSeconds(0.7f);
		Animation chestAnimation = treasureModelContainer.transform.Find("TreasureChests").GetComponent<Animation>();
        chestAnimation.Play();
		chestAnimation["Take 001"].time = 0;
		chestAnimation.Sample();
		chestAnimation["Take 001"].enabled = false;
	}

	public void HideChestUiPlusModel(){
		ChestUIWindow.Instance.gameObject.SetActive(false);
		treasureModelContainer.SetActive(false);
		particleAnimation.gameObject.SetActive(false);
		standardChestUIContainer.SetActive(false);
		WorldInput.gameObject.SetActive(true);
	}

	public IEnumerator OpenTreasureInternal(){
		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
        // Keeps the reward from before the server reply, because CollectOnServer replaces the
        // whole state object when it succeeds.
        Loot rewardBeforeUpdate = expState.reward;
        StartCoroutine(CollectOnServer());
		// Regular and boss stages differ only in the second Open argument. A finished run at stage
		// -1 on a non-boss key matches neither branch, so no reward window opens.
		if (expState.stage != -1 && !expState.bossStages.ContainsKey(expState.stage.ToString())) { 
			yield return StartCoroutine(PlayAnimationThenReset());
			LeanTween.scale(ChestsRewardWindow.Instance.gameObject, Vector3.one, 0.3f);
			HideChestUiPlusModel();
			ChestsRewardWindow.Instance.Open(rewardBeforeUpdate, false, false);
		}
		else if (expState.bossStages.ContainsKey(expState.stage.ToString())) {
			yield return StartCoroutine(PlayAnimationThenReset());
			LeanTween.scale(ChestsRewardWindow.Instance.gameObject, Vector3.one, 0.3f);
			HideChestUiPlusModel();
			ChestsRewardWindow.Instance.Open(rewardBeforeUpdate, true, false);
		}
	}

	IEnumerator CollectOnServer(){
        var url = string.Format(Properties.instance.urls.client.expeditions.expeditionCollectReward, SceneController.Instance.CurrentExpeditionId); 
		TitanWWW www = new TitanWWW(url);
		yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(www));

		// On failure, shows an error, resyncs with the server, refreshes the screen and throws,
		// which also skips the analytics call.
		if (!www.answer.isSuccess){
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("Expedition_ErrorOpeningTreasure"));
			PlayerDataManager.Instance.SyncMapState();
			yield return SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
			UpdateUI();
			throw new TitanException("Failed open Expedition treasure", www.answer.statusCode);
		}
		else {
			// The server's state replaces the local one, which can lag if a treasure was already
			// opened before this page loaded.
			ExpeditionState expStateReceived = JsonConvert.DeserializeObject<ExpeditionState>(www.answer.text); // the state may be outdated, if a treasure was opened before loading this page
			PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId] = expStateReceived;
		}
		Analytics.ExpeditionNormalChestOpened();
	}

	public void TreasureCollected(){
		// Hosted on SceneController so the coroutine keeps running even if this object is switched
		// off.
		SceneController.Instance.StartCoroutine(TreasureCollectedInternal());
	}

	IEnumerator TreasureCollectedInternal(){
		normalUiContainer.SetActive(true);
		ResourcesPanel.Instance.gameObject.SetActive(true);
		PlayerAvatar.Instance.gameObject.SetActive(true);
		freePremiumChestContainer.SetActive(false);
		stageIndicatorButton.SetInteractable(true);
		WorldInput.gameObject.SetActive(true);

		GameSettings.ExpeditionSettings expSettings = GameSettingsManager.Instance.GameSettings.expeditions[SceneController.Instance.CurrentExpeditionId];
		//here we wait for our client to receive the location it travels to. If the distance is too long, the server takes too long to return result.
		while(PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId].encounter == null && expSettings.eventExpeditionSettings == null){
			CommonUi.Instance.ToggleServerRequestLoadingWheel();
			yield return new WaitForSeconds(0.1f);
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
		}

		ExpeditionState expState = PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId];
		// A stage other than 0 or -1 means the run continues in this tier, so the ship animates
		// from the treasure to the new location.
		if (PlayerDataManager.Instance.ExpeditionState[SceneController.Instance.CurrentExpeditionId].stage != 0 && expState.stage != -1) {
			//trigger post-battle dialogue AFTER getting the new reward
			StartCoroutine( AnimateStageIndicator(ExpeditionController.Instance.stageLocations[expState.stage].transform.position, 0.2f) );
			UpdateUI();
		}
		else if (expSettings.maxTier < 0 || (expState.tier <= expSettings.maxTier && expState.stage != -1)) { // check that the next tier exists, and doesn't require payment to progress
			SceneController.Instance.SwitchToStarmapScene();
			SceneController.Instance.StartCoroutine(StarmapUi.Instance.updateExpeditionTier());
		}
	}

	public void UpdatePathPositions(){
		// Returns early before Init has created the pool. Otherwise it applies the same viewport
		// anchoring and zoom scaling as the indicator to every pooled marker, hidden ones
		// included.
		if (paths == null) {
			return;
		}
		foreach(var path in paths.Keys){
			Vector2 screenPos = CameraControl.Instance.Camera.WorldToViewportPoint(paths[path][0]);
			path.anchorMin = screenPos;
			path.anchorMax = screenPos;
			path.anchoredPosition = Vector3.zero;

			var zoomValue = CameraControl.Instance.GetCurrentZoom();
			var newScale = zoomValue * (floaterScaleMax - floaterScaleMin) + floaterScaleMin;
			path.localScale = new Vector3(newScale, newScale, newScale);
		}
	}

	public void ShowEventExpeditionRewards() {
		// Refreshes the reward window before switching to it so it opens with current data.
		EventExpeditionRewardWindow.Instance.UpdateUI();
		CommonUi.Instance.SwitchOverlay(EventExpeditionRewardWindow.Instance.gameObject, true);
	}

	public void AndroidBackButtonPressed()
	{
		// The back button closes the attack floater first, then any open overlay, and only when
		// neither is open does it leave for the starmap.
		if (AttackFloater.Instance.gameObject.activeSelf)
		{
			AttackFloater.Instance.gameObject.SetActive(false);
		}
		else if (CommonUi.Instance.IsOverlayOpen())
		{
			CommonUi.Instance.CloseAllOverlays();
		}
		else
		{
			StarmapClicked();
		}
	}

	/// <summary>
	/// Passes the panel's confirm callback to ConfirmBuyPremiumChest. Cancellation needs no
	/// handling here, because Update restores the chest panel once the purchase panels close.
	/// </summary>
	private class PremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener {
		private readonly ExpeditionUi parent;

		public PremiumListener(ExpeditionUi parent) {
			this.parent = parent;
		}

		public void PremiumPaymentConfirmed(CurrencyBag cost) {
			parent.ConfirmBuyPremiumChest(cost);
		}

		public void PremiumPaymentCancelled() {
		}
	}
}
