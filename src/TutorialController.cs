/*
 * Runs a scripted onboarding through four persisted stages: a first fight, a first build, a second
 * fight and a second build. Init reads the saved stage, and SetupForState starts that stage's
 * setup. After that, progress is event driven. Each step attaches a listener component holding a
 * message string and a Progress callback, and that callback's switch performs the next step and
 * arms the next listener. One shared arrow is re-parented onto the next thing to touch while other
 * controls stay locked. Stage changes are persisted so a restart resumes there, and ClearTuto
 * restores everything.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using TMPro;
public class TutorialController : MonoBehaviour {
 public const string TUTO_VERSION = "tuto_v2";
 /// <summary>
 /// Stages in play order. Init tests CurrentState &gt;= DONE, so any new stage must be declared
 /// before DONE.
 /// </summary>
 public enum TutorialState {FIRST_FIGHT, FIRST_BUILD, SECOND_FIGHT, SECOND_BUILD, DONE}
 public TutorialState CurrentState { get; private set; }

 /// <summary>
 /// Assigned in Awake, so the last controller to wake is the one other code reaches;
 /// SecondBuild_End also goes through it.
 /// </summary>
 public static TutorialController Instance { get; private set; }
 /// <summary>
 /// Id of the fixed enemy ship that FirstFight_Setup formats into the getOtherShip URL and
 /// downloads.
 /// </summary>
 public const string FIRST_FIGHT_SHIP = "483e08ca-ac87-4ddb-6d68-ee63260ecd5b";
 /// <summary>
 /// Fixed damage forced onto enemy lasers through TutoSetDamage in both fights, whichever hero
 /// crews them.
 /// </summary>
 public int enemyLaserDamage;
 /// <summary>
 /// Base of the heal threshold in Update. It stays 0 until FirstFight_StartFight reads the first
 /// enemy hero's damage, and SetArrowOnNextRoom later overwrites it with enemyLaserDamage.
 /// </summary>
 private int realEnemyDamage;
 /// <summary>
 /// The single starmap location that keeps its encounter in ModifyMapstate and the only non-home
 /// location shown in the second fight.
 /// </summary>
 public string fightLocationId;
 public Transform tutorialUiPrefab;
 /// <summary>
 /// Maps the analytics event keys used by FireAdjustEvent to tokens; filled by SetupEventTokens,
 /// which Init only calls when the tutorial is not finished.
 /// </summary>
 Dictionary<string,string> androidEventTokens;

 void Awake()
 {
  // Only registers the singleton. All setup waits for Init, because it needs PlayerDataManager and
  // the UI singletons to exist.
  Instance = this;
 }

 private Transform arrow;
 private GameObject bar;
 private TextMeshProUGUI barText;
 /// <summary>
 /// Preparation phase length saved before the first fight sets it to infinity; restored when the
 /// first fight ends and again in ClearTuto.
 /// </summary>
 private float defaultPreparationPhaseTime;
 /// <summary>
 /// One-based step number sent with each TutoTrackingEvent. Resume points overwrite it, so a
 /// resumed run reports the same numbers as an uninterrupted one.
 /// </summary>
 private int trackingStep;

 private Transform tutorialUi;
 /// <summary>
 /// Copy of the arrow placed inside a world-space UI object by AddWorldArrow; at most one exists,
 /// because each call destroys the previous one.
 /// </summary>
 private Transform worldArrow;
 /// <summary>
 /// Returns the stage that will run, or DONE. On DONE it calls ClearTuto before arrow and
 /// tutorialUi are looked up, which is why ClearTuto null-checks both. Otherwise it builds the
 /// tutorial UI under CommonUi, locks the shop and resource buttons, then hands off to
 /// SetupForState.
 /// </summary>
 public TutorialState Init() {
  // Saved before any stage setup replaces it with infinity, so ClearTuto can put the real value
  // back.
  defaultPreparationPhaseTime = Properties.instance.preparationPhaseLength;
  trackingStep = 1;
  CurrentState = PlayerDataManager.Instance.TutorialState;
  if (CurrentState >= TutorialState.DONE)  {
   ClearTuto();
   return TutorialState.DONE;
  }
  SetupEventTokens();
  // The child named "Arrow" is the one pointer moved between targets with SetParent. Starmap
  // stages place Instantiate copies of it instead, so those copies outlive later moves of the
  // original.
  arrow = transform.Find("Arrow");

  tutorialUi = Instantiate(tutorialUiPrefab);
  tutorialUi.SetParent(CommonUi.Instance.transform, false);
  tutorialUi.gameObject.SetActive(true);
  bar = tutorialUi.Find("Bar").gameObject;
  barText = bar.transform.Find("Text").GetComponent<TextMeshProUGUI>();
  // These three panels stay locked for the whole tutorial; ClearTuto re-enables the premium and
  // builder panels and the shop button.
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/Premium/PremiumPanel").GetComponent<TitanButton>().SetInteractable(false);
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/BuilderPanel").GetComponent<TitanButton>().SetInteractable(false);
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/ShopButton").GetComponent<TitanButton>().SetInteractable(false);
  MiscButtons.Instance.gameObject.SetActive(false);
  AllianceButtons.Instance.gameObject.SetActive(false);

  SetupForState();
  return CurrentState;
 }

 /// <summary>
 /// Strips every encounter from discovered regions except the one at fightLocationId, and drops
 /// multi-expedition and event state. The player then sees a single fight target. ClearTuto later
 /// calls SyncMapState to restore the map.
 /// </summary>
 public void ModifyMapstate() {
  foreach (var regionList in PlayerDataManager.Instance.MapState.discoveredRegions.Keys) {
   foreach (DiscoveredLocationData location in PlayerDataManager.Instance.MapState.discoveredRegions[regionList]) {
    if (location.locationId != fightLocationId && location.encounter != null) {
     location.encounter = null;
    }
   }
  }
  PlayerDataManager.Instance.MapState.multiExpeditionState = null;
  PlayerDataManager.Instance.MapState.eventState = null;
 }

 /// <summary>
 /// Dispatches to the setup for CurrentState. Three stages run as coroutines because they wait on
 /// loading; SECOND_FIGHT only switches scene and arms a listener, so it runs directly. An unknown
 /// state throws a TitanException.
 /// </summary>
 void SetupForState() {
  switch (CurrentState) {
   case TutorialState.FIRST_FIGHT:
    StartCoroutine(FirstFight_Setup());
    break;
   case TutorialState.FIRST_BUILD:
    StartCoroutine(FirstBuild_Setup());
    break;
   case TutorialState.SECOND_FIGHT:
    SecondFight_StarmapSetup();
    break;
   case TutorialState.SECOND_BUILD:
    StartCoroutine(SecondBuild_Setup());
    break;
   case TutorialState.DONE:
    ClearTuto();
    break;
   default:
    throw new TitanException("No setup defined for state : "+CurrentState, -1);
  }
 }

 /// <summary>
 /// Undoes every lock any stage may have applied, without checking which stage actually ran, so it
 /// can be called from Init on DONE as well as after the last stage.
 /// </summary>
 void ClearTuto() {
  // Unity defers Destroy to the end of the frame, so the rest of this method still runs on a live
  // object.
  Destroy(gameObject);
  if (arrow != null) {
   Destroy(arrow.gameObject);
  }
  // The following lines re-show or re-enable, one by one, the end-game, fight, build and edit-room
  // controls that the stage setups hide or lock; a control added to a lock list elsewhere must
  // also be restored here.
  FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton").gameObject.SetActive(true);
  FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(true);
  var retreatButton = FightUi.Instance.transform.Find("RetreatButton");
  retreatButton.GetComponent<Image>().enabled = true;
  retreatButton.Find("Text").GetComponent<TextMeshProUGUI>().enabled = true;
  BuildUi.Instance.transform.Find("MapButton").gameObject.SetActive(true);
  BuildUi.Instance.transform.Find("MapButton").GetComponent<TitanButton>().SetInteractable(true);
  BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(true);
  BuildUi.Instance.transform.Find("CommanderButton").GetComponent<TitanButton>().SetInteractable(true);
  BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(true);
  BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(true);
  BuildUi.Instance.transform.Find("BuildButton").gameObject.SetActive(true);
  BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(true);
  CommonUi.Instance.MiscButtons.gameObject.SetActive(true);
  CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = true;
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/ShopButton").GetComponent<TitanButton>().SetInteractable(true);
  var bwi = BuildUi.Instance.WorldInput;
  bwi.enabled = true;
  bwi.Deselect();
  // Removes the camera-only input added by the second build stage; Destroy on a missing component
  // is not reached because GetComponent returns null only when absent.
  Destroy(bwi.GetComponent<CameraOnlyWorldInput>());
  var roomInfoPanel = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true)[0].transform;
  roomInfoPanel.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(true);
  roomInfoPanel.Find("Window/Common/CloseButton").gameObject.SetActive(true);
  //Tutorial with starmap and fights make homebtn not deactivated...
  if (StarmapUi.Instance != null) {
   StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(true);
   StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);
  }
  FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 0f);
  // Reverses SetupBuildMenu, which left only one build option and one tab interactable.
  var builMenuButtons = BuildMenu.Instance.transform.Find("Content").GetComponentsInChildren<Button>(true);
  for (int i = 0; i < builMenuButtons.Length; i++) {
   builMenuButtons[i].GetComponent<Button>().interactable = true;
  }
  var tabLayout = BuildMenu.Instance.transform.Find("TabLayout");
  for (int i = 0; i < tabLayout.childCount; i++) {
   // The shop tab may carry a TitanButton, a Toggle or both, so each is unlocked on its own.
   if (tabLayout.GetChild(i).name == "ShopTab" ) {
    var shopButton = tabLayout.GetChild(i).GetComponent<TitanButton>();
    if (shopButton != null) {
     shopButton.interactable = true;
    }
    var shopToggle = tabLayout.GetChild(i).GetComponent<Toggle>();
    if (shopToggle != null) {
     shopToggle.interactable = true;
    }
    continue;
   }
   // Every tab other than "ShopTab" is expected to carry a Toggle; a tab without one would throw
   // here.
   tabLayout.GetChild(i).GetComponent<Toggle>().interactable = true;
  }
  var categories = PremiumShopMenu.Instance.transform.Find("Navigation");
  for (int i = 0; i < categories.childCount; i++) {
   var category = categories.GetChild(i);
   var toggle = category.GetComponent<Toggle>();
   if (toggle != null ) {
    toggle.interactable = true;
   }
   var button = category.GetComponent<TitanButton>();
   if (button != null ) {
    button.interactable = true;
   }
  }
  var offers =PremiumShopMenu.Instance.transform.Find("Content/Offers").GetComponentsInChildren<TitanButton>(true);
  for (int i = 0; i < offers.Length; i++) {
   offers[i].interactable = true;
  }

  var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
  for (int i = 0; i < editRoomButtons.childCount; i++) {
   var child = editRoomButtons.GetChild(i);
   child.gameObject.SetActive(true);
   child.GetComponent<TitanButton>().SetInteractable(true);
  }
  // Resource-production floaters are hidden by the build setups; both build and fight floaters are
  // turned back on.
  Room[] friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
  for (int i = 0; i < friendlyRooms.Length; i++) {
   if (friendlyRooms[i].data.roomType.IsResourceProduction()) {
    friendlyRooms[i].WorldFloaterBuild.SetActive(true);
    friendlyRooms[i].WorldFloaterFight.SetActive(true);
   }
  }
  // The click listener on DialogController is removed explicitly; the FindObjectsOfType sweep
  // below then catches the rest.
  Destroy(DialogController.Instance.GetComponent<TutoClickListener>());
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/Premium/PremiumPanel").GetComponent<TitanButton>().SetInteractable(true);
  ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/BuilderPanel").GetComponent<TitanButton>().SetInteractable(true);
  // Puts back the length saved in Init, covering a run that never reached the first fight's end.
  Properties.instance.preparationPhaseLength = defaultPreparationPhaseTime;
  CameraControl.Instance.enabled = true;
  if (tutorialUi != null) {
   Destroy(tutorialUi.gameObject);
  }
  CommonUi.Instance.CloseAllOverlays();

  // Cleanup any remaining tuto listeners
  TutoClickListener[] listeners =FindObjectsOfType<TutoClickListener>();
  for (int i = 0; i < listeners.Length; i++) {
   Destroy(listeners[i]);
  }

  // Gacha
  GachaUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(true);
  List<TitanButton> buttons = new List<TitanButton>();
  buttons.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
  buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
  buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));
  foreach (var button in buttons) {
   button.SetInteractable(true);
  }

  // Hero assignment
  var slotButtons =FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetComponentsInChildren<TitanButton>(true);
  foreach (var slotButton in slotButtons) {
   slotButton.SetInteractable(true);
  }
  FightHeroSelectionUI.Instance.transform.Find("AttackButton").GetComponent<TitanButton>().SetInteractable(true);
  FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(true);
  ((ScoutWorldInput)FightHeroSelectionUI.Instance.GetComponentInChildren(typeof(ScoutWorldInput), true)).enabled = true;

  var heroCards =HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
  foreach (var card in heroCards) {
   card.GetComponent<TitanButton>().SetInteractable(true);
  }
  HeroSelectionLine.Instance.transform.Find("Content/Grid/InventoryLimit/AddSlotsButton").gameObject.SetActive(true);

  GachaUi.Instance.GachaSelectionInstance.enabled = true;
  // Map has been reset (not saved) so reload it
  PlayerDataManager.Instance.SyncMapState();
  // The starmap reload is started on SceneController rather than here, because coroutines started
  // by this component would stop once its GameObject is destroyed at the end of the frame.
  SceneController.Instance.StartCoroutine(StarmapManager.Instance.Load());
 }

 /// <summary>
 /// Leaves one build path clickable. A tab Toggle stays interactable only if its lowercased name
 /// contains the lowercased category of the room type, and every TitanButton tab is locked. A build
 /// option Button stays interactable only if its lowercased name contains the room type name. For
 /// LASER, "Build LASER Button" becomes "build laser button", contains "laser", and stays enabled.
 /// Matching is by substring, so any other option whose name contains "laser" would also stay
 /// enabled.
 /// </summary>
 static void SetupBuildMenu(RoomType type) {
  var tabLayout = BuildMenu.Instance.transform.Find("TabLayout");
  var roomCategory = type.GetCategory().ToString().ToLower();

  for (int i = 0; i < tabLayout.childCount; i++) {
   var child = tabLayout.GetChild(i);
   var childName = child.name.ToLower();
   var childToggle = child.GetComponent<Toggle>();
   if ( childToggle != null ) {
    childToggle.interactable = childName.Contains(roomCategory);
   }
   var childButton = child.GetComponent<TitanButton>();
   if ( childButton != null ) {
    childButton.interactable = false;
   }
  }

  var buildOptions = BuildMenu.Instance.transform.Find("Content").GetComponentsInChildren<Button>(true);
  var roomType = type.ToString().ToLower();
  for ( int i = 0; i < buildOptions.Length; i++ ) {
   string childName = buildOptions[i].name.ToLower();
   buildOptions[i].GetComponent<Button>().interactable = childName.Contains(roomType.ToLower());
  }
 }



 /// <summary>
 /// Keeps player rooms alive during tutorial fights. Each frame in the FIGHT scene, any player room
 /// at or below the threshold is healed back up to it.
 /// </summary>
 void Update() {
  if (SceneController.Instance.CurrentScene != Scene.FIGHT) {
   return;
  }

  // Threshold is one crit hit plus half. With realEnemyDamage 10 and critDamageFactor 2, it is 10
  // × 2 × 1.5 = 30, so a room at 12 HP is healed by 18 back to 30.
  float damageTaken = realEnemyDamage*GameSettingsManager.Instance.GameSettings.fightSettings.critDamageFactor * 1.5f;
  Room[] playerRooms = SceneController.Instance.PlayerShip.Rooms;
  for (int i = 0; i < playerRooms.Length; i++) {
   if (playerRooms[i].FightRoom.CurrentHp > damageTaken) {
    continue;
   }
   // Read before healing so that a room revived from destroyed also gets its model refreshed.
   bool wasDestroyed = playerRooms[i].FightRoom.IsDestroyed;
   float amountToHeal = damageTaken - playerRooms[i].FightRoom.CurrentHp;
   playerRooms[i].FightRoom.Heal(amountToHeal, false);
   if (wasDestroyed) {
    playerRooms[i].UpdateModel();
   }
  }
 }

 /// <summary>
 /// Looks up the token for the key. GetEventToken throws on an unknown key, and an empty token only
 /// logs a warning and returns.
 /// </summary>
 void FireAdjustEvent(string key) {
  string eventToken = GetEventToken(key);
  if (string.IsNullOrEmpty(eventToken)) {
   Debug.LogWarning("Trying to fire adjust tutorial event "+key+" but no corresponding token is specified");
   return;
  }
 }

 void SetupEventTokens() {
  androidEventTokens = new Dictionary<string, string>() {
   {"1_Tuto_Start", "TODO"},
   {"2_Tuto_FirstFightDone", "TODO"},
   {"3_Tuto_LaserBuilt", "TODO"},
   {"4_Tuto_GachaDone", "TODO"},
   {"5_Tuto_HeroAssigned", "TODO"},
   {"6_Tuto_SecondFightDone", "TODO"},
   {"7_Tuto_NameEntered", "TODO"}
  };
 }
 /// <summary>
 /// Keys must be one of those set in SetupEventTokens; an unknown key throws rather than returning
 /// null. Calling this before SetupEventTokens would fail, because the dictionary is only created
 /// there.
 /// </summary>
 string GetEventToken(string key) {
  Dictionary<string,string> tokens = androidEventTokens;
  if (!tokens.ContainsKey(key)) {
   throw new TitanException("Didn't find adjust token : "+key, -1);
  }
  return tokens[key];
 }



 /// <summary>
 /// Reports the current step and then advances it. Each call uses a new number, so an extra call
 /// shifts every later step.
 /// </summary>
 public void TutoTrackingEvent(string description) {
  Analytics.TrackTutorial(trackingStep, description);
  trackingStep++;
 }

 /// <summary>
 /// Sends the completion event with the current step number, without advancing it.
 /// </summary>
 public void TrackTutorialFinished(string description) {
  Analytics.EventTutorialCompleted(trackingStep, description);
 }

 /// <summary>
 /// Places a copy of arrow inside obj, sized to obj's width. obj must carry a RectTransform, since
 /// its sizeDelta drives the scale.
 /// </summary>
 private void AddWorldArrow(GameObject obj) {
  if (worldArrow != null) {
   Destroy(worldArrow.gameObject);
  }
  RectTransform container = obj.GetComponent<RectTransform>();
  worldArrow = Instantiate(arrow);
  worldArrow.gameObject.name = "WorldArrow";
  worldArrow.SetParent(container, false);
  // Width ratio of container to arrow. A 200-wide container and a 100-wide arrow give 2, so the
  // arrow's size and its tween amplitude both double.
  float scale = container.sizeDelta.x/worldArrow.GetComponent<RectTransform>().sizeDelta.x;
  worldArrow.GetComponent<RectTransform>().sizeDelta *= scale;
  worldArrow.GetComponent<TutoArrowTwean>().amplitude *= scale;
  // The original arrow is detached so that only the world copy points at the target.
  arrow.SetParent(null, false);
 }

 //BUILD SCENE START
 IEnumerator FirstBuild_Setup() {
  // Enters the build scene and resumes the first build at the right point, judged from the ship
  // and hero inventory. Setup waits until loading ends, because the rooms inspected below belong
  // to the ship being loaded.
  SceneController.Instance.SwitchToBuildScene();
  // For the right ship to be loaded
  while (SceneController.Instance.LoadingScene) {
   yield return new WaitForSeconds(.01f);
  }
  BuildUi.Instance.transform.Find("MapButton").GetComponent<TitanButton>().SetInteractable(false);
  BuildUi.Instance.transform.Find("CommanderButton").GetComponent<TitanButton>().SetInteractable(false);
  BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(false);
  BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
  CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
  CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
  CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = false;
  BuildWorldInput bwi = BuildUi.Instance.WorldInput;
  bwi.enabled = false;
  // Regular build input is swapped for a confirm-only input until the map button step removes it.
  bwi.gameObject.AddComponent<TutoConfirmOnlyWorldInput>();

  var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
  for (int i = 0; i < editRoomButtons.childCount; i++) {
   var child = editRoomButtons.GetChild(i);
   child.gameObject.GetComponent<TitanButton>().SetInteractable(false);
  }

  // Counts finished lasers and remembers an unfinished one; the branches below use these to resume
  // a run that stopped mid-stage.
  Room[] friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
  int laserRoomCount = 0;
  BuildRoom laserRoomInProgress = null;
  for (int i = 0; i < friendlyRooms.Length; i++) {
   if (friendlyRooms[i].data.roomType.IsResourceProduction()) {
    friendlyRooms[i].WorldFloaterBuild.SetActive(false);
   }
   if (friendlyRooms[i].data.roomType == RoomType.LASER && friendlyRooms[i].data.buildFinished) {
    laserRoomCount++;
   }
   if (friendlyRooms[i].data.roomType == RoomType.LASER && !friendlyRooms[i].data.buildFinished) {
    laserRoomInProgress = friendlyRooms[i].BuildRoom;
   }
  }
  // Resume order, first match wins: more than one hero means the gacha was done; more than one
  // finished laser means the build completed; an unfinished laser means the build was confirmed
  // but not finished; otherwise the stage starts from the first dialog. Each branch sets
  // trackingStep to the step it resumes at.
  if (HeroSelectionLine.Instance.HeroInventory.Count > 1) {
   trackingStep = 11;
   FirstBuild_Progress(null, "FirstBuild-PostGachaBuildLoaded");
  } else if (laserRoomCount > 1) {
   trackingStep = 7;
   FirstBuild_Progress(null, "FirstBuild-LaserFinishedBuilding");
  } else if (laserRoomInProgress != null) {
   trackingStep = 7;
   // Reselects the laser under construction and points at Finish; its TutoBuildListener continues
   // the chain when building completes.
   BuildUi.Instance.WorldInput.SetSelected(laserRoomInProgress, true);
   laserRoomInProgress.gameObject.AddComponent<TutoBuildListener>().Init("FirstBuild-LaserFinishedBuilding", FirstBuild_Progress);
   Transform buttons = EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
   buttons.GetComponent<TitanButton>().interactable = true;
   arrow.SetParent(buttons.transform, false);
  } else {
   trackingStep = 4;
   // Fresh start; the dialog callback arms the build button.
   DialogController.Instance.PlayDialog("DIALOG_BUILDLASER", Properties.instance.characters.luna, FirstBuild_LaserDialogFinished);
  }
 }

 /// <summary>
 /// Continues the chain as if the confirm listener had fired, with a null sender. Any selected room
 /// other than a laser throws.
 /// </summary>
 public void BuildRoomConfirmed() {
  RoomType build = BuildUi.Instance.WorldInput.Selected.Room.data.roomType;
  if (build == RoomType.LASER) {
   FirstBuild_Progress(null, "FirstBuild-LaserBuildConfirmed");
  } else {
   throw new TitanException("Unknow room selected", -1);
  }
 }

 /// <summary>
 /// Message-driven state machine for the first build. sender is the listener that fired, or null
 /// when a step is entered directly. Each case destroys that listener so it fires once, and then
 /// arms the next listener. Order: build menu, laser option, confirm, finished, gacha button, gacha
 /// scene, normal gacha, single pull, gacha closed, back to build, map button. An unrecognised
 /// message throws.
 /// </summary>
 void FirstBuild_Progress(UnityEngine.Object sender, string message) {
  switch (message) {
   case "FirstBuild-BuildMenuOpened-Laser":
    Destroy(sender);
    TutoTrackingEvent(message);
    Transform buildOption = BuildMenu.Instance.transform.Find("Content/Ability/Build LASER Button");
    arrow.SetParent(buildOption, false);
    // Locks the build menu down to the laser option before the click listener on that option is
    // added.
    SetupBuildMenu(RoomType.LASER);
    buildOption.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-LaserBuildInitiated", FirstBuild_Progress);
    BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
    break;
   case "FirstBuild-LaserBuildInitiated":
    TutoTrackingEvent(message);
    Destroy(sender);
    // Found by name across the scene; the confirm object must exist once the laser build is
    // initiated, or the lines below throw.
    GameObject bwh = GameObject.Find("BuildRoomConfirm");
    bwh.AddComponent<TutoClickListener>().Init("FirstBuild-LaserBuildConfirmed", FirstBuild_Progress);
    AddWorldArrow(bwh);
    break;
   case "FirstBuild-LaserBuildConfirmed":
    Destroy(sender);
    TutoTrackingEvent(message);
    // The build is committed before searching for the unfinished laser it created; the first
    // unfinished laser found gets the finish listener.
    BuildMenu.Instance.BuildConfirmed();
    Room[] friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
    for (int i = 0; i < friendlyRooms.Length; i++) {
     if (friendlyRooms[i].data.roomType != RoomType.LASER || friendlyRooms[i].data.buildFinished) {
      continue;
     }
     friendlyRooms[i].gameObject.AddComponent<TutoBuildListener>().Init("FirstBuild-LaserFinishedBuilding", FirstBuild_Progress);
     break;
    }
    // Assumes the LaserBuildInitiated case created worldArrow; entering this case any other way
    // would find it null.
    Destroy(worldArrow.gameObject);
    EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
    Transform finishButton = EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
    finishButton.GetComponent<TitanButton>().interactable = true;
    arrow.SetParent(finishButton.transform, false);
    break;
   case "FirstBuild-LaserFinishedBuilding":
    Destroy(sender);
    TutoTrackingEvent(message);
    BuildUi.Instance.WorldInput.Deselect();
    DialogController.Instance.PlayDialog("DIALOG_PREGACHA", Properties.instance.characters.luna, FirstBuild_PreGachaDialogFinished);
    FireAdjustEvent("3_Tuto_LaserBuilt");
    break;
   // Only detaches the arrow; the gacha flow continues from the TutoSceneListener armed in
   // FirstBuild_PreGachaDialogFinished when the GACHA scene loads.
   case "FirstBuild-GachaButtonClicked":
    Destroy(sender);
    TutoTrackingEvent(message);
    arrow.SetParent(null, false);
    break;
   case "FirstBuild-GachaLoaded":
    Destroy(sender);
    // Act as through gacha was done, for the tutorial. Players will still be added to continue playing after tuto is done
    GachaUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(false);
    List<TitanButton> buttons = new List<TitanButton>();
    buttons.AddRange(GachaUi.Instance.transform.Find("PremiumPanel").GetComponentsInChildren<TitanButton>(true));
    buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Premium").GetComponentsInChildren<TitanButton>(true));
    buttons.AddRange(GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Event").GetComponentsInChildren<TitanButton>(true));
    foreach (var button in buttons) {
     button.SetInteractable(false);
    }
    // Skip first gacha, simulate with first hero
    GachaUi.Instance.GachaSelectionInstance.enabled = false;
    arrow.gameObject.SetActive(true);
    Transform normalGacha = GachaUi.Instance.GachaSelectionInstance.transform.Find("Grid/Normal");
    arrow.SetParent(normalGacha, false);
    // Continues when the preview window becomes enabled, which happens when the normal gacha is
    // opened.
    GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>().Init("FirstBuild-NormalGachaOpened", FirstBuild_Progress);
    break;

   case "FirstBuild-NormalGachaOpened":
    Destroy(sender);
    TutoTrackingEvent(message);
    GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton").GetComponent<TitanButton>().SetInteractable(false);
    Transform singleButton =GachaUi.Instance.GachaPreviewInstance.transform.Find("SingleButton");
    arrow.SetParent(singleButton, false);
    singleButton.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-SingleGachaClicked", FirstBuild_Progress);
    break;

   case "FirstBuild-SingleGachaClicked":
    Destroy(sender);
    TutoTrackingEvent(message);
    GachaUi.Instance.GachaPreviewInstance.transform.Find("CloseButton").GetComponent<TitanButton>().SetInteractable(true);
    // The same preview object gets a second enable listener, so the next enable after the pull
    // ends the gacha step.
    GachaUi.Instance.GachaPreviewInstance.gameObject.AddComponent<TutoEnableListener>().Init("FirstBuild-GachaDone", FirstBuild_Progress);
    break;
   case "FirstBuild-GachaDone":
    Destroy(sender);
    // Turns off gacha handling and hides the preview before the next dialog; ClearTuto re-enables
    // the selection instance only.
    GachaUi.Instance.enabled = false;
    GachaUi.Instance.GachaPreviewInstance.gameObject.SetActive(false);
    DialogController.Instance.PlayDialog("DIALOG_POSTGACHA", Properties.instance.characters.spaceMarine, FirstBuild_PostGachaDialogEnd);
    break; //Does not send message because load is not forced if tuto is restarted
   case "FirstBuild-PostGachaBuildLoaded":
    Destroy(sender);
    TutoTrackingEvent(message);
    DialogController.Instance.PlayDialog("DIALOG_HUNT", Properties.instance.characters.luna, FirstBuild_HuntDialogFinished);
    CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
    CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
    FireAdjustEvent("4_Tuto_GachaDone");
    break;
   case "FirstBuild-MapButtonClicked":
    Destroy(sender);
    TutoTrackingEvent(message);
    // Gives back normal build input before leaving for the starmap.
    Destroy(BuildUi.Instance.WorldInput.GetComponent<TutoConfirmOnlyWorldInput>());
    arrow.SetParent(null, false);
    BuildUi.Instance.WorldInput.enabled = true;
    // Persisted before the starmap setup starts, so a restart from here resumes at the second
    // fight.
    PlayerDataManager.Instance.SetTutorialStage(TutorialController.TutorialState.SECOND_FIGHT);
    CurrentState = TutorialState.SECOND_FIGHT;
    SecondFight_StarmapSetup();
    break;
   default:
    throw new TitanException("Don't know what to do with message : "+message,-1);
  }
 }

 /// <summary>
 /// After the post-gacha dialog, only the gacha home button leads on. The scene listener, not a
 /// click listener, moves to the next step once BUILD loads.
 /// </summary>
 void FirstBuild_PostGachaDialogEnd() {
  Transform homeButton = GachaUi.Instance.transform.Find("HomeButton");
  homeButton.GetComponent<TitanButton>().SetInteractable(true);
  arrow.SetParent(homeButton, false);
  gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, "FirstBuild-PostGachaBuildLoaded", FirstBuild_Progress);
 }
 /// <summary>
 /// Enables and points at the build button; its click listener starts the laser steps.
 /// </summary>
 void FirstBuild_LaserDialogFinished() {
  BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(true);
  Transform buildButton = BuildUi.Instance.transform.Find("BuildButton");
  arrow.SetParent(buildButton, false);
  buildButton.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-BuildMenuOpened-Laser", FirstBuild_Progress);
 }
 /// <summary>
 /// Arms two listeners at once: the click only moves the arrow, and the GACHA scene load does the
 /// real setup.
 /// </summary>
 void FirstBuild_PreGachaDialogFinished() {
  BuildUi.Instance.transform.Find("BuildButton").GetComponent<TitanButton>().SetInteractable(false);
  Transform gacha = BuildUi.Instance.transform.Find("GachaButton");
  gacha.GetComponent<TitanButton>().SetInteractable(true);
  arrow.SetParent(gacha, false);
  gacha.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-GachaButtonClicked", FirstBuild_Progress);
  gameObject.AddComponent<TutoSceneListener>().Init(Scene.GACHA, "FirstBuild-GachaLoaded", FirstBuild_Progress);
 }
 /// <summary>
 /// Locks the gacha button again and leaves the map button as the only way forward.
 /// </summary>
 void FirstBuild_HuntDialogFinished() {
  BuildUi.Instance.transform.Find("GachaButton").GetComponent<TitanButton>().SetInteractable(false);
  Transform map = BuildUi.Instance.transform.Find("MapButton");
  map.GetComponent<TitanButton>().SetInteractable(true);
  arrow.SetParent(map, false);
  map.gameObject.AddComponent<TutoClickListener>().Init("FirstBuild-MapButtonClicked", FirstBuild_Progress);
 }
 //BUILD SCENE END

 //FIGHT SCENE START
 IEnumerator FirstFight_Setup() {
  // Runs the scripted opening fight against the fixed enemy ship. The ship data is fetched and
  // deserialized, and a failed request throws. The fight scene then loads with a placeholder
  // location and encounter if none exist. After that, everything is staged for the intro dialogs:
  // UI hidden, enemy hidden, camera parked at the build view.
  Analytics.DeltaTrackMissionStarted("tutorial", true, PlayerDataManager.Instance.Xp, PlayerDataManager.Instance.Level);
  // FIRST_FIGHT_SHIP is substituted into the configured getOtherShip URL format.
  string url = string.Format(Properties.instance.urls.client.getOtherShip, FIRST_FIGHT_SHIP);
  TitanWWW www = new TitanWWW(url, null, false, false, string.Empty);
  yield return CommunicationUtils.Instance.WaitForRequest(www, false);
  if (!www.answer.isSuccess) {
   throw new TitanException("Could not load tutorial ship", -1);
  }
  ShipData tutoShipData = Newtonsoft.Json.JsonConvert.DeserializeObject<ShipData>(www.answer.text);
  SceneController.Instance.SwitchToFightScene(tutoShipData);
  // The fight scene reads the current location and its encounter; empty ones are created so a
  // first launch with no location does not fail.
  if (SceneController.Instance.CurrentLocation == null) {
   SceneController.Instance.CurrentLocation = new DiscoveredLocationData();
  }
  if (SceneController.Instance.CurrentLocation.encounter == null) {
   SceneController.Instance.CurrentLocation.encounter = new EncounterData();
   SceneController.Instance.CurrentLocation.encounter.reward = new Loot();
  }

  // For the right ship to be loaded
  while (SceneController.Instance.LoadingScene) {
   yield return new WaitForEndOfFrame();
  }
  // Infinite battle and preparation time keep the fight from starting or timing out while dialogs
  // play; preparation length is restored at the FightFight-End step and in ClearTuto.
  FightController.Instance.maxBattleTime = float.PositiveInfinity;
  Properties.instance.preparationPhaseLength = float.PositiveInfinity;
  Transform goToStarmapButton = FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton");
  goToStarmapButton.gameObject.SetActive(false);
  // The message "FightFight-End" is matched by that exact spelling in FirstFight_Progress.
  goToStarmapButton.gameObject.AddComponent<TutoClickListener>().Init("FightFight-End", FirstFight_Progress);
  gameObject.AddComponent<TutoFightEndListener>().Init("FirstFight-Victory", FirstFight_Progress);
  Transform retreatButton = FightUi.Instance.transform.Find("RetreatButton");
  // Only the image and text are disabled, so the retreat button object stays active and ClearTuto
  // can simply re-enable them.
  retreatButton.GetComponent<Image>().enabled = false;
  retreatButton.Find("Text").GetComponent<TextMeshProUGUI>().enabled = false;

  SceneController.Instance.CurrentLocation.encounter.name = SceneController.Instance.EnemyShip.ShipController.ShipData.name;
  FightUi.Instance.gameObject.SetActive(false);
  Room[] friendlyRooms = SceneController.Instance.PlayerShip.Rooms;
  for (int i = 0; i < friendlyRooms.Length; i++) {
   if (friendlyRooms[i].data.roomType == RoomType.LASER) {
    friendlyRooms[i].FightRoom.FullCharge();
   }
  }
  SceneController.Instance.PlayerShip.FightShip.PositionShipForBattle();
  SceneController.Instance.EnemyShip.gameObject.SetActive(false);
  SceneController.Instance.PlayerShip.SetRoofEnabled(true);
  SceneController.Instance.PlayerShip.FadeRoofAlpha(1f, 0f);
  SceneController.Instance.EnemyShip.SetRoofEnabled(true);
  SceneController.Instance.EnemyShip.FadeRoofAlpha(1f, 0f);
  DialogController.Instance.PlayDialog("DIALOG_INTRO_FRIENDLY", Properties.instance.characters.luna, FirstFight_FriendlyDialogEnd);
  CameraControl.Instance.enabled = false;
  CameraControl.SceneParametersHolder parameters = CameraControl.Instance.sceneParameters;
  Vector3 buildStartPos = Vector3.zero;
  // No break, so the last BUILD entry wins; if none matches, the camera goes to the origin.
  for (int i = 0; i < parameters.scenes.Length; i++) {
   if (parameters.scenes[i] == Scene.BUILD) {
    buildStartPos = parameters.sceneParameters[i].defaultPositions[0];
   }
  }
  CameraControl.Instance.transform.position = buildStartPos;
  // Parked off-screen at x 9999 rather than deactivated, and silenced; FirstFight_ShowEndgamePanel
  // moves it back to 0,0 and re-enables the audio.
  FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(9999f, 0f);
  FightUi.Instance.EndGamePanel.GetComponent<AudioSource>().enabled = false;
  CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(false);
 }

 /// <summary>
 /// Fires the start event, then brings the enemy in.
 /// </summary>
 void FirstFight_FriendlyDialogEnd() {
  FireAdjustEvent("1_Tuto_Start");
  StartCoroutine(FirstFight_SpawnEnemyShip());
 }

 /// <summary>
 /// Slides the enemy ship in from 30 units left to x = 0 over 2 seconds, while the camera moves to
 /// the fight scene's first default position. Its AI is set to EASY but kept disabled.
 /// </summary>
 IEnumerator FirstFight_SpawnEnemyShip() {
  SceneController.Instance.EnemyShip.SetupForScene();
  SceneController.Instance.EnemyShip.gameObject.SetActive(true);
  SceneController.Instance.EnemyShip.gameObject.GetComponent<FightAi>().SetAiLevel(FightAi.AiDifficultyLevel.EASY, SceneController.Instance.EnemyShip.ShipController.ShipData.aiDifficultyFactor);
  SceneController.Instance.EnemyShip.gameObject.GetComponent<FightAi>().enabled = false;
  SceneController.Instance.EnemyShip.FightShip.Init();
  // The offset is applied to the current position, so the ease-out move below always covers the
  // same 30 units.
  SceneController.Instance.EnemyShip.transform.position = new Vector3(SceneController.Instance.EnemyShip.transform.position.x-30, SceneController.Instance.EnemyShip.transform.position.y, SceneController.Instance.EnemyShip.transform.position.z);
  SceneController.Instance.EnemyShip.DisableHover(false);
  FightController.Instance.UnfreezeScene();
  SceneController.Instance.PlayerShip.EnableHover();
  CameraControl.Instance.enabled = false;
  CameraControl.SceneParametersHolder parameters = CameraControl.Instance.sceneParameters;
  Vector3 fightStartPos = Vector3.zero;
  for (int i = 0; i < parameters.scenes.Length; i++) {
   if (parameters.scenes[i] == Scene.FIGHT) {
    fightStartPos = parameters.sceneParameters[i].defaultPositions[0];
   }
  }
  LeanTween.move(CameraControl.Instance.gameObject, fightStartPos, 2f);
  LeanTween.moveX(SceneController.Instance.EnemyShip.gameObject, 0f, 2f).setEase(LeanTweenType.easeOutQuart);
  CameraControl.Instance.CameraTargetPos = fightStartPos;

  // Matches the 2 second tweens; camera control comes back only after they end, then the scene is
  // frozen for the dialog.
  yield return new WaitForSeconds(2f);
  CameraControl.Instance.enabled = true;
  DialogController.Instance.PlayDialog("DIALOG_INTRO_EVIL", Properties.instance.characters.titanfist, FirstFight_EvilDialogEnd, false);
  FightController.Instance.FreezeScene(0f, false);
  SceneController.Instance.PlayerShip.DisableHover(false);
 }

 void FirstFight_EvilDialogEnd() {
  DialogController.Instance.PlayDialog("DIALOG_INTRO_FIGHT", Properties.instance.characters.luna, FirstFight_StartFight);
 }

 /// <summary>
 /// Starts the real fight after the intro dialogs. Rooms and ships are initialised and the fight UI
 /// is built. Enemy lasers get 0.99 charge and fixed damage, and the enemy bridge is cut to 60% of
 /// its max HP. The world floaters and first shot prompt then appear halfway through the intro.
 /// </summary>
 void FirstFight_StartFight() {
  Room[] friendlyRooms= SceneController.Instance.PlayerShip.Rooms;
  for (int i = 0; i < friendlyRooms.Length; i++) {
   friendlyRooms[i].FightRoom.Init();
  }
  Room[] enemyRooms = SceneController.Instance.EnemyShip.Rooms;
  for (int i = 0; i < enemyRooms.Length; i++) {
   enemyRooms[i].FightRoom.Init();
   enemyRooms[i].UpdateFloaterPosition(true, true);
  }
  SceneController.Instance.PlayerShip.FightShip.Init();
  SceneController.Instance.EnemyShip.FightShip.SetChargeTime();

  FightUi.Instance.OnDisable();
  FightUi.Instance.BuildFightUi();
  FightUi.Instance.SortAbilityButtons(true);
  FightUi.Instance.gameObject.SetActive(true);
  FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(false);
  SceneController.Instance.EnemyShip.GetComponent<FightAi>().enabled = true;
  Room[] enemyRoom =SceneController.Instance.EnemyShip.Rooms;
  for ( int i = 0; i < enemyRoom.Length; i++ ) {
   switch (enemyRoom[i].data.roomType) {
    case RoomType.LASER:
     // Prevent other rooms to trigger charge ready
     enemyRoom[i].FightRoom.Charge = .99f;
     // Fix damage on laser, independent of the hero assigned to it
     enemyRoom[i].FightRoom.TutoSetDamage(enemyLaserDamage);
     break;
    case RoomType.BRIDGE:
     // Rounded to an int, so a 500 HP bridge becomes 300.
     enemyRoom[i].FightRoom.TutoSetMaxHp(Mathf.RoundToInt(.6f*enemyRoom[i].FightRoom.MaxHp));
     break;
   }
  }
  SceneController.Instance.PlayerShip.FadeRoofAlpha(0f, FightController.Instance.IntroDuration/2);
  SceneController.Instance.EnemyShip.FadeRoofAlpha(0f, FightController.Instance.IntroDuration/2);
  // Roof fade and floater reveal share half the intro duration, so the shoot prompt appears as the
  // roofs finish fading.
  StartCoroutine(EnabledWorldFloater(FightController.Instance.IntroDuration/2));
  SceneController.Instance.EnemyShip.FightShip.FightAi.enabled = false;
  FightUi.Instance.preparationTimer.gameObject.SetActive(false);
  FightUi.Instance.transform.Find("BattleStartsInText").gameObject.SetActive(false);
  // Requires at least one active enemy hero; the first one's final damage becomes the base for the
  // heal threshold in Update.
  Hero enemyHero = SceneController.Instance.EnemyShip.GetActiveHeroes()[0];
  realEnemyDamage = enemyHero.GetAssignedRoom().FightRoom.GetFinalDamage(enemyHero);

 }
 /// <summary>
 /// Waits the given delay, shows the world floaters, points at the first enemy target, and shows
 /// the shoot prompt bar.
 /// </summary>
 IEnumerator EnabledWorldFloater(float delay)
 {
  yield return new WaitForSeconds(delay);
  CommonUi.Instance.worldFloaterContainer.gameObject.SetActive(true);
  FirstFight_Shoot();
  bar.SetActive(true);
  barText.text = LocalizationController.instance.Localize("TUTO_SHOOT");
  TutoTrackingEvent("FirstFight_Shoot");
 }

  /// <summary>
  /// Message-driven state machine for the first fight: shoot, wait for charge, shoot again until
  /// victory, then end panel, starmap and build. Victory comes from the TutoFightEndListener armed
  /// in setup. An unrecognised message throws with the current state in the text.
  /// </summary>
  void FirstFight_Progress(UnityEngine.Object sender, string message) {
  switch (message) {
   case "FirstFight-Charged":
    Destroy(sender);
    FirstFight_Shoot();
    break;
   // Checks each player laser. If one is not charged, the click listener is destroyed and the bar
   // switches to waiting for charge. If every laser is still charged, the listener stays armed for
   // another shot. The inner break only leaves the loop.
   case "FightFight-Shot":
    Room[] rooms = SceneController.Instance.PlayerShip.Rooms;
    for (int i = 0; i < rooms.Length; i++) {
     if (rooms[i].data.roomType != RoomType.LASER || rooms[i].FightRoom.IsCharged) {
      continue;
     }
     Destroy(sender);
     FirstFight_WaitCharge();
     break;
    }
    break;
   case "FirstFight-Victory":
    Destroy(sender);
    arrow.SetParent(null, false);
    bar.SetActive(false);
    StartCoroutine(FirstFight_Victory());
    // Also removes any click listener left on the first ability button so it cannot fire after
    // victory.
    Transform ability= FightUi.Instance.transform.Find("AbilityPanel/Ability1");
    Destroy(ability.GetComponent<TutoClickListener>());
    break;
   case "FightFight-End":
    Destroy(sender);
    Transform world = FightUi.Instance.transform.Find("FightWorldInput");
    TutoClickListener tuto =world.GetComponent<TutoClickListener>();
    Destroy(tuto);
    // The fight is over, so the real preparation length is restored before the starmap loads.
    Properties.instance.preparationPhaseLength = defaultPreparationPhaseTime;
    gameObject.AddComponent<TutoSceneListener>().Init(Scene.STARMAP, "FirstFight-StarmapLoaded", FirstFight_Progress);
    break;
   case "FirstFight-StarmapLoaded":
    Destroy(sender);
    CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
    CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
    StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(false);
    PlayerAvatar.Instance.gameObject.SetActive(false);
    StarmapLocation[] locations = StarmapUi.Instance.Locations;
    for (int i = 0; i < locations.Length; i++) {
     // Only the home location stays visible, carrying a copy of the arrow with no vertical offset,
     // and the camera centres on it.
     if (locations[i].data.locationType == StarmapLocationType.HOME) {
      arrow.GetComponent<TutoArrowTwean>().yOffset = 0f;
      Transform startArrow = Instantiate(arrow);
      startArrow.SetParent(locations[i].Floater.transform, false);
      arrow.SetParent(null, false);
      CameraControl.Instance.CenterOnPos(locations[i].Floater.transform.position);
     } else {
      locations[i].gameObject.SetActive(false);
     }
    }
    gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, "FirstFight-BuildSceneLoaded", FirstFight_Progress);
    break;
   case "FirstFight-BuildSceneLoaded":
    Destroy(sender);
    TutoTrackingEvent(message);
    FireAdjustEvent("2_Tuto_FirstFightDone");
    // Persisted before setup, so a restart resumes at the first build.
    PlayerDataManager.Instance.SetTutorialStage(TutorialState.FIRST_BUILD);
    CurrentState = TutorialState.FIRST_BUILD;
    SetupForState();
    break;
   default:
    throw new TitanException("Tuto "+ CurrentState + " : Don't know what to do with message : "+message,-1);
  }
 }

  /// <summary>
  /// Waits 1.5 seconds, plays the enemy's closing dialog, and detaches the fight action listener
  /// from FightUi.
  /// </summary>
  IEnumerator FirstFight_Victory() {
   yield return new WaitForSeconds(1.5f);
   DialogController.Instance.PlayDialog("DIALOG_FIRSTFIGHT_END_ENEMY", Properties.instance.characters.titanfist, FirstFight_EnemyEndDialogFinished, false);
   Destroy(GetComponent<TutoFightActionListener>());
   FightUi.Instance.FightActionListener = null;
 }

 /// <summary>
 /// The go-to-starmap button hidden in setup is shown again before the closing dialog ends.
 /// </summary>
 void FirstFight_EnemyEndDialogFinished() {
  DialogController.Instance.PlayDialog("DIALOG_FIRSTFIGHT_END", Properties.instance.characters.luna, FirstFight_ShowEndgamePanel);
  Transform goToStarmapButton = FightUi.Instance.EndGamePanel.Find("Other/GoToStarmapButton");
  goToStarmapButton.gameObject.SetActive(true);
 }

 /// <summary>
 /// Shows a victory panel with a reward equal to a copy of the player's current currency bag; the
 /// encounter is always rebuilt here, replacing the placeholder made in setup.
 /// </summary>
 void FirstFight_ShowEndgamePanel() {
  TutoTrackingEvent("FirstFight_ShowEndgamePanel");
  FightUi.Instance.EndGamePanel.GetComponent<AudioSource>().enabled = true;
  if (SceneController.Instance.CurrentLocation == null) {
   SceneController.Instance.CurrentLocation = new DiscoveredLocationData();
  }
  SceneController.Instance.CurrentLocation.encounter = new EncounterData();
  SceneController.Instance.CurrentLocation.encounter.reward = new Loot();
  // The setter of the returned loot can't be used, because the getter is different from the raw property
  SceneController.Instance.CurrentLocation.encounter.reward.currency = new CurrencyBag(PlayerDataManager.Instance.CurrencyBag);
  // Deactivated, moved back from its 9999 parking spot, then shown through ShowGameEndPanel.
  FightUi.Instance.EndGamePanel.gameObject.SetActive(false);
  FightUi.Instance.EndGamePanel.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 0f);
  FightUi.Instance.ShowGameEndPanel(true, EndGameReason.VICTORY);
  FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
  // Added only once. DisableWatchAdButton destroys the listener, so only the first enable
  // afterwards is undone.
  if (FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.GetComponent<TutoEnableListener>() == null) {
   FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.AddComponent<TutoEnableListener>().Init("watchAdForChestButtonEnabled",DisableWatchAdButton);
  }
 }
 /// <summary>
 /// Hides the watch-ad button and removes the listener that called it.
 /// </summary>
 void DisableWatchAdButton(Object sender, string message) {
  Destroy(sender);
  FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
 }

 /// <summary>
 /// Points the arrow at an enemy target and arms a click listener on the fight world input. After
 /// game over it only hides the arrow.
 /// </summary>
 void FirstFight_Shoot() {
  if (FightController.Instance.Gameover) {
 	arrow.SetParent(null, false);
 	return;
  }
  Room[] enemyRooms = SceneController.Instance.EnemyShip.Rooms;
  Room bridge = null;
  Room laser = null;
  // Skips destroyed rooms. If several match, the last surviving laser or bridge in the array is
  // kept.
  for (int i = 0; i < enemyRooms.Length; i++) {
   if (enemyRooms[i].data.destroyed || enemyRooms[i].FightRoom.IsDestroyed) {
    continue;
   }
   switch (enemyRooms[i].data.roomType) {
    case RoomType.BRIDGE:
     bridge = enemyRooms[i];
     break;
    case RoomType.LASER:
     laser = enemyRooms[i];
     break;
   }
  }
  // A surviving laser takes priority over the bridge; if neither survives, the arrow stays where
  // it was.
  Room target = laser ?? bridge;
  if (target != null) {
   arrow.SetParent(target.UiFloater.transform, false);
   arrow.GetComponent<TutoArrowTwean>().yOffset = 30;
  }
  Transform world = FightUi.Instance.transform.Find("FightWorldInput");
  // A fresh listener is added on each call; the shot case destroys it when it switches to waiting
  // for charge.
  world.gameObject.AddComponent<TutoClickListener>().Init("FightFight-Shot", FirstFight_Progress);
  barText.text = LocalizationController.instance.Localize("TUTO_SHOOT");
 }
 /// <summary>
 /// Watches the first ability's charging icon for the charge-ready event, hides the arrow, and
 /// switches the bar text. After game over it only hides the arrow.
 /// </summary>
 void FirstFight_WaitCharge() {
  if (FightController.Instance.Gameover) {
 	arrow.SetParent(null, false);
 	return;
  }
  Transform charge = FightUi.Instance.transform.Find("AbilityPanel/Ability1");
  charge.Find("AbilityIconCharging").gameObject.AddComponent<TutoChargeListener>().Init("FirstFight-Charged", FirstFight_Progress);
  arrow.SetParent(null, false);
  barText.text = LocalizationController.instance.Localize("TUTO_WAIT_CHARGE");
 }
 //FIGHT SCENE END

 //BUILD 2 START
 IEnumerator SecondBuild_Setup() {
  // Enters the build scene for the bridge upgrade stage, locks build controls, and picks a resume
  // point from the bridge's state once loading ends.
  SceneController.Instance.SwitchToBuildScene();
  // For the right ship to be loaded
  while (SceneController.Instance.LoadingScene) {
   yield return new WaitForSeconds(.01f);
  }
  var editRoomButtons = EditRoomPanel.Instance.transform.Find("Buttons");
  for (int i = 0; i < editRoomButtons.childCount; i++) {
   var child = editRoomButtons.GetChild(i);
   child.gameObject.GetComponent<TitanButton>().SetInteractable(false);
  }
  BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(false);
  BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(false);
  BuildUi.Instance.transform.Find("MapButton").gameObject.SetActive(false);
  BuildUi.Instance.transform.Find("BuildButton").gameObject.SetActive(false);
  CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
  CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
  CommonUi.Instance.overlayFadeOut.GetComponent<TitanButton>().interactable = false;
  BuildWorldInput bwi = BuildUi.Instance.WorldInput;
  bwi.enabled = false;
  Room room = SceneController.Instance.PlayerShip.Bridge;
  // Bridge built and below level 2 means the upgrade has not started. Camera-only input allows
  // panning while the dialog plays, and the instant upgrade button is hidden.
  if (room.data.upgradeLevel < 2 && room.data.buildFinished) {
   trackingStep = 19;
   bwi.gameObject.AddComponent<CameraOnlyWorldInput>();
   CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
   CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
   DialogController.Instance.PlayDialog("DIALOG_UPGRADEBRIDGE", Properties.instance.characters.luna, SecondBuild_BridgeDialogFinished);
   arrow.SetParent(null, false);
   RoomInfoPanel[] roomInfoPanel = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true);
   roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton").gameObject.SetActive(false);
   Room[] playerRooms = SceneController.Instance.PlayerShip.Rooms;
   for (int i = 0; i < playerRooms.Length; i++) {
    if (playerRooms[i].data.roomType.IsResourceProduction()) {
     playerRooms[i].WorldFloaterBuild.SetActive(false);
    }
   }
  } else if (!room.data.buildFinished) {
   // An unfinished bridge means the upgrade is in progress, so the bridge is selected and the
   // UpgradeClicked step runs with a null sender to arm its finish listener.
   trackingStep = 21;
   bwi.SetSelected(room.BuildRoom, true);
   BuildUi.Instance.transform.Find("CommanderButton").gameObject.SetActive(false);
   BuildUi.Instance.transform.Find("GachaButton").gameObject.SetActive(false);

   bwi.gameObject.AddComponent<TutoClickListener>();
   SecondBuild_Progress(null, "Upgrade-UpgradeClicked");
  } else {
   // Bridge finished at level 2 or above means the upgrade is done, so the stage jumps to the name
   // entry dialog.
   trackingStep = 22;
   SecondBuild_Progress(null, "Upgrade-UpgradeFinished");
  }
 }

 /// <summary>
 /// Points at the bridge and listens for world clicks that report a screen position.
 /// </summary>
 void SecondBuild_BridgeDialogFinished() {
  arrow.SetParent(SceneController.Instance.PlayerShip.Bridge.UiFloater.transform, false);
  BuildUi.Instance.WorldInput.gameObject.AddComponent<TutoClickListenerWithPosition>().Init("Upgrade-WorldInputClicked", SecondBuild_Progress);
 }

 /// <summary>
 /// Message-driven state machine for the bridge upgrade: select bridge, open room info, normal
 /// upgrade, finish, name entry. An unrecognised message throws.
 /// </summary>
 public void SecondBuild_Progress(UnityEngine.Object sender, string message) {
  switch (message) {
   case "Upgrade-WorldInputClicked":
    // The sender is the position listener itself. Its screen position is turned into a world point
    // to find the room clicked.
    Vector2 position= ((TutoClickListenerWithPosition)sender).Position;
    Room room = SceneController.Instance.PlayerShip.GetRoomAtPosition( CameraControl.Instance.ScreenToWorldPoint(position));
    if (room != null && room.data.roomType == RoomType.BRIDGE) {
     Destroy(sender);
     TutoTrackingEvent(message);
     BuildUi.Instance.WorldInput.SetSelected(room.BuildRoom, true);
     Transform upgradeButton = EditRoomPanel.Instance.transform.Find("Buttons/UpgradeButton");
     upgradeButton.GetComponent<TitanButton>().SetInteractable(true);
     upgradeButton.gameObject.AddComponent<TutoClickListener>().Init("Upgrade-RoomInfoClicked", SecondBuild_Progress);
     EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
     arrow.SetParent(upgradeButton, false);
    } else {
     // A click on anything other than the bridge is undone, and the listener stays armed for
     // another try.
     BuildUi.Instance.WorldInput.Deselect();
    }
    break;
   // Hides close, instant upgrade and instant cost, so the normal upgrade is the only action in
   // the room info panel.
   case "Upgrade-RoomInfoClicked":
    Destroy(sender);
    TutoTrackingEvent(message);
    RoomInfoPanel[] roomInfoPanel = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true);
    Transform closeButton =roomInfoPanel[0].transform.Find("Window/Common/CloseButton");
    closeButton.gameObject.SetActive(false);
    Transform upgradeInstant =roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton");
    upgradeInstant.gameObject.SetActive(false);
    Transform instantCostContainer = roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/InstantCostContainer");
    instantCostContainer.gameObject.SetActive(false);
    Transform upgradeNormal =roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/UpgradeNormalButton");
    upgradeNormal.gameObject.AddComponent<TutoClickListener>().Init("Upgrade-UpgradeClicked", SecondBuild_Progress);
    arrow.SetParent(upgradeNormal, false);
    break;
   // Arms completion on the bridge, then shows again the room info controls hidden by the previous
   // case. Upgrade is locked and Finish is left as the next target.
   case "Upgrade-UpgradeClicked":
    Destroy(sender);
    TutoTrackingEvent(message);
    SceneController.Instance.PlayerShip.Bridge.gameObject.AddComponent<TutoBuildListener>().Init("Upgrade-UpgradeFinished", SecondBuild_Progress);
    BuildWorldInput bwi = BuildUi.Instance.WorldInput;
    bwi.enabled = false;
    if (bwi.gameObject.GetComponent<CameraOnlyWorldInput>() == null) {
     bwi.gameObject.AddComponent<CameraOnlyWorldInput>();// Hack to enable movement
    }
    roomInfoPanel = CommonUi.Instance.OverlayContainer.GetComponentsInChildren<RoomInfoPanel>(true);
    closeButton =roomInfoPanel[0].transform.Find("Window/Common/CloseButton");
    closeButton.gameObject.SetActive(true);
    upgradeInstant =roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/UpgradeInstantButton");
    upgradeInstant.gameObject.SetActive(true);
    instantCostContainer = roomInfoPanel[0].transform.Find("Window/Upgrade/UpgradePossible/InstantCostContainer");
    instantCostContainer.gameObject.SetActive(true);
    EditRoomPanel.Instance.transform.Find("Buttons/SocialHelp").gameObject.SetActive(false);
    Transform upgrade = EditRoomPanel.Instance.transform.Find("Buttons/UpgradeButton");
    upgrade.GetComponent<TitanButton>().SetInteractable(false);
    Transform finish =EditRoomPanel.Instance.transform.Find("Buttons/FinishButton");
    finish.GetComponent<TitanButton>().SetInteractable(true);
    arrow.SetParent( finish.transform, false);
    break;
   case "Upgrade-UpgradeFinished":
    // The sender is null when SecondBuild_Setup jumps straight here.
    if (sender != null) {
     Destroy(sender);
    }
    TutoTrackingEvent(message);
    DialogController.Instance.PlayDialog("DIALOG_ENTERNAME", Properties.instance.characters.luna, SecondBuild_EnterNameDialogFinished);
    break;
   // Ends the chain: the closing dialog's callback finishes the tutorial.
   case "Upgrade-NameEntered":
    Destroy(sender);
    TutoTrackingEvent(message);
    DialogController.Instance.PlayDialog("DIALOG_NAMEENTERED", Properties.instance.characters.luna, SecondBuild_End);
    FireAdjustEvent("7_Tuto_NameEntered");
    break;
   default:
    throw new TitanException("Don't know what to do with message : "+message,-1);
  }
 }
 /// <summary>
 /// Opens the name entry window; the "Upgrade-NameEntered" step that follows is not armed here.
 /// </summary>
 static void SecondBuild_EnterNameDialogFinished() {
  CommonUi.Instance.ShowNameEntryWindow();
 }

 /// <summary>
 /// Persists DONE, then SetupForState calls ClearTuto, which destroys this object at the end of the
 /// frame. The finish event is still sent in this frame, with the current step.
 /// </summary>
 void SecondBuild_End() {
  CurrentState = TutorialState.DONE;
  PlayerDataManager.Instance.SetTutorialStage(TutorialState.DONE);
  SetupForState();
  TutorialController.Instance.TrackTutorialFinished("SecondBuild_End");
 }
 //BUILD 2 END

 //FIGHT 2 START
 void SecondFight_StarmapSetup() {
  if (SceneController.Instance.CurrentScene != Scene.STARMAP) {
   SceneController.Instance.SwitchToStarmapScene(false);
  }
  gameObject.AddComponent<TutoSceneListener>().Init(Scene.STARMAP, "Starmap-Loaded", SecondFight_StarmapProgress);
  CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
  CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
  // Set after switching, so the next tracked step reports 13 whether the stage was reached live or
  // resumed.
  trackingStep = 13;
 }
 /// <summary>
 /// Starmap part of the second fight. It shows only the fight location and an inert home marker,
 /// then waits for the player to select that location.
 /// </summary>
 void SecondFight_StarmapProgress(UnityEngine.Object sender, string message) {
  switch (message) {
   case "Starmap-Loaded":
    Destroy(sender);
    StarmapUi.Instance.transform.Find("HomeButton").GetComponent<TitanButton>().SetInteractable(false);
    StarmapLocation[] locations = StarmapUi.Instance.Locations;
    for (int i = 0; i < locations.Length; i++) {
     // The fight location keeps its floater, without the small notification, and gets a select
     // listener plus a copy of the arrow.
     if (locations[i].data.locationId == fightLocationId) {
      locations[i].Floater.SetActive(true);
      locations[i].Floater.transform.Find("Content/ReplaceNotificationSmall").gameObject.SetActive(false);
      locations[i].gameObject.AddComponent<TutoLocationSelectListener>().Init("Starmap-LocationSelected", SecondFight_StarmapProgress);
      Transform startArrow = Instantiate(arrow);
      startArrow.SetParent(locations[i].Floater.transform, false);
      arrow.SetParent(null, false);
     } else if (locations[i].data.locationType != StarmapLocationType.HOME) {
      locations[i].gameObject.SetActive(false);
     } else {
      // The home floater stays visible but loses its LocationFloater component and collider, so it
      // can no longer be picked.
      locations[i].Floater.gameObject.SetActive(true);
      Destroy(locations[i].Floater.GetComponent<LocationFloater>());
      locations[i].GetComponent<BoxCollider>().enabled = false;
     }
    }
    break;
   case "Starmap-LocationSelected":
    Destroy(sender);
    SecondFight_FightSetup();
    TutoTrackingEvent(message);
    break;
   default:
    throw new TitanException("Tuto "+ CurrentState + " : Don't know what to do with message : "+message,-1);
  }
 }

 /// <summary>
 /// Triggers the attack as if the floater's fight button were pressed, then waits for the FIGHT
 /// scene.
 /// </summary>
 void SecondFight_FightSetup() {
  AttackFloater.Instance.FightClicked();
  gameObject.AddComponent<TutoSceneListener>().Init(Scene.FIGHT, "SecondFight-SceneLoaded", SecondFight_FightProgress);
 }


 /// <summary>
 /// Message-driven state machine for the second fight: hero assignment, attack, guided targeting of
 /// each enemy laser and then the bridge, fight end, starmap and build. An unrecognised message
 /// throws with the current state.
 /// </summary>
 void SecondFight_FightProgress(UnityEngine.Object sender, string message) {
  switch (message) {
   case "SecondFight-SceneLoaded":
    // Removed immediately rather than at frame end, unlike most listeners here.
    DestroyImmediate(sender);
    AttackFloater.Instance.transform.Find("Background").gameObject.SetActive(true);
    // Unlimited fight time, a fight-end listener, hidden retreat and fixed damage on every enemy
    // room, not only lasers.
    FightController.Instance.maxBattleTime = float.PositiveInfinity;
    gameObject.AddComponent<TutoFightEndListener>().Init("SecondFight-FightEnded", SecondFight_FightProgress);
    Transform retreatButton= FightUi.Instance.transform.Find("RetreatButton");
    retreatButton.GetComponent<Image>().enabled = false;
    retreatButton.Find("Text").GetComponent<TextMeshProUGUI>().enabled = false;
    Room[] enemyRoom =SceneController.Instance.EnemyShip.Rooms;
    for ( int i = 0; i < enemyRoom.Length; i++ ) {
     enemyRoom[i].FightRoom.TutoSetDamage(enemyLaserDamage);
    }
    if (SceneController.Instance.PlayerShip.GetActiveHeroes().Count >1) { //Second hero comes from drawing 1st free gacha, so tuto is being resumed mid way
     SecondFight_FightProgress(null, "SecondFight-HeroAssigned");
    } else {
     DialogController.Instance.PlayDialog("DIALOG_PREASSIGN", Properties.instance.characters.luna, SecondFight_PreAssignHeroDialogEnd);
    }
    break;
   // The enable listener stays armed, so the attack button is hidden each time it is enabled until
   // the hero is assigned.
   case "attackButtonEnabled":
    FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject.SetActive(false);
    break;
   case "SecondFight-SlotClicked":
    // If the slot was clicked while the hero line is hidden, the slot step is re-armed instead of
    // continuing.
    if (!HeroSelectionLine.Instance.gameObject.activeSelf) {
     DestroyImmediate(sender);
     SecondFight_PreAssignHeroDialogEnd();
     return;
    }
    Destroy(sender);
    TutoTrackingEvent(message);
    ((ScoutWorldInput) FightHeroSelectionUI.Instance.GetComponentInChildren(typeof(ScoutWorldInput))).enabled = false;
    Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
    for (int i = 0; i < playerHeroGrid.childCount; i++) {
     FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
    }
    // A card whose hero matches an assigned hero is locked; a card that differs from an assigned
    // hero gets the arrow and a click listener, so the arrow ends on the last such card.
    var heroCards =HeroSelectionLine.Instance.GetComponentsInChildren<HeroCard>(true);
    foreach (var card in heroCards) {
     foreach (Hero assignedHero in SceneController.Instance.PlayerShip.GetActiveHeroes()) {
      if (card.hero.GetHeroId() == assignedHero.GetHeroId()) {
       card.GetComponent<TitanButton>().SetInteractable(false);
      } else {
       arrow.transform.SetParent(card.transform, false);
       card.gameObject.AddComponent<TutoClickListener>().Init("SecondFight-HeroAssigned", SecondFight_FightProgress);
      }
     }
    }
    HeroSelectionLine.Instance.transform.Find("Content/Grid/InventoryLimit/AddSlotsButton").gameObject.SetActive(false);
    break;
   case "SecondFight-HeroAssigned":
    Destroy(sender);
    // Reset to 15 before tracking, so this step is always reported as 15 whether it came from a
    // click or from a resumed run.
    trackingStep = 15;
    TutoTrackingEvent(message);
    // Removing the enable listener lets the attack button stay visible for the next step.
    DestroyImmediate(FightHeroSelectionUI.Instance.transform.Find("AttackButton").GetComponent<TutoEnableListener>());
    Transform playerHeroGridTransform = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
    for (int i = 0; i < playerHeroGridTransform.childCount; i++) {
     FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
    }
    arrow.SetParent(null, false);
    DialogController.Instance.PlayDialog("DIALOG_POSTASSIGN", Properties.instance.characters.luna, SecondFight_PostAssignHeroDialogEnd);
    FireAdjustEvent("5_Tuto_HeroAssigned");
    break;
   // The first target dialog waits 4 seconds plus the UI animation time before pointing at a room.
   case "SecondFight-FightStarted":
    Destroy(sender);
    TutoTrackingEvent(message);
    StartCoroutine(FirstTargetDialogDelayed());
    break;
   case "SecondFight-RoomDestroyed":
    Destroy(sender);
    arrow.SetParent(null, false);
    // Counts enemy lasers not yet destroyed to choose the next prompt.
    int lasersLeft =0;
    foreach (Room room in SceneController.Instance.EnemyShip.Rooms) {
     if (room.data.roomType != RoomType.LASER) {
      continue;
     }
     if (!room.FightRoom.IsDestroyed) {
      lasersLeft++;
     }
    }
    if (!FightController.Instance.Gameover) {
     // 2 left prompts the second target, 1 the third, 0 the bridge. Three lasers at the start
     // means one was just destroyed and the second target follows. Any other count throws, and
     // nothing runs after game over.
     switch (lasersLeft) {
      case 0:
       StartCoroutine(BridgeTargetDialogDelayed());
       break;
      case 1:
       StartCoroutine(ThirdTargetDialogDelayed());
       break;
      case 2:
       StartCoroutine(SecondTargetDialogDelayed());
       break;
      default:
       throw new TitanException("Invalid value for lasersLeft : "+lasersLeft, -1);
     }
    }
    break;
   case "SecondFight-BridgeDestroyed":
    Destroy(sender);
    arrow.SetParent(null, false);
    break;
   case "SecondFight-FirstShotFired":
    Destroy(sender);
    bar.SetActive(false);
    break;
   // After the fight, the watch-ad button is hidden with a one-shot listener.
   case "SecondFight-FightEnded":
    DestroyImmediate(sender);
    FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
    if (FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.GetComponent<TutoEnableListener>() == null) {
     FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.AddComponent<TutoEnableListener>().Init("watchAdForChestButtonEnabled",DisableWatchAdButtonSecondFight);
    }
    // SECOND_BUILD is persisted before the starmap loads, so a restart resumes at the bridge
    // upgrade.
    CurrentState = TutorialState.SECOND_BUILD;
    PlayerDataManager.Instance.SetTutorialStage(TutorialState.SECOND_BUILD);
    FireAdjustEvent("6_Tuto_SecondFightDone");
    gameObject.AddComponent<TutoSceneListener>().Init(Scene.STARMAP, "SecondFight-StarmapLoaded", SecondFight_FightProgress);
    Destroy(GetComponent<TutoFightActionListener>());
    FightUi.Instance.FightActionListener = null;
    break;
   case "SecondFight-StarmapLoaded":
    Destroy(sender);
    TutoTrackingEvent(message);
    CommonUi.Instance.MiscButtons.gameObject.SetActive(false);
    CommonUi.Instance.AllianceButtons.gameObject.SetActive(false);
    StarmapUi.Instance.transform.Find("HomeButton").gameObject.SetActive(false);
    StarmapLocation[] locations = StarmapUi.Instance.Locations;
    for (int i = 0; i < locations.Length; i++) {
     if (locations[i].data.locationType != StarmapLocationType.HOME) {
      locations[i].gameObject.SetActive(false);
     }
    }
    // The watch-ad button hidden after the fight is shown again on the starmap.
    FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(true);
    DialogController.Instance.PlayDialog("DIALOG_SECONDFIGHT_END_SPACEMARINE", Properties.instance.characters.spaceMarine, SecondFight_StarmapDialogSpaceMarineFinished);
    break;
   // Starts the second build setup and restores the map state changed for the tutorial fight.
   case "SecondFight-BuildSceneLoaded":
    DestroyImmediate(sender);
    TutoTrackingEvent(message);
    StartCoroutine(SecondBuild_Setup());
    PlayerDataManager.Instance.SyncMapState();
    break;
   default:
    throw new TitanException("Tuto "+ CurrentState + " : Don't know what to do with message : "+message,-1);
  }
 }
 /// <summary>
 /// Same as DisableWatchAdButton, used for the second fight.
 /// </summary>
 void DisableWatchAdButtonSecondFight(Object sender, string message) {
  Destroy(sender);
  FightUi.Instance.endGamePanel.watchAdForChestButton.gameObject.SetActive(false);
 }
 /// <summary>
 /// The extra delay covers the fight UI animation, so the dialog plays after the UI has settled.
 /// </summary>
 IEnumerator FirstTargetDialogDelayed() {
  yield return new WaitForSeconds(4f+FightUi.Instance.GetUiAnimationTime());
  DialogController.Instance.PlayDialog("DIALOG_FIRSTTARGET", Properties.instance.characters.spaceMarine, SecondFight_FirstTargetDialogEnd);
 }
 IEnumerator SecondTargetDialogDelayed() {
  yield return new WaitForSeconds(1f);
  DialogController.Instance.PlayDialog("DIALOG_SECONDTARGET", Properties.instance.characters.spaceMarine, SetArrowOnNextRoom);
 }
 IEnumerator ThirdTargetDialogDelayed() {
  yield return new WaitForSeconds(1f);
  DialogController.Instance.PlayDialog("DIALOG_THIRDTARGET", Properties.instance.characters.spaceMarine, SetArrowOnNextRoom);
 }
 IEnumerator BridgeTargetDialogDelayed() {
  yield return new WaitForSeconds(1.5f);
  DialogController.Instance.PlayDialog("DIALOG_SHOOTBRIDGE", Properties.instance.characters.spaceMarine, SetArrowOnNextRoom);
 }

 /// <summary>
 /// Finds the next target: the first laser in the array that is still alive and crewed stops the
 /// search and gets fixed damage. Without one, the target is the last bridge in the array. The
 /// enemy must then have a bridge, since the result is used without a null check.
 /// </summary>
 void SetArrowOnNextRoom() {
  Room  room = null;
  foreach (Room r in SceneController.Instance.EnemyShip.Rooms) {
   if (r.data.roomType == RoomType.BRIDGE) {
    room = r;
   }
   if (r.data.roomType != RoomType.LASER) {
    continue;
   }
   // Setting realEnemyDamage here resets the heal threshold in Update to the fixed laser damage.
   if (!r.FightRoom.IsDestroyed && r.FightRoom.crewHero != null) {
    room = r;
    realEnemyDamage = enemyLaserDamage;
    // Fix damage on laser, independent of the hero assigned to it
    room.FightRoom.TutoSetDamage(enemyLaserDamage);
    break;
   }
  }
  // The floater is repositioned before the arrow is parented to it.
  room.UpdateFloaterPosition(true,true);
  arrow.SetParent(room.UiFloater.transform, false);
  arrow.GetComponent<TutoArrowTwean>().yOffset = 30;
  // Lasers report RoomDestroyed, which counts survivors and schedules the next prompt; the bridge
  // reports BridgeDestroyed, which only hides the arrow.
  if (room.data.roomType != RoomType.BRIDGE) {
   room.gameObject.AddComponent<TutoDestroyedListener>().Init("SecondFight-RoomDestroyed", SecondFight_FightProgress);
  } else {
   room.gameObject.AddComponent<TutoDestroyedListener>().Init("SecondFight-BridgeDestroyed", SecondFight_FightProgress);
  }
 }

 /// <summary>
 /// Shows the first-shot prompt and fight UI, keeps the premium panel hidden, and points at the
 /// first target; the preparation listener hides the bar once the first shot is fired.
 /// </summary>
 void SecondFight_FirstTargetDialogEnd() {
  barText.text = LocalizationController.instance.Localize("TUTO_SHOOT_TO_START_BATTLE");
  bar.SetActive(true);
  gameObject.AddComponent<TutoFightPrepListener>().Init("SecondFight-FirstShotFired", SecondFight_FightProgress);
  StartCoroutine(FightUi.Instance.ShowUi(false));
  FightUi.Instance.transform.Find("PremiumAbilityPanel").gameObject.SetActive(false);
  SetArrowOnNextRoom();
 }

 /// <summary>
 /// Opens the hero selection overlay, shows and enables the attack button, and points at it;
 /// clicking it starts the fight step.
 /// </summary>
 void SecondFight_PostAssignHeroDialogEnd() {
  CommonUi.Instance.SwitchOverlay(FightHeroSelectionUI.Instance.gameObject, true);
  Transform attackButton = FightHeroSelectionUI.Instance.transform.Find("AttackButton");
  attackButton.gameObject.SetActive(true);
  attackButton.GetComponent<TitanButton>().SetInteractable(true);
  arrow.SetParent(attackButton, false);
  attackButton.gameObject.AddComponent<TutoClickListener>().Init("SecondFight-FightStarted", SecondFight_FightProgress);
 }

 /// <summary>
 /// Arms hero assignment. Only the slot at index 1 gets the arrow and a listener, every other slot
 /// is locked, and the attack and starmap exits are blocked.
 /// </summary>
 void SecondFight_PreAssignHeroDialogEnd() {
  FightHeroSelectionUI.Instance.gameObject.SetActive(true);
  Transform playerHeroGrid = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid");
  for (int i = 0; i < playerHeroGrid.childCount; i++) {
   if (i == 1) {
    Transform assignSlotButton = FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i);
    arrow.SetParent(assignSlotButton, false);
    assignSlotButton.gameObject.AddComponent<TutoClickListener>().Init("SecondFight-SlotClicked", SecondFight_FightProgress);
    FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(true);
   } else {
    FightHeroSelectionUI.Instance.transform.Find("Player/HeroGrid").GetChild(i).GetComponent<TitanButton>().SetInteractable(false);
   }
  }
  GameObject buttonObject = FightHeroSelectionUI.Instance.transform.Find("AttackButton").gameObject;
  buttonObject.SetActive(false);
  // Added only once, because this method can run again from the SlotClicked retry.
  if (buttonObject.GetComponent<TutoEnableListener>() == null) {
   buttonObject.AddComponent<TutoEnableListener>().Init("attackButtonEnabled",SecondFight_FightProgress);
  }
  FightHeroSelectionUI.Instance.transform.Find("StarmapButton").GetComponent<TitanButton>().SetInteractable(false);
 }

 /// <summary>
 /// Chains the second closing dialog; its callback arms the return home.
 /// </summary>
 void SecondFight_StarmapDialogSpaceMarineFinished() {
  DialogController.Instance.PlayDialog("DIALOG_SECONDFIGHT_END_BARBARELLA", Properties.instance.characters.luna, SecondFight_StarmapDialogBarbarellaFinished);
 }

 /// <summary>
 /// Arms the BUILD scene listener and marks each home location with an arrow copy, centring the
 /// camera on it.
 /// </summary>
 void SecondFight_StarmapDialogBarbarellaFinished() {
  gameObject.AddComponent<TutoSceneListener>().Init(Scene.BUILD, "SecondFight-BuildSceneLoaded", SecondFight_FightProgress);
  StarmapLocation[] locations = StarmapUi.Instance.Locations;
  for (int i = 0; i < locations.Length; i++) {
   if (locations[i].data.locationType != StarmapLocationType.HOME) {
    continue;
   }
   // The vertical offset is cleared before copying, so the copy sits on the floater itself.
   arrow.GetComponent<TutoArrowTwean>().yOffset = 0f;
   Transform startArrow = Instantiate(arrow);
   startArrow.SetParent(locations[i].Floater.transform, false);
   arrow.SetParent(null, false);
   CameraControl.Instance.CenterOnPos(locations[i].Floater.transform.position);
  }
 }
 //FIGHT 2 END
}
