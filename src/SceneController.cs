/*
 * Runs app startup and moves the player between scenes that are loaded additively. It is a
 * singleton that lives in the persistent "common" scene. Start launches FirstLoad, which waits for
 * Android permissions and loads the data managers, asset bundles and the player ship in a fixed
 * order. Each step raises loadingCompletionRatio, which OnGUI copies into the loading bar.
 * SwitchToScene rejects overlapping requests; SwitchSceneInternal then fades, waits for its
 * prerequisites, loads the target scene, sets up both ships and the UI, and reopens switching
 * after a short delay. The fight and scout entry points fetch enemy ship data from the server
 * before switching, and the controller also collects logs, handles the back key and reloads the
 * app after a long stay in the background.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using Newtonsoft.Json;
using UnityEngine.SceneManagement;
using System;
using System.Net.Mail;
using UnityEngine.UI;
using System.Linq;
using TMPro;
using ExtensionMethods;

public class SceneController : MonoBehaviour {

    /// <summary>
    /// Key for the time written on every pause and read on resume to decide whether to reload. It
    /// is written with DateTime.ToString and read back with DateTime.Parse.
    /// </summary>
    public static string PLAYER_PREFS_KEY_APP_IN_BACKGROUND_AT = "PLAYER_PREFS_KEY_APP_IN_BACKGROUND_AT";
    /// <summary>
    /// Key prefix; the permission name is appended, giving one key per permission. A stored 1 means
    /// the last request reported "never ask again", and androidCheckPermissions then stops waiting
    /// on that permission.
    /// </summary>
    public static string PLAYER_PREFS_KEY_PERMISSION_PERMANENTLY_DENIED = "PLAYER_PREFS_KEY_PERMISSION_PERMANENTLY_DENIED_";

	/// <summary>
	/// Assigned in Awake and returned by Instance; it stays null until Awake has run.
	/// </summary>
	private static SceneController instance;

    /// <summary>
    /// Cleared when a switch starts and set again by EnableSceneSwitches 0.3 s after the switch
    /// finishes. While it is false, SwitchToScene drops requests without any feedback, so a double
    /// tap cannot start two loads.
    /// </summary>
    private bool enableSceneSwitching = true;
	/// <summary>
	/// True until the first scene switch completes. While true, OnGUI shows and fills the loading
	/// bar. Together with the FIRST_FIGHT tutorial state it also decides whether the fade-in is
	/// skipped.
	/// </summary>
	private bool isInitialLoading = true;
	/// <summary>
	/// Cleared at the end of FirstLoad. Until then the full-inventory check in SwitchToScene and
	/// the resume reload in OnApplicationPause are both skipped.
	/// </summary>
	private bool firstLoad = true;

	public Scene startingScene;

	/// <summary>
	/// Set to true when a scout or fight starts from the build scene, and to false when it starts
	/// from any other scene.
	/// </summary>
	public bool GoToBuildSceneAfterBattle;

	/// <summary>
	/// When true, the next arrival in the build scene shows the special offer once and then clears
	/// this flag.
	/// </summary>
	public bool newOffer;

	/// <summary>
	/// Set by androidCheckPermissions and cleared by androidPermissionCallback. FirstLoad polls it
	/// every frame and does not continue while it is true.
	/// </summary>
	private bool waitForAndroidPermissions = false;
    private string[] androidRequiredPermissions = new string[] { "android.permission.INTERNET", "android.permission.ACCESS_WIFI_STATE" };
    public Sprite androidPermissionDialogSprite;

    // ----------------------------------------------
    // variables for loading screen
	private string applicationLoadingString;

	private GameObject loadingBar;
	private Slider loadingBarSlider;
	private TextMeshProUGUI loadingBarText;
    private Image loadingImage;
	/// <summary>
	/// Initial load progress from 0 to 1. FirstLoad adds 0.65 in steps (0.6 for an editor fight),
	/// fakeInitialLoading adds up to 0.3, and the first scene load adds 0.05, which gives 1.0.
	/// SwitchSceneInternal then sets it to exactly 1.
	/// </summary>
	private float loadingCompletionRatio;

	private Transform loadingScreen;

	/// <summary>
	/// Session log lines collected by HandleLog and sent by SendLogsByMail; lines are only ever
	/// added, never removed.
	/// </summary>
	private List<string> logs;

	// --------------------------------------------

	private GameObject sceneContainer;
	/// <summary>
	/// Its fadeTime sets the waits around each switch, and its fadeOutDone lets OnGUI hide the
	/// screen only after the fade has finished.
	/// </summary>
	private LoadingScreenFade loadingScreenFade;

    /// <summary>
    /// True in every scene except BUILD and FIGHT. Update then checks the build state of each
    /// unfinished room every frame, because the player ship is inactive or not in those scenes.
    /// </summary>
    private bool checkBuildStatesOfRooms;

    /// <summary>
    /// Static so that other code can read it without the instance. It is set on quit and on reload,
    /// and cleared again in Awake when the controller is recreated by loading "common".
    /// </summary>
    public static bool ApplicationQuittingOrReloading;

    /// <summary>
    /// Logs a warning before Awake has run but still returns null, so callers must handle null.
    /// </summary>
    public static SceneController Instance
	{
		get {
			if (instance == null){
                Debug.LogWarning("Accessing scene controller instance before it is initialized");
            }
            return instance;
		}
	}

	/// <summary>
	/// True from Awake until the first switch ends, and again during every later switch. OnGUI
	/// keeps the loading screen visible while it is true.
	/// </summary>
	public bool LoadingScene { get; private set; }

	/// <summary>
	/// Assigning a new container destroys the previous one first, so only one scene root is ever
	/// kept.
	/// </summary>
	public GameObject SceneContainer {
		get { return sceneContainer; }
		set {
			if (sceneContainer != null){
				Destroy (sceneContainer);
			}
			sceneContainer = value;
		}
	}

	// Current scene the user is located in. NONE if not set
	public Scene CurrentScene { get; private set; }

	// The ship of the player
	public Ship PlayerShip { get; private set; }
	public Ship EnemyShip { get; private set; }

	public string CurrentBattleId { get; set; }

	/// <summary>
	/// Reads CurrentLocation.locationId directly, so CurrentLocation must be set before this is
	/// read.
	/// </summary>
	public string CurrentBattleType { get { return StarmapManager.Instance.GetLocation(CurrentLocation.locationId).locationType.ToString(); } }

	// Location the player is about to visit/fight in. Null when not known.
	public DiscoveredLocationData CurrentLocation { get; set; }

	// Current expedition the player is active in. Null when not in an expedition
	// Only relevant for UI as the battle scene does not know about expeditions, only locations
	public string CurrentExpeditionId { get; set; }

	public bool MustPlayStarmapExplosion { get; set; }

	public bool MustAnimateExpeditionState { get; set; }

    // Used to detect whether a fight is being done as a scout of a mapper location (only attack option). 
    // Helps to correctly update starmap after a battle. True if Scouting a mapper after the mapper was already scouted once.
    public bool ScoutingWithoutAttackOption { get; set; }

    // Set when Init is done
    public bool Loaded { get; private set; }

    public Texture2D FogTexture { get; set; }

    // identifies if currently selected enemy for scouting is a friend
    public bool IsScoutingFriend { get; private set; }

#region Init and Updates

	// Used for initialization
	internal void Awake() {
        // Reset because a reload recreates this controller, and readers must see a running app
        // again.
        ApplicationQuittingOrReloading = false;
        LoadingScene = true;
		logs = new List<string>();
		// Routes every Unity log message through HandleLog, which stores it and shows an error
		// window for errors raised before Loaded is set.
		Application.logMessageReceived += HandleLog;
		instance = this;
		CurrentScene = Scene.NONE;
		loadingCompletionRatio = 0;
		Loaded = false;
		// Subscribes here, before FirstLoad can request permissions, so the result callback cannot
		// be missed.
		AndroidBuddy.OnAndroidPermissionCallback += androidPermissionCallback;

    }

    // Use this for initialization
    internal void Start () {
		// The level editor path skips the network check, the loading screen and the ship wiring,
		// and loads data only.
		if (startingScene == Scene.LEVELEDITOR)
        {
            StartCoroutine(LevelEditorFirstLoad());
        }
		else
        {
			// With no network the load stops here: FirstLoad never starts and Loaded stays false.
			if (Application.internetReachability == NetworkReachability.NotReachable) {
				ErrorWindow.PopNoInternet();
				return;
			}
            loadingScreen = transform.Find("UiCanvas/LoadingScreen");
            loadingBar = loadingScreen.Find("LoadingBar").gameObject;
            loadingBarText = loadingScreen.Find("LoadingBar/Percentage").GetComponent<TextMeshProUGUI>();

            loadingScreen.Find("Tooltip/Text").GetComponent<TextMeshProUGUI>().text = GetRandomTooltip();

            // Index 0 assumes at least one Slider below the bar; the true argument includes
            // inactive children.
            loadingBarSlider = loadingBar.GetComponentsInChildren<Slider>(true)[0];
			loadingScreenFade = loadingScreen.GetComponentsInChildren<LoadingScreenFade>(true)[0];

			PlayerShip = transform.Find("PlayerShip").gameObject.GetComponent<Ship>();
			EnemyShip = transform.Find("EnemyShip").gameObject.GetComponent<Ship>();

			// Links the two ships to each other so that each can reach its opponent.
			PlayerShip.otherShip = EnemyShip;
			EnemyShip.otherShip = PlayerShip;
			applicationLoadingString = LocalizationController.instance.Localize("Application_DownloadingAssets");
			StartCoroutine(FirstLoad());
            // Deleted on every launch, so whatever reads this key starts each session without it.
            PlayerPrefs.DeleteKey("StarmapAlertSeen");
        }
	}

    public void Update()
    {
        // Unity reports the Android back button as Escape. The key is ignored while any of the
        // three tutorials exists.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (TutorialController.Instance == null && EvolutionTutorial.Instance == null && FusionTutorial.Instance == null)
            {
                Tooltip.Instance.gameObject.SetActive(false);
                switch (CurrentScene)
                {
                    case Scene.GACHA:
                        GachaUi.Instance.AndroidBackButtonPressed();
                        break;
                    case Scene.STARMAP:
                        StarmapUi.Instance.AndroidBackButtonPressed();
                        break;
                    case Scene.EXPEDITION:
                        ExpeditionUi.Instance.AndroidBackButtonPressed();
                        break;
                    case Scene.FIGHT:
                        FightUi.Instance.AndroidBackButtonPressed();
                        break;
                    // In the build scene, back first closes open overlays; only when no overlay is
                    // open does it ask to quit.
                    case Scene.BUILD:
                        if (CommonUi.Instance.IsOverlayOpen())
                        {
                            CommonUi.Instance.CloseAllOverlays();
                        }
                        else
                        {
                            ExitApplication();
                        }
                        break;
                    default:
                        if (CommonUi.Instance.IsOverlayOpen())
                        {
                            CommonUi.Instance.CloseAllOverlays();
                        }
                        break;
                }
            }
        }

        if (checkBuildStatesOfRooms)
        {
            // Only rooms whose data says the build is unfinished are checked.
            for (int i = 0; i < PlayerShip.Rooms.Length; i++)
            {
                Room r = PlayerShip.Rooms[i];
                if (!r.data.buildFinished)
                {
                    r.BuildRoom.CheckBuildState();
                }
            }
        }
	}
    #endregion
    #region ExitApplication
    private void ExitApplication()
    {
        // Quitting needs confirmation; cancelling only closes the overlays.
        ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Confirm_QuitApp_Title"), LocalizationController.instance.Localize("Confirm_QuitApp_Message"), ConfirmExitApplication, CancelExitApplication);
    }

    private void CancelExitApplication()
    {
        CommonUi.Instance.CloseAllOverlays();
    }

    private void ConfirmExitApplication ()
    {
        Application.Quit();
    }
    #endregion


    #region LOAD
    /// <summary>
    /// Loads the same managers and both bundle groups as FirstLoad, one after another, with no
    /// player data, ship network load or loading bar, then marks the controller Loaded.
    /// </summary>
    private IEnumerator LevelEditorFirstLoad()
    {
        yield return StartCoroutine(RoomPropertiesManager.Instance.Load());
        yield return StartCoroutine(ShipPropertiesManager.Instance.Load());
        yield return StartCoroutine(GameSettingsManager.Instance.Load());
        yield return StartCoroutine(ArmoryManager.Instance.Load());
        yield return StartCoroutine(AssetBundleLoader.Instance.LoadBundles(false));
        yield return StartCoroutine(AssetBundleLoader.Instance.LoadBundles(true));
        
        CurrentScene = Scene.LEVELEDITOR;
        CameraControl.Instance.SetupForScene(Scene.LEVELEDITOR);
        Loaded = true;
    }

    /// <summary>
    /// Adds 0.01 thirty times, for at most 0.3, with random pauses of 0.05–0.3 s (1.5–9 s in
    /// total). It runs alongside FirstLoad and stops early once an error window is open.
    /// </summary>
    private IEnumerator fakeInitialLoading()
    {
        for (int i = 0; i < 30; i++)
        {
            if (ErrorWindow.Opened)
            {
                yield break;
            }
            loadingCompletionRatio += 0.01f;
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.05f, 0.3f));
        }
    }

    private void androidCheckPermissions()
    {
        // Reset first so that a value left from an earlier check cannot block FirstLoad.
        waitForAndroidPermissions = false;
        // Android permission handling
        foreach (string permission in androidRequiredPermissions)
        {
            AndroidBuddyPermissions.StatusResponse response = AndroidBuddy.Instance.GetAndroidPermissionStatus(permission);
            Debug.Log(permission + ": " + response);
            // A permission blocks loading only if it is not granted and its "never ask again" key
            // is not 1. For example, INTERNET denied with "never ask again" is stored as 1 and
            // skipped, because another request could not be shown.
            if (response != AndroidBuddyPermissions.StatusResponse.Granted && PlayerPrefs.GetInt(PLAYER_PREFS_KEY_PERMISSION_PERMANENTLY_DENIED + permission, 0) == 0){
                waitForAndroidPermissions = true;
            }
        }

        if (waitForAndroidPermissions)
        {
            Debug.Log("play permission dialogue");
            // The dialog calls androidAskForPermissions; the result then arrives through
            // androidPermissionCallback, which releases FirstLoad.
            DialogController.Instance.PlayDialog("Android_AskPermissionsDialog", androidPermissionDialogSprite, androidAskForPermissions, true, true);
        }
    }

    private void androidAskForPermissions()
    {
        Debug.Log("ask for permission");
        AndroidBuddy.Instance.RequestAndroidPermissions(androidRequiredPermissions);
    }

    private void androidPermissionCallback(List<AndroidPermissionRequestResult> requestResult)
    {
        Debug.Log("permission callback");
        // Cleared even when the result is null, so FirstLoad always continues after any callback.
        waitForAndroidPermissions = false;
        if (requestResult != null)
        {
            foreach (AndroidPermissionRequestResult result in requestResult)
            {
                Debug.Log("Permission: " + result.Permission + string.Format(", Result: {0} ({1})", result.Status, result.RawStatus) + ", CanNotAskAgain: " + result.NeverAskAgain);
                // Overwrites the stored flag with each new result, so a later plain denial resets
                // it to 0.
                PlayerPrefs.SetInt(PLAYER_PREFS_KEY_PERMISSION_PERMANENTLY_DENIED + result.Permission, result.NeverAskAgain ? 1 : 0);
            }
            PlayerPrefs.Save();
        }
    }

    private IEnumerator FirstLoad()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        androidCheckPermissions();
        while (waitForAndroidPermissions)
        {
            yield return new WaitForEndOfFrame();
        }

        // Not awaited; this fake progress runs in parallel with the real steps below.
        StartCoroutine(fakeInitialLoading());

        CommunicationUtils.Instance.StartAuthenticationWithVendorId();
        loadingCompletionRatio += 0.1f;

        yield return StartCoroutine(PlayerDataManager.Instance.Load());
        loadingCompletionRatio += 0.1f;

        yield return StartCoroutine(GameSettingsManager.Instance.Load());
        yield return StartCoroutine(RoomPropertiesManager.Instance.Load());
        loadingCompletionRatio += 0.05f;

        yield return StartCoroutine(AssetBundleLoader.Instance.LoadBundles(false));
        loadingCompletionRatio += 0.1f;

        // During an unfinished tutorial the second bundle group loads in the background so the
        // first scene can appear sooner; otherwise the load waits for it.
        if (TutorialController.Instance != null && PlayerDataManager.Instance.TutorialState < TutorialController.TutorialState.DONE)
        {
            StartCoroutine(AssetBundleLoader.Instance.LoadBundles(true));
        }
        else
        {
            yield return StartCoroutine(AssetBundleLoader.Instance.LoadBundles(true));
        }
        loadingCompletionRatio += 0.1f;

        // After the bundles, the loading text changes from the downloading message to the loading
        // message.
        applicationLoadingString = LocalizationController.instance.Localize("Application_Loading");

        yield return StartCoroutine(ShipPropertiesManager.Instance.Load());
        loadingCompletionRatio += 0.05f;

        yield return StartCoroutine(ArmoryManager.Instance.Load());
        loadingCompletionRatio += 0.05f;

        CommonUi.Instance.Init();
        IapController.Instance.InitializePurchasing();

        // Check for editor battle. Using player prefs instead of passing the value because scene controller is dontdestroyonload
        if (PlayerPrefs.HasKey("EditorFight"))
        {
            // Editor fight: both ships come from local files, the start scene becomes FIGHT and
            // the key is removed, so the next launch starts normally.
            PlayerShip.LoadLocal("EditorShips/EditorPlayerShip.json");
            EnemyShip.LoadLocal("EditorShips/EditorEnemyShip.json");
            startingScene = Scene.FIGHT;
            PlayerPrefs.DeleteKey("EditorFight");
            Debug.Log("Editor fight");
        }
        else
        {
            yield return StartCoroutine(PlayerShip.LoadNetwork());
            loadingCompletionRatio += 0.05f;
        }

        // Get up to date inventory from server, update local inventory. If heroes changed do not change scene.
        yield return StartCoroutine(HeroSelectionLine.Instance.SyncHeroInventoryInternal(0, false));
        loadingCompletionRatio += 0.05f;

        // Loads these character sprites into Properties by resource path, once the bundles are in
        // place.
        Properties.instance.characters.drChronos = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/23_Villain_DrChronos");
        Properties.instance.characters.luna = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/20_Female_TutorialBarbarella");
        Properties.instance.characters.molog = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/24_Villain_Molok");
        Properties.instance.characters.spaceMarine = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/26_Male_SpaceMarine");
        Properties.instance.characters.titanfist = ResourceLoader.Instance.Load<Sprite>("Heroes/Skins/25_Villain_Titanfist");

        // These syncs are started without waiting, so the first scene can appear before they
        // finish.
        PremiumShopMenu.Instance.SyncSpecialOffers();
        StartCoroutine(WeeklyCalendar.Instance.SyncWeeklyCalendar());
        LeagueRankingWindow.Instance.SyncLeagueData();

        // Only the call is made here. SwitchSceneInternal waits for StarmapManager.IsReady and a
        // non-null MapState before it shows the starmap or the gacha scene.
        PlayerDataManager.Instance.SyncMapState();
        // must wait till map state is synced to have access to alliance boss data
        StartCoroutine(StarmapManager.Instance.Load());

        if (PlayerDataManager.Instance.Alliance != null)
        {
            StartCoroutine(AllianceWindow.Instance.SyncAllianceData());
        }

        StartCoroutine(AchievementsDataManager.Instance.Load());

        if (FacebookManager.Instance.isLoggedIn)
        {
            FacebookManager.Instance.GetFriendsListWithInstalledApp();
        }

        AllianceButtons.Instance.UpdateButtons();
        PlayerAvatar.Instance.UpdatePlayerInfos();

        Analytics.Instance.SessionInit();

        AdManager.Instance.Init();

        // When the tutorial reports any state other than DONE, no switch is made here and
        // LoadingScene stays true.
        if (TutorialController.Instance == null || TutorialController.Instance.Init() == TutorialController.TutorialState.DONE)
        {
            SwitchToScene(startingScene);
            
            // prompt name window in case user already finished tutorial without entering a name
            if (string.IsNullOrEmpty(PlayerDataManager.Instance.PlayerName))
            {
                // Polls until the switch has finished, so the name window opens after the loading
                // screen is gone.
                while (LoadingScene)
                {
                    yield return new WaitForSeconds(0.1f);
                }
                CommonUi.Instance.ShowNameEntryWindow();
            }
        }
        NotificationManager.Instance.SetRetentionNotifications();

        // Hide the tooltip used during initial load (it isn't hidden during a scene switch because it would look weird there
        loadingScreen.Find("Tooltip").gameObject.SetActive(false);

		// From here on the full-inventory check and the reload-on-resume logic are active.
		firstLoad = false;
		Loaded = true;
        Screen.sleepTimeout = SleepTimeout.SystemSetting;
    }

    // Show and update loading screen and progress
    private void OnGUI () {
		// OnGUI runs on every GUI event. It shows the loading screen while loading, updates the
		// bar only during the initial load, and hides the screen once loading has ended and the
		// fade-out is done.
		if (LoadingScene) {
			if (loadingScreen != null) {
				if (!loadingScreen.gameObject.activeSelf) {
					loadingScreen.gameObject.SetActive(true);
					// Later switches show the loading screen without the bar.
					loadingBar.gameObject.SetActive(isInitialLoading);
				}
				if (isInitialLoading) {
					loadingBarText.text = applicationLoadingString;
					loadingBarSlider.normalizedValue = loadingCompletionRatio;
				}
			}
		}
		if (!LoadingScene) {
			// Waits for fadeOutDone so that the screen is not removed in the middle of the fade.
			if (loadingScreen != null && loadingScreen.gameObject.activeSelf && loadingScreenFade.fadeOutDone) {
				loadingScreen.gameObject.SetActive(false);
			}
		}
	}

	#endregion

	#region Switch Scene Methods

	// Use this to switch scene asynchronously
	// Will automatically handle loading screen and waiting for resources to be ready
	private void SwitchToScene(Scene scene, bool fightWasVictory = false) {
        // Requests are dropped while a switch is running or within 0.3 s after one.
        if (!enableSceneSwitching)
        {
            return;
        }

        // There is a dialog preventing scene switching
        if (CurrentScene == Scene.BUILD && !firstLoad && HeroSelectionLine.Instance.HeroInventory.Count > GameSettingsManager.Instance.GameSettings.heroSettings.inventorySlotProgression[PlayerDataManager.Instance.HeroInventorySlotLevel].numberOfSlots)
        {
            // Reached when leaving BUILD after the first load with more heroes than the current
            // slot level allows, for example 21 heroes against 20 slots. No flags change, and the
            // dialog button opens the hero view.
            BuildUi.Instance.ShowGeneralDialoguePanel(LocalizationController.instance.Localize("Heroes_InventoryFull_DialogueTitle"), LocalizationController.instance.Localize("Heroes_InventoryFull_DialogueMessage"), LocalizationController.instance.Localize("Heroes_InventoryFull_DialogueButton"), BuildUi.Instance.HeroButtonClicked);
            return;
        }

        // Both flags are set before any yield, so a second call in the same frame is rejected.
        LoadingScene = true;
        enableSceneSwitching = false;
        Scene oldScene = CurrentScene;

		// CurrentScene names the target right away, before the scene is loaded, and the rest of
		// the switch relies on that.
		CurrentScene = scene;
		if (oldScene != Scene.NONE) {
			// Unity scene names are the enum names in lower case, so Scene.STARMAP becomes
			// "starmap". The unload is not awaited.
			SceneManager.UnloadSceneAsync (oldScene.ToString ().ToLower ());
		}

		// After fight from starmap to starmap -> show explanation
		StartCoroutine(SwitchSceneInternal(oldScene == Scene.FIGHT && CurrentScene == Scene.STARMAP, fightWasVictory));

		if (oldScene == Scene.BUILD && scene == Scene.STARMAP) {
			Analytics.ShipToStarMap ();
		}
		if (oldScene == Scene.STARMAP && scene == Scene.BUILD) {
			Analytics.StarMapToShip ();
		}
	}

	/// <summary>
	/// Runs the switch steps in order: fade, wait for data, reset scouting, destroy the old
	/// container, load the scene, set up the ships and the UI, fade out, then start any tutorials
	/// or prompts.
	/// </summary>
	private IEnumerator SwitchSceneInternal(bool afterFight, bool fightWasVictory)
    {
        MusicManager.Instance.PlayTransitionSound(CurrentScene);
        // Fade in loading screen if required
        if (Loaded)
        {
            // During the first load the loading screen is already visible. The fade is skipped
            // only when the tutorial is at FIRST_FIGHT during the initial load.
            if (PlayerDataManager.Instance.TutorialState != TutorialController.TutorialState.FIRST_FIGHT || !isInitialLoading)
            {
                loadingScreenFade.FadeIn();
                yield return new WaitForSeconds(loadingScreenFade.fadeTime);
            }
        }

        // Wait for starmap to be ready for the scene
        if ((CurrentScene == Scene.STARMAP || CurrentScene == Scene.GACHA) && (!StarmapManager.Instance.IsReady || PlayerDataManager.Instance.MapState == null))
        {
            // Polls every 0.1 s; both the starmap and the gacha scene need the starmap data and
            // the map state.
            while (!StarmapManager.Instance.IsReady || PlayerDataManager.Instance.MapState == null)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }
        
        // Wait for expeditions to be loaded
        if (CurrentScene == Scene.EXPEDITION && PlayerDataManager.Instance.MapState.multiExpeditionState == null)
        {
            // MapState is read without a null check here, so it must already be synced when
            // entering an expedition.
            while (PlayerDataManager.Instance.MapState.multiExpeditionState == null)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }

        // Leave scouting mode if necessary
        if (CurrentScene != Scene.SCOUT)
		{
            IsScoutingFriend = false;
            ScoutingWithoutAttackOption = false;
		}

        // The camera is set up before loading, and again in SceneContainerLoaded for the starmap.
        CameraControl.Instance.SetupForScene(CurrentScene);

        // Unload old scene
        Destroy(sceneContainer);

        // State that player entered a fight (for analytics)
        if (CurrentScene == Scene.FIGHT)
        {
            new CombatLog();
        }

        // Load new scene
        AsyncOperation loading = SceneManager.LoadSceneAsync(CurrentScene.ToString().ToLower(), LoadSceneMode.Additive);
        yield return loading;
        // Adds the last 0.05 to the initial bar (0.95 + 0.05 = 1.0).
        loadingCompletionRatio += 0.05f;

        // Make sure that the playership is correctly switched on and off
        // also camera movement is done inside (since the CurrentScene is correctly set
        PlayerShip.gameObject.SetActive(CurrentScene == Scene.BUILD || CurrentScene == Scene.FIGHT || CurrentScene == Scene.LEVELEDITOR);
        // The player ship is active only in BUILD, FIGHT and LEVELEDITOR. Room build states are
        // polled in Update in every scene except BUILD and FIGHT.
        checkBuildStatesOfRooms = CurrentScene != Scene.BUILD && CurrentScene != Scene.FIGHT;

        PlayerShip.SetupForScene();
        CommonUi.Instance.SwitchToScene(CurrentScene);
        
        // Make sure that enemy ship switches on and off when necessary. Scene switchers don't handle enemy ship.
        EnemyShip.gameObject.SetActive(false);

        switch(CurrentScene)
        {
            case Scene.FIGHT:
            case Scene.SCOUT:
                EnemyShip.gameObject.SetActive(true);
                EnemyShip.SetupForScene();
                break;
            case Scene.BUILD:
                // auto-open gems window if player recently received an offer
                if (newOffer)
                {
                    CommonUi.Instance.DisplayNewSpecialOffer();
                	newOffer = false;
                }
                break;
            case Scene.STARMAP:
                // auto open buy dialog when not enough energy
                if (PlayerDataManager.Instance.CurrencyBag.uranium < GameSettingsManager.Instance.GameSettings.playerProgression[PlayerDataManager.Instance.Level].battleCost && !DialogController.Instance.gameObject.activeSelf && AdManager.Instance.VideoAdAvailable())
                {
                    if (PlayerDataManager.Instance.EnergyAdAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow() && RefillEnergyWindow.Instance.energyAdAvailableTimeBeforeServerSync != PlayerDataManager.Instance.EnergyAdAvailableAt)
                    {
                        RefillEnergyWindow.Instance.Show();
                    }
                }
                break;
            default:
                if (EnemyShip.Loaded)
                {
                    EnemyShip.SetupForScene();
                }
                break;
        }

		MusicManager.Instance.SwitchToScene(CurrentScene);

		// Message loading progress
		while (!loading.isDone) {
			yield return new WaitForSeconds (0.01f);
		}
		loadingCompletionRatio = 1;

        // Runs after the scene has loaded, because it needs the new scene's objects.
        SceneContainerLoaded();

        yield return new WaitForSeconds(0.1f);

        // Cleared before the fade-out, so OnGUI stops updating the bar and hides the screen once
        // fadeOutDone is set.
        LoadingScene = false;
		loadingScreenFade.FadeOut();

        // Waits twice the fade time, then switches the screen off even if the fade has not
        // reported done.
        yield return new WaitForSeconds(loadingScreenFade.fadeTime * 2);

        loadingScreen.gameObject.SetActive(false);
        isInitialLoading = false;

		// Switching reopens 0.3 s after this point.
		StartCoroutine(EnableSceneSwitches());

        // Evaluated once and used twice: it blocks the rating prompt and starts the hero selection
        // tutorial.
        bool mustDoHeroSelectionTutorial = HeroSelectionTutorial.MustDoHeroSelectionTutorial();

        // Always trigger after fight (except when rate us occured already)
        if (PlayerPrefs.GetString(CommonUi.PLAYER_PREFS_KEY_RATE_APP_WINDOW_SEEN, "false") != "true")
        {
            // We need to check if battle was won or lost!
            DateTime creationTime = PlayerDataManager.Instance.CreationDate;
            // The rating prompt needs a victory with FIGHT as the old scene and STARMAP as the new
            // one, an account older than one hour, no tutorial, no open dialog and no pending hero
            // selection tutorial.
            creationTime = creationTime.AddHours(1);
            if (afterFight && fightWasVictory && TitanTime.TitanNow() > creationTime && TutorialController.Instance == null && !DialogController.Instance.gameObject.activeSelf && !mustDoHeroSelectionTutorial)
            {
                CommonUi.Instance.ShowAreYouEnjoyingExperienceWindow(true);
            }
        }

        // The fusion and evolution tutorials are checked independently, so both can be added on
        // the same visit.
        if (CurrentScene == Scene.BUILD && FusionTutorial.MustDoFusionTutorial())
        {
            gameObject.AddComponent<FusionTutorial>().Init();
        }
        if (CurrentScene == Scene.BUILD && EvolutionTutorial.MustDoEvolutionTutorial())
        {
            gameObject.AddComponent<EvolutionTutorial>().Init();
        }

        if (CurrentScene == Scene.STARMAP && mustDoHeroSelectionTutorial)
        {
            gameObject.AddComponent<HeroSelectionTutorial>().Init();
        }

        // SwitchToExpeditionScene defaults to a victory, so the reminder appears only when false
        // is passed explicitly.
        if (CurrentScene == Scene.EXPEDITION && !fightWasVictory)
        {
            ExpeditionUi.Instance.PlayResetReminderDialogue();
        }
   
    }

    private IEnumerator EnableSceneSwitches()
    {
        yield return new WaitForSeconds(0.3f);
        enableSceneSwitching = true;
    }

    public void SwitchToBuildScene()
    {
        SwitchToScene(Scene.BUILD);
    }

    public void SwitchToGachaScene()
    {
        SwitchToScene(Scene.GACHA);
    }

    public void SwitchToStarmapScene(bool fightWasVictory = false)
    {
        SwitchToScene(Scene.STARMAP, fightWasVictory);
    }

    /// <summary>
    /// The default here is true, while SwitchToStarmapScene defaults to false.
    /// </summary>
    public void SwitchToExpeditionScene(bool fightWasVictory = true)
    {
        SwitchToScene(Scene.EXPEDITION, fightWasVictory);
    }

    public void SwitchToAllianceWarScene()
    {
        SwitchToScene(Scene.ALLIANCEWAR);
    }

    public void SwitchToFightScene()
    {
		new CombatLog ();
        SwitchToScene(Scene.FIGHT);
    }

	// Sets the enemy ship to the ship with the named ship data in place
	// Ship data must be in the editor ship folder
	public void SwitchToFightScene(string enemyFileName)
	{
		// The file name is resolved under EditorShips/, the folder FirstLoad also uses for editor
		// fights.
		EnemyShip.LoadLocal("EditorShips/" + enemyFileName);
        new CombatLog();
        SwitchToScene (Scene.FIGHT);
	}

    public void SwitchToFightScene(ShipData data)
	{
		EnemyShip.LoadFromData (data);
		// Encounter power replaces the ship's power only when it is nonzero; otherwise the value
		// from LoadFromData stays.
		if (CurrentLocation != null && CurrentLocation.encounter != null && CurrentLocation.encounter.power != 0) {
			EnemyShip.EnemyPower = CurrentLocation.encounter.power;
		}
		new CombatLog ();
		SwitchToScene (Scene.FIGHT);
	}

    // Used when selecting enemy overview pop up or moving to scout scene after selection of guild mate
    public void SwitchToScoutScene(ShipData data, bool isFriend, int? power)
    {
        // Records whether the player came from the build scene, so the battle can return there
        // afterwards.
        GoToBuildSceneAfterBattle = CurrentScene == Scene.BUILD;
        IsScoutingFriend = isFriend;
        // SwitchSceneInternal runs only up to its first yield here and sets up the enemy ship
        // after the scene load. The data loaded below is therefore in place by then.
        SwitchToScene(Scene.SCOUT);

        foreach (var b in data.rooms)
        {
            // Rooms with zero or negative health are marked destroyed before the ship is built
            // from the data.
            if (b.health <= 0)
            {
                b.destroyed = true;
            }
        }

        EnemyShip.LoadFromData(data);
        EnemyShip.EnemyPower = power;
    }

    /// <summary>
    /// Called by SwitchSceneInternal once the new scene has finished loading. Only STARMAP and
    /// BUILD need extra setup.
    /// </summary>
    public void SceneContainerLoaded()
    {
        // Do special button stuff for battle scene
        switch (CurrentScene) {
            case Scene.STARMAP:
                StarmapUi.Instance.SetSceneContainer(sceneContainer);
                CameraControl.Instance.SetupForScene(CurrentScene);
                break;
            case Scene.BUILD:
                PlayerShip.BuildShip.Init();
                SetRandomShipsForBuildScene();
                break;

        }
    }

    /// <summary>
    /// Visits DecoRampPosition1, DecoRampPosition2 and so on until a name is missing. Each position
    /// gets a random ship prefab shifted along x and hidden at random.
    /// </summary>
    private void SetRandomShipsForBuildScene()
    {
        ShipType[] shipTypes= new ShipType[] { ShipType.SCOUT, ShipType.GUNSHIP, ShipType.BATTLESHIP };

        int i = 1;
        string positionName = "DecoRampPosition" + i;

        while (sceneContainer.transform.Find(positionName) != null)
        {
            Transform positionTransform = sceneContainer.transform.Find(positionName);
            GameObject prefab = ResourceLoader.Instance.Load<GameObject>("Ships/Prefabs/Prefab" + shipTypes.RandomElement());
            GameObject prefabInstance = Instantiate(prefab);
            prefabInstance.transform.parent = positionTransform;
            prefabInstance.transform.localRotation = Quaternion.identity;

            // Move parent towards to see
            float h = 0;
            foreach (Transform t in prefabInstance.transform)
            {
                if (t.name.StartsWith("Collision"))
                {
                    h = t.GetComponent<MeshFilter>().mesh.bounds.extents.x;
                    break;
                }
            }
            // Shifts the ship by half of its collision mesh x extent; for example, extents.x 4
            // gives x = -2. With no "Collision" child, h stays 0 and the ship sits on the anchor.
            prefabInstance.transform.localPosition = new Vector3(h / -2, 0, 0);

            // Make it more or less random
            prefabInstance.SetActive(UnityEngine.Random.value > 0.25f);

            // The pre-increment moves to the next numbered anchor before the lookup.
            positionName = "DecoRampPosition" + (++i);
        }
    }

	#endregion

	#region Battle actions

	/// <summary>
	/// Uses one charge if the player has one, otherwise the gem price. If neither is affordable,
	/// nothing happens. Payment is deducted locally before the server call.
	/// </summary>
	public void StartMegaBomb ()
	{
		if (PlayerDataManager.Instance.CanPay(new CurrencyBag { megaBombCharges = 1 })) {
			PlayerDataManager.Instance.PayLocal(new CurrencyBag { megaBombCharges = 1 }, CurrencySink.USE_MEGABOMB);
			StartCoroutine (StartMegaBombInternal (true));
		} 
		else if (PlayerDataManager.Instance.CanPay(new CurrencyBag {gems = MonetizationManager.Instance.MegaBomb.cost})) {
			PlayerDataManager.Instance.PayLocal(new CurrencyBag {gems = MonetizationManager.Instance.MegaBomb.cost}, CurrencySink.USE_MEGABOMB);
			StartCoroutine (StartMegaBombInternal (false));
		}
	}

	private IEnumerator StartMegaBombInternal(bool useCharges) {
		// The free or paid endpoint template is chosen, then the ability name fills its
		// placeholder.
		string url = (useCharges ? Properties.instance.urls.client.battle.premiumAbilityFree : Properties.instance.urls.client.battle.premiumAbility);
		url = string.Format (url, "MEGABOMB");
		TitanWWW request = new TitanWWW (url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
        if (!request.answer.isSuccess) {
            // Synch player to fix possible lost uranium
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Shoot_Megabomb"));
			// Throwing ends the coroutine, and Unity logs the exception, which reaches HandleLog.
			throw new TitanException ("Failed to shoot megabomb", request.answer.statusCode);
		}
	}

	public void StartThermalBeam ()
	{
		// Same flow as StartMegaBomb: charges first, then gems, otherwise nothing.
		if (PlayerDataManager.Instance.CanPay(new CurrencyBag { thermalBeamCharges = 1 })) {
			PlayerDataManager.Instance.PayLocal(new CurrencyBag { thermalBeamCharges = 1 }, CurrencySink.USE_THERMALBEAM);
			StartCoroutine (StartThermalBeamInternal (true));
		} 
		else if (PlayerDataManager.Instance.CanPay(new CurrencyBag { gems = MonetizationManager.Instance.ThermalBeam.cost })) {
			PlayerDataManager.Instance.PayLocal(new CurrencyBag {gems = MonetizationManager.Instance.ThermalBeam.cost}, CurrencySink.USE_THERMALBEAM);
			StartCoroutine (StartThermalBeamInternal (false));
		}
	}

	private IEnumerator StartThermalBeamInternal(bool useCharges) {
		// Same request flow as the mega bomb, with "THERMALBEAM" filled into the template.
		string url = (useCharges ? Properties.instance.urls.client.battle.premiumAbilityFree : Properties.instance.urls.client.battle.premiumAbility);
		url = string.Format (url, "THERMALBEAM");
		TitanWWW request = new TitanWWW (url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
        if (!request.answer.isSuccess) {
            // Synch player to fix possible lost uranium
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false));
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Shoot_ThermalBeam"));
			throw new TitanException ("Failed to shoot thremalbeam", request.answer.statusCode);
		}
	}

	#endregion

	#region Actions not bound to a scene there that require some kind of network var synchronisation

	public void ScoutPlayer(string shipId, string playerName, int level, bool isFriend, int? power, bool allowAttack = false)
    {
		// Overlays are closed at once, before the ship request, which can take time.
		CommonUi.Instance.CloseAllOverlays ();
		StartCoroutine (ScoutPlayerInternal (shipId, playerName, level, isFriend, power, allowAttack));
	}

	private IEnumerator ScoutPlayerInternal(string shipId, string playerName, int level, bool isFriend, int? power, bool allowAttack)
	{
        // Without the attack option CurrentLocation is cleared, so GetShipIdAppendix returns an
        // empty string for this request.
        ScoutingWithoutAttackOption = !allowAttack;
        if (!allowAttack)
        {
            CurrentLocation = null;
        }

        // The ship id plus any boss-stage appendix fills the getOtherShip URL template.
        string url = string.Format(Properties.instance.urls.client.getOtherShip, (shipId + GetShipIdAppendix()));
		TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request, true));
		
		if (request.answer.isSuccess) {
			// The server data is overwritten with the given name, with the level as difficulty and
			// with the PLAYER category.
			ShipData enemyShipData = JsonConvert.DeserializeObject<ShipData>(request.answer.text);
			enemyShipData.name = playerName;
			enemyShipData.difficulty = level;
			enemyShipData.category = ShipCategory.PLAYER;
            SwitchToScoutScene(enemyShipData, isFriend, power);
		}
		else {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_enemy_Ship"));
			throw new TitanException("Could not load ship " + shipId, request.answer.statusCode);
		}
	}

    /// <summary>
    /// For an expedition location whose current stage has an entry in bossStages, returns ":" plus
    /// that entry; for example, stage 3 with bossStages["3"] = "b" gives ":b". In every other case
    /// it returns an empty string. The campaign id must exist in ExpeditionState.
    /// </summary>
    public string GetShipIdAppendix()
    {
        if (CurrentLocation != null && CurrentLocation.IsExpedition())
        {
            string campaignId = GameSettingsManager.Instance.GameSettings.GetExpeditionIdForLocation(CurrentLocation.locationId);
            ExpeditionState expeditionState = PlayerDataManager.Instance.ExpeditionState[campaignId];
            string stageKey = expeditionState.stage.ToString();
            if (expeditionState.bossStages.ContainsKey(stageKey))
            {
                return ":" + expeditionState.bossStages[stageKey];
            }
        }
        return string.Empty;
    }

    public void StartFightWithStatusChecks()
    {
        // Calls StartFight through the singleton; no other checks run here.
        SceneController.Instance.StartFight();
    }

    public void StartFight()
    {
        if (AttackFloater.Instance != null)
        {
            // Hides the attack floater before the enemy ship is requested.
            AttackFloater.Instance.gameObject.SetActive(false);
        }
        StartCoroutine(loadEnemyAndSwitchToFightSceneInternal());
    }

    private IEnumerator loadEnemyAndSwitchToFightSceneInternal()
	{
        ShipData enemyShipData;

        // Outside the scout scene the encounter ship of CurrentLocation is fetched, so
        // CurrentLocation and its encounter must be set. In the scout scene the ship already shown
        // is reused.
        if (CurrentScene != Scene.SCOUT)
        {
            GoToBuildSceneAfterBattle = CurrentScene == Scene.BUILD;
            string url = string.Format(Properties.instance.urls.client.getOtherShip, (CurrentLocation.encounter.shipId + GetShipIdAppendix()));
            TitanWWW request = new TitanWWW(url);
            // Yielding the IEnumerator directly makes Unity run it as a nested coroutine and wait
            // for it.
            yield return CommunicationUtils.Instance.WaitForRequest(request, true);

            if (request.answer.isSuccess)
            {
                enemyShipData = JsonConvert.DeserializeObject<ShipData>(request.answer.text);
            }
            else
            {
                MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Load_enemy_Ship"));
                throw new TitanException("Could not load ship " + CurrentLocation.encounter.shipId, request.answer.statusCode);
            }
        }
        else
        {
            enemyShipData = EnemyShip.ShipController.ShipData;
        }
        SwitchToFightScene(enemyShipData);
	}
    #endregion
    #region Logs and Misc
    void HandleLog(string logString, string stackTrace, LogType type) {
        // Errors and exceptions also go to the on-screen log, have their stack traces stored, and
        // are reported to analytics.
        if (type == LogType.Exception || type == LogType.Error) {
			OnScreenLog.Instance.Log (logString);
		}
		logs.Add(type + ": " + logString);

		if (type == LogType.Exception || type == LogType.Error) {
			logs.Add("\tSTACKSTRACE");
			logs.Add(stackTrace);
            Analytics.ErrorLogged(logString, stackTrace);
			// Before Loaded is set, any error becomes a loading-failure window.
			if (!Loaded) {
                ErrorWindow.PopError ("Loading failed " + logString);
            }
        }
    }

	/// <summary>
	/// Builds a mailto link. The subject uses the player Uuid, and each escaped log line is
	/// followed by an encoded line break and an underscore separator.
	/// </summary>
	public void SendLogsByMail()
	{
		MailMessage mail = new MailMessage("user@mail.com", "support@studio.example");
        string dateString = PlayerDataManager.Instance.Uuid;
        String subject = "Error Message " + dateString;
		mail.Subject = subject;

		mail.Subject = WWW.EscapeURL(mail.Subject);
		for (int i = 0; i < logs.Count; i++) {
			mail.Body += WWW.EscapeURL(logs[i]);
			mail.Body += "%0D%0A__________";
		}
		mail.Body = mail.Body;
		
		Application.OpenURL("mailto:" + mail.To + "?subject=" + mail.Subject + "&body=" + mail.Body);
	}

    private static string GetRandomTooltip() {
        // Collects TOOLTIP_0, TOOLTIP_1 and so on until the first missing key, so a gap in the
        // numbering ends the list.
        int i = 0;
        List<string> listOfStrings = new List<string>();
        while (LocalizationController.instance.Exists("TOOLTIP_" + i))
        {
            listOfStrings.Add(LocalizationController.instance.Localize("TOOLTIP_" + i));
            i++;
        }
        return listOfStrings.RandomElement();
    }

    public void TriggerSpecialOfferEvent()
    {
        // Only triggers when no special offer is pending.
        if (PlayerDataManager.Instance.SpecialOffer != null)
        {
            return;
        }
        StartCoroutine(triggerSpecialOfferInteral());
    }
    
    private IEnumerator triggerSpecialOfferInteral()
    {
        string url = Properties.instance.urls.client.triggerSpecialOfferEvent;

        TitanWWW request = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));

        if (request.answer.isSuccess)
        {
            SpecialOffer newSpecialOffer = JsonConvert.DeserializeObject<SpecialOffer>(request.answer.text);
            PlayerDataManager.Instance.SpecialOffer = newSpecialOffer;
            // The server may return no offer; the timer is set up either way.
            if (newSpecialOffer != null)
            {
                CommonUi.Instance.DisplayNewSpecialOffer(true);
            }
            ResourcesPanel.Instance.SetupSpecialOfferTimer();
        }
        else
        {
            throw new TitanException("triggering special offer failed on server", request.answer.statusCode);
        }
    }

    /// <summary>
    /// Starts from the battle cost for the player's level. An event expedition multiplies that base
    /// by its factor, rounded up; any other expedition uses its own fixed cost. The event location
    /// then multiplies by the event factor, truncated. Example: base 6 × 1.5 = 9, then 9 × 0.5 =
    /// 4.5, which becomes 4.
    /// </summary>
    public CurrencyBag getCurrentAttackCost()
    {

        int battleCost = PlayerDataManager.Instance.GetCurrentPlayerProgressionData().battleCost;
        if (CurrentLocation != null && CurrentLocation.IsExpedition())
        {
            GameSettings.ExpeditionSettings expeditionSettings = GameSettingsManager.Instance.GameSettings.GetExpeditionSettings(CurrentLocation.locationId);
            if(expeditionSettings.eventExpeditionSettings != null)
            {
                battleCost = (int)System.Math.Ceiling(((float)PlayerDataManager.Instance.GetCurrentPlayerProgressionData().battleCost) * expeditionSettings.eventExpeditionSettings.battleCostFactor);
            }
            else
            {
                battleCost = expeditionSettings.battleCost;
            }
            
        }

        if (CurrentLocation != null && CurrentLocation.locationId == StarmapManager.Instance.eventLocationID)
        {
            battleCost = (int)(battleCost * PlayerDataManager.Instance.EventState.battleCostFactor);
        }
        
        CurrencyBag attackCost = new CurrencyBag();
        attackCost.uranium = battleCost;

        return attackCost;
    }

    internal void OnApplicationPause(bool paused)
    {
        // A resume after the first load is ignored while a purchase or an ad is running, because
        // those also send the app to the background.
        if (!paused)
        {
            Debug.Log("app resumed " + TitanTime.TitanNow());
        }
        // Make sure its not because of purchase dialog or google giving payment permission
        if (!firstLoad && !paused && (IapController.Instance == null || !IapController.Instance.PurchaseInProgress) && (AdManager.Instance == null || !AdManager.Instance.AdInProgress))
        {
            // With no stored time, DateTime.MinValue is parsed, which forces a reload. The time is
            // written and parsed with the current culture.
            DateTime lastBackgroundEnteredAt = DateTime.Parse(PlayerPrefs.GetString(PLAYER_PREFS_KEY_APP_IN_BACKGROUND_AT, (DateTime.MinValue).ToString()));

            // Only reload the app if the player was in background longer than the configured reload time to avoid unnecessary reloads
            if (lastBackgroundEnteredAt.AddSeconds(GameSettingsManager.Instance.GameSettings.backgroundReloadTime) < TitanTime.TitanNow())
            {
                ReloadApplication();
            }
        }

        if (paused)
        {
            // Overwritten on every pause, so only the latest background entry counts.
            PlayerPrefs.SetString(PLAYER_PREFS_KEY_APP_IN_BACKGROUND_AT, TitanTime.TitanNow().ToString());
            Debug.Log("app paused " + TitanTime.TitanNow());
        }
    }

    internal void OnApplicationFocus(bool focused)
    {
        // Losing focus counts as a pause and regaining it as a resume, so the same store and
        // reload logic runs.
        OnApplicationPause(!focused);
    }

    public void ReloadApplication()
    {
        Debug.Log("Reloading application");

        // to fix issues with google login callback "OnActivityResult" stalls when trying to load scene
        ApplicationQuittingOrReloading = true;

        // Reset so the reloaded scenes run at normal speed, whatever scale was set before.
        Time.timeScale = 1;

        // Caches and bundles are released before "common" is loaded, which recreates this
        // controller; its Awake then clears ApplicationQuittingOrReloading.
        ResourceLoader.Instance.ClearCache();

        if (AssetBundleLoader.Instance != null)
        {
            AssetBundleLoader.Instance.UnloadAllBundles();
        }

        FacebookManager.Instance.ClearCache();

        //To not allow the "back" button to work on the build scene, do NOT change the parameter of the LoadScene method to "build"!
        SceneManager.LoadScene("common");
    }

    internal void OnApplicationQuit()
    {
        // Marks the quit so that readers of the static flag can tell.
        ApplicationQuittingOrReloading = true;
    }
    #endregion
}
