/*
 * Drives the in-battle HUD. Init creates the overlay panels, finds the health and shield bars and
 * timers, and records three groups of elements used by the slide animations. BuildFightUi then
 * creates one ability button per crew hero and one per premium ability entry. Taps on the world go
 * through WorldClicked, which checks the selected premium or crew ability against the tapped
 * screen position, fires it, and reorders the queue with SortAbilityButtons; each button is then
 * animated by a moveAbilityInQueue coroutine. Init must run before Update, BuildFightUi, HideUi or
 * ShowUi, because it fills the fields and dictionaries they read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

using TMPro;

public class FightUi : MonoBehaviour
{
    public float reviveCoolDownTime = 10.0f;
    /// <summary>
    /// Base side length of an ability button in UI units. SortAbilityButtons and moveAbilityInQueue
    /// derive button sizes, lift height and queue spacing from it.
    /// </summary>
    public float abilitySize = 84.8f;

    /// <summary>
    /// Assigned in Init rather than Awake, so it stays null until Init has run.
    /// </summary>
    public static FightUi Instance { get; private set; }
    public AbilityButton abilityButtonPrefab;
    public PremiumAbilityButton premiumAbilityButtonPrefab;
    public Sprite confirmButtonSprite;
    public Sprite defaultButtonSprite;

    public EndgamePanel endGamePanelPrefab;
    public DefeatScreen defeatScreenPrefab;
    public FightHeroSelectionUI FightHeroSelectionUiPrefab;
    public Sprite enemyRoomHealthBar;
    public Sprite playerRoomHealthBar;

    /// <summary>
    /// Duration in seconds of each LeanTween slide in HideUi and ShowUi.
    /// </summary>
    public float uiAnimationSpeed;
    /// <summary>
    /// Extra delay added per group in HideUi, but per element in ShowUi, so an entry animation
    /// lasts longer than an exit with the same settings.
    /// </summary>
    public float uiAnimationDelayPerElement;
    /// <summary>
    /// Horizontal slide distance. isLeftUIElement decides its sign for each element.
    /// </summary>
    public float uiAnimationDistance;

    public AudioSource defeatSound;

    /// <summary>
    /// Filled in crew order by BuildFightUi. SortAbilityButtons reorders the buttons visually and
    /// stores each button's queue slot in its index field.
    /// </summary>
    private AbilityButton[] abilityButtons;
    private PremiumAbilityButton[] premiumAbilityButtons;

    public RevivePanel revivePanelPrefab;

    private Transform abilityPanel;
    private Transform premiumAbilityPanel;

    public EndgamePanel endGamePanel;
    public RevivePanel revivePanel;

    /// <summary>
    /// Found by child name in Init. The shield bars are shown only when the matching ship has a
    /// crewed SHIELD room.
    /// </summary>
    private ShipHealthBar enemyHealthBar, enemyShieldBar, playerHealthBar, playerShieldBar;

    public TextMeshProUGUI preparationTimer;
    public TitanButton retreatButton;
    /// <summary>
    /// Set by the first retreat click and cleared by CancelRetreat. A retreat happens only when a
    /// click arrives while this is true.
    /// </summary>
    private bool retreatMustConfirm;
    private TextMeshProUGUI retreatText;

    /// <summary>
    /// After SetSelected or SetSelectedPremium runs, at most one of these two fields is non-null,
    /// because each setter clears the other.
    /// </summary>
    private AbilityButton selectedButton;
    private PremiumAbilityButton selectedPremiumButton;

    private TextMeshProUGUI timer;

    /// <summary>
    /// Holds only the children that HideUi deactivated, so ShowUi reactivates exactly those and
    /// leaves children that were already inactive alone.
    /// </summary>
    private List<GameObject> hiddenGameObjects;
    /// <summary>
    /// A Time.realtimeSinceStartup moment. While it lies in the future during a started fight,
    /// Update shows a countdown to it; Init sets it to zero, which keeps that branch off.
    /// </summary>
    public float reviveStartTime;
    /// <summary>
    /// Tracks the running move coroutine for each button, so a new sort can stop it before starting
    /// another animation on the same RectTransform.
    /// </summary>
    private Dictionary<AbilityButton, Coroutine> abilityCoroutines;

    /// <summary>
    /// Keys are animation groups 1 to 3. HideUi and ShowUi loop from 1 to Count, so the keys must
    /// stay consecutive and start at 1.
    /// </summary>
    private Dictionary<int, List<Transform>> movingElements;
    /// <summary>
    /// World positions captured in Init. ShowUi snaps every element back to these after its entry
    /// animation, undoing any drift left by the tweens.
    /// </summary>
    private Dictionary<Transform, Vector3> movingElementsDefaultPos;

    public Transform EndGamePanel { get { return endGamePanel.transform; } }

    public void Init()
    {
        Instance = this;
        abilityPanel = transform.Find("AbilityPanel");
        premiumAbilityPanel = transform.Find("PremiumAbilityPanel");

        // Each overlay is instantiated, hidden and registered with CommonUi, so CommonUi owns its
        // visibility from then on.
        endGamePanel = Instantiate(endGamePanelPrefab);
        endGamePanel.Init();
        endGamePanel.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(endGamePanel.gameObject);

        // Not kept in a field; ShowGameEndPanel reaches the defeat screen through
        // DefeatScreen.Instance instead.
        DefeatScreen dScreen = Instantiate(defeatScreenPrefab);
        dScreen.Init();
        dScreen.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(dScreen.gameObject);

        revivePanel = Instantiate(revivePanelPrefab);
        revivePanel.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(revivePanel.gameObject);

        FightHeroSelectionUI heroSelectionUI = Instantiate(FightHeroSelectionUiPrefab);
        heroSelectionUI.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(heroSelectionUI.gameObject);
        // Unlike the other panels, Init is called on this one after it has been registered as an
        // overlay.
        heroSelectionUI.Init();

        playerHealthBar = transform.Find("PlayerHealthBar").GetComponent<ShipHealthBar>();
        playerHealthBar.Init();
        enemyHealthBar = transform.Find("EnemyHealthBar").GetComponent<ShipHealthBar>();
        enemyHealthBar.Init();
        playerShieldBar = transform.Find("PlayerShieldBar").GetComponent<ShipHealthBar>();
        playerShieldBar.Init();
        enemyShieldBar = transform.Find("EnemyShieldBar").GetComponent<ShipHealthBar>();
        enemyShieldBar.Init();

        // Takes the first TextMeshProUGUI under TimerPanel; passing true includes inactive
        // children in the search.
        timer = transform.Find("TimerPanel").GetComponentsInChildren<TextMeshProUGUI>(true)[0];
        preparationTimer = transform.Find("PreparationPhaseCounter").GetComponent<TextMeshProUGUI>();
        preparationTimer.gameObject.SetActive(true);
        transform.Find("BattleStartsInText").gameObject.SetActive(true);

        // The countdown label and its caption start out visible. Update hides them once the
        // preparation phase is over.
        transform.Find("BattleStartsInText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("BATTLE_STARTS_IN");

        retreatButton = transform.Find("RetreatButton").GetComponent<TitanButton>();
        retreatText = retreatButton.GetComponentsInChildren<TextMeshProUGUI>(true)[0];

        reviveStartTime = 0;

        retreatButton.SetInteractable(true);

        abilityCoroutines = new Dictionary<AbilityButton, Coroutine>();

        movingElements = new Dictionary<int, List<Transform>>();
        // Creates the three empty groups before filling them. Group 1 is the bridge bars and
        // timer, group 2 the shield bars and retreat button, group 3 the two ability panels;
        // groups slide out and in in this order.
        for (int i = 1; i <= 3; i++)
        {
            movingElements.Add(i, new List<Transform>());
        }

        movingElements[1].Add(transform.Find("PlayerHealthBar"));
        movingElements[1].Add(transform.Find("EnemyHealthBar"));
        movingElements[1].Add(transform.Find("TimerPanel"));

        movingElements[2].Add(transform.Find("PlayerShieldBar"));
        movingElements[2].Add(transform.Find("EnemyShieldBar"));
        movingElements[2].Add(transform.Find("RetreatButton"));

        movingElements[3].Add(transform.Find("AbilityPanel"));
        movingElements[3].Add(transform.Find("PremiumAbilityPanel"));

        movingElementsDefaultPos = new Dictionary<Transform, Vector3>();
        foreach (List<Transform> lst in movingElements.Values)
        {
            foreach (Transform tr in lst)
            {
                // Dictionary.Add throws if a transform appears twice across the groups, so each
                // element may belong to only one group.
                movingElementsDefaultPos.Add(tr, tr.position);
            }
        }
    }

    void Update()
    {
        // An infinite battle time shows the infinity sign instead of a countdown.
        if (float.IsPositiveInfinity(FightController.Instance.maxBattleTime))
        {
            timer.text = "∞";
        }
        else
        {
            // The clock freezes while the end game panel is shown.
            if (!endGamePanel.gameObject.activeSelf)
            {
                int minutes, seconds;
                if (FightController.Instance.FightStarted)
                {
                    // Remaining time is the maximum minus the time elapsed since the fight
                    // started, rounded and then split. For example, maxBattleTime 180 with 45.4 s
                    // elapsed gives 134.6, which rounds to 135 and is shown as 2:15.
                    minutes = Mathf.RoundToInt((FightController.Instance.maxBattleTime -
                                                (Time.time - FightController.Instance.FightStartTime))) / 60;
                    seconds = Mathf.RoundToInt((FightController.Instance.maxBattleTime -
                                                (Time.time - FightController.Instance.FightStartTime))) % 60;
                } else
                {
                    // Before the fight starts, the full battle length is shown.
                    minutes = Mathf.RoundToInt(FightController.Instance.maxBattleTime) / 60;
                    seconds = Mathf.RoundToInt(FightController.Instance.maxBattleTime) % 60;
                }

                // Once time runs out the remainder turns negative; for -5, minutes is 0 and
                // seconds is -5, and these clamps give 0:00.
                minutes = Mathf.Max(0, minutes);
                seconds = Mathf.Max(0, seconds);
                timer.text = string.Format("{0}:{1}", minutes, seconds.ToString("00"));
            }
        }

        // Preparation countdown: length minus the time since the preparation started. With length
        // 10 and 3.6 s elapsed, it shows 6.
        if (!FightController.Instance.FightStarted && !float.IsPositiveInfinity(Properties.instance.preparationPhaseLength))
        {
            preparationTimer.text =
                Mathf.RoundToInt((Properties.instance.preparationPhaseLength -
                                  (Time.time - FightController.Instance.PreparationStartTime))).ToString();
        } else if(FightController.Instance.FightStarted && !float.IsPositiveInfinity(Properties.instance.preparationPhaseLength) && reviveStartTime > Time.realtimeSinceStartup)
        {
            preparationTimer.gameObject.SetActive(true);
            transform.Find("BattleStartsInText").gameObject.SetActive(true);
            preparationTimer.text =
                Mathf.RoundToInt((reviveStartTime - Time.realtimeSinceStartup)).ToString();
        }
        else if (preparationTimer.gameObject.activeSelf)
        {
            preparationTimer.gameObject.SetActive(false);
            transform.Find("BattleStartsInText").gameObject.SetActive(false);
        }
    }

    public void WinClicked()
    {
        CombatLog.Instance.Log(CombatLog.EventType.DEBUG, true, "Dbg Win");
        // The coroutine runs on SceneController, so it keeps running even if this object is
        // deactivated, since Unity stops coroutines with their owner's GameObject.
        SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(true, EndGameReason.DEBUG_VICTORY));
    }

    public TutoFightActionListener FightActionListener { get; set; }

    /// <summary>
    /// Shows the fight HUD and hides the avatar, misc buttons, alliance buttons and resources
    /// panel, or the reverse.
    /// </summary>
    public void SetEnabled(bool set)
    {
        PlayerAvatar.Instance.gameObject.SetActive(!set);
        MiscButtons.Instance.gameObject.SetActive(!set);
        AllianceButtons.Instance.gameObject.SetActive(!set);
        ResourcesPanel.Instance.gameObject.SetActive(!set);
        gameObject.SetActive(set);
    }

    public void BuildFightUi()
    {
        // Keeps the screen awake during battle. ShowGameEndPanel and ShowRevivePanel restore the
        // system setting.
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
        foreach (Transform child in transform)
        {
            // Children marked OnlyInDebug keep their current active state.
            if (child.GetComponent<OnlyInDebug>() == null)
            {
                child.gameObject.SetActive(true);
            }
        }

        selectedButton = null;
        selectedPremiumButton = null;

        int i = 0;

        // One button per crew slot, named from 1. Each is sized to abilitySize and anchored at
        // zero, and SortAbilityButtons then animates it into its queue slot.
        CrewHero[] crewArray = SceneController.Instance.PlayerShip.FightShip.Crew;
        abilityButtons = new AbilityButton[crewArray.Length];
        for (i = 0; i < crewArray.Length; i++)
        {
            CrewHero crewHero = crewArray[i];
            var button = Instantiate(abilityButtonPrefab);
            button.transform.SetParent(abilityPanel);
            button.transform.localScale = Vector3.one;
            button.name = "Ability" + (i + 1);
            button.Init(crewHero);
            
            button.rect.sizeDelta = Vector2.one * abilitySize;
            button.rect.anchoredPosition = Vector2.zero;

            abilityButtons[i] = button;
        }
        // Called without arguments, so sortInstantly is false and the initial layout is animated.
        SortAbilityButtons();

        // One button per ability type. The tier used is picked by indexing each type's array with
        // the bridge upgrade level, so every array needs an entry for that level.
        Dictionary<PremiumAbilityButton.PremiumAbilityType, PremiumAbility[]> premiumAbilities = GameSettingsManager.Instance.GameSettings.GetPremiumAbilities();

        i = 0;
        premiumAbilityButtons = new PremiumAbilityButton[premiumAbilities.Count];
        foreach (var ability in premiumAbilities)
        {
            var button = Instantiate(premiumAbilityButtonPrefab);
            button.transform.SetParent(premiumAbilityPanel, false);
            button.name = "PremiumButton - " + ability.Key;
            button.Init(this,ability.Value[SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel], ability.Key);

            premiumAbilityButtons[i] = button;
            i++;
        }

        transform.Find("PlayerHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text = PlayerDataManager.Instance.PlayerName;
            
        // Named encounters use their localized name. Otherwise the name comes from the
        // localization key "ShipName_" followed by the enemy ship data name.
        if (SceneController.Instance.CurrentLocation != null)
        {
            transform.Find("EnemyHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text = SceneController.Instance.CurrentLocation.encounter.GetLocalizedName();
        } else
        {
            transform.Find("EnemyHealthBar/PlayerName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("ShipName_" + 
                SceneController.Instance.EnemyShip.ShipController.ShipData.name);
        }

        // A shield bar is shown only if some SHIELD room has a crew hero assigned. The same scan
        // is repeated for the enemy ship below.
        var rooms = SceneController.Instance.PlayerShip.Rooms;
        var foundRoom = false;
        for (var j = 0; j < rooms.Length; j++)
        {
            if (rooms[j].data.roomType == RoomType.SHIELD && rooms[j].FightRoom.crewHero != null)
            {
                foundRoom = true;
                break;
            }
        }

        playerShieldBar.gameObject.SetActive(foundRoom);

        rooms = SceneController.Instance.EnemyShip.Rooms;
        foundRoom = false;
        for (var j = 0; j < rooms.Length; j++)
        {
            if (rooms[j].data.roomType == RoomType.SHIELD&& rooms[j].FightRoom.crewHero != null)
            {
                foundRoom = true;
                break;
            }
        }

        enemyShieldBar.gameObject.SetActive(foundRoom);

        retreatButton.SetInteractable(true);
    }

    public void PremiumAbilityPointerClick(PremiumAbilityButton clickedButton, PointerEventData eventData)
    {
        // Touching any premium ability disarms a pending retreat confirmation.
        CancelRetreat();
        SetSelectedPremium(clickedButton);
    }

    /// <summary>
    /// Deselects any crew ability and any other premium button, then toggles the clicked one. A
    /// second click on the same button turns it off, while the field still points at that button.
    /// </summary>
    void SetSelectedPremium(PremiumAbilityButton newSelected)
    {
        if (selectedButton != null)
        {
            selectedButton.Selected = false;
        }
        selectedButton = null;

        if (selectedPremiumButton != null
         && selectedPremiumButton != newSelected)
        {
            selectedPremiumButton.Selected = false;
        }

        newSelected.Selected = !newSelected.Selected;
        selectedPremiumButton = newSelected;
    }

    /// <summary>
    /// Unlike the premium version this does not toggle: the new button always ends up selected.
    /// SortAbilityButtons calls it for the front of the queue.
    /// </summary>
    private void SetSelected(AbilityButton newSelected)
    {
        if (selectedPremiumButton != null)
        {
            selectedPremiumButton.Selected = false;
        }
        selectedPremiumButton = null;

        if (selectedButton != null)
        {
            selectedButton.Selected = false;
        }

        newSelected.Selected = true;
        selectedButton = newSelected;
    }

    public void OnDisable()
    {
        endGamePanel.gameObject.SetActive(false);
        // Destroys every spawned button so the next BuildFightUi starts from empty panels. Unity
        // defers Destroy to the end of the frame, so destroying while iterating the children does
        // not break the loop.
        foreach (Transform button in abilityPanel)
        {
            Destroy(button.gameObject);
        }

        foreach (Transform button in premiumAbilityPanel)
        {
            Destroy(button.gameObject);
        }

        CancelRetreat();

    }

    /// <summary>
    /// Restores the sleep timeout before the scene check, so it applies even when no panel is
    /// shown. The delay is passed on to the panel or defeat screen.
    /// </summary>
    public void ShowGameEndPanel(bool victory, EndGameReason message, float delay = 0f)
    {
        UnityEngine.Screen.sleepTimeout = SleepTimeout.SystemSetting;
        if(SceneController.Instance.CurrentScene != Scene.FIGHT)
        {
            return;
        }
        if (victory)
        {
            endGamePanel.Show(victory, message, delay);
        }
        else
        {

            // The defeat sound is scheduled two seconds before the given delay.
            defeatSound.PlayDelayed(delay - 2.0f);
            DefeatScreen.Instance.Show(message, delay);
        }
    }

    public void GoToStarmapClicked(TitanButton starmapButton, bool victory)
    {
        // Disabling the button blocks repeated clicks while the sync wait runs. The coroutines run
        // on SceneController so they survive this UI being closed.
        starmapButton.SetInteractable(false);
        SceneController.Instance.StartCoroutine(WaitSyncAndGoToStarmap(starmapButton, victory));
        CommonUi.Instance.CloseAllOverlays();
        CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = true;
        SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.SetExhaustEffect(Ship.ExhaustEffect.None, 0.0f));
    }

    /// <summary>
    /// Polls every 0.1 s while player data is syncing and flashes the loading wheel. It then
    /// switches to the build scene, the expedition scene or the starmap, in that priority.
    /// </summary>
    IEnumerator WaitSyncAndGoToStarmap(TitanButton starmapButton, bool victory)
    {
        while (PlayerDataManager.Instance.IsSyncing)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true);
            yield return new WaitForSeconds(0.1f);
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false);
        }

        if (SceneController.Instance.GoToBuildSceneAfterBattle)
        {
            SceneController.Instance.SwitchToBuildScene();
        } else if (SceneController.Instance.CurrentLocation.IsExpedition())
        {
            SceneController.Instance.SwitchToExpeditionScene(victory);
        } else
        {
            SceneController.Instance.SwitchToStarmapScene(victory);
        }

        starmapButton.SetInteractable(true);
    }

    public void ShowRevivePanel(EndGameReason reason)
    {
        UnityEngine.Screen.sleepTimeout = SleepTimeout.SystemSetting;
        revivePanel.Show(reason);
    }

    public void CloseRevivePanel()
    {
        // Reverses ShowRevivePanel: the screen is kept awake again while the fight resumes.
        UnityEngine.Screen.sleepTimeout = SleepTimeout.NeverSleep;
        revivePanel.gameObject.SetActive(false);
    }

    public void WorldClicked(PointerEventData eventData)
    {
        if (FightController.Instance.Gameover)
        {
            return;
        }

        // Taps are ignored at any time scale other than 1.
        if (Time.timeScale != 1)
        {
            return;
        }

        // A selected premium ability is handled first. An invalid target or a successful shot
        // returns here.
        if (selectedPremiumButton != null)
        {
            var type = selectedPremiumButton.AbilityType;
            if (!ValidatePremiumAbilityPosition(type, eventData.position))
            {
                if (FightActionListener != null)
                {
                    FightActionListener.InvalidTarget();
                }
                return;
            }
            if (selectedPremiumButton.IsCharged)
            {
                var target = CameraControl.Instance.ScreenToWorldPoint(eventData.position);
                selectedPremiumButton.Shoot(target);

                if (FightActionListener != null)
                {
                    FightActionListener.Shot();
                }

                SortAbilityButtons(false);
                return;
            }
            else
            {
                if (FightActionListener != null)
                {
                    FightActionListener.NoRoomReady();
                }

                MessageSystem.Instance.Message(LocalizationController.instance.Localize("NO_ROOM_READY"));
            }
        }


        // Crew abilities need a selected button whose hero has a current task; that task's room
        // type decides which targets are valid.
        if (selectedButton == null || selectedButton.CrewHero.CurrentTask == null)
        {
            return;
        }

        var task = selectedButton.CrewHero.CurrentTask;
        var type2 = selectedButton.CrewHero.CurrentTask.Room.data.roomType;

        if (!ValidateAbilityPosition(type2, eventData.position))
        {
            if (FightActionListener != null)
            {
                FightActionListener.InvalidTarget();
            }
            return;
        }

        // Fires only when the task is both charged and able to work. Either successful shot
        // resorts the queue with animation.
        if (task.IsCharged && task.CanWork)
        {
            var target = CameraControl.Instance.ScreenToWorldPoint(eventData.position);
            task.Shoot(target);

            if (FightActionListener != null)
            {
                FightActionListener.Shot();
            }
            SortAbilityButtons(false);
        }
        else
        {
            if (FightActionListener != null)
            {
                FightActionListener.NoRoomReady();
            }

            MessageSystem.Instance.Message(LocalizationController.instance.Localize("NO_ROOM_READY"));
        }
    }

    public void RoomDestroyed(Room destroyedRoom)
    {
        SortAbilityButtons(false);
    }

    public void UpdateBridgeHealthBar(FightRoom bridge)
    {
        // Fill fraction for the bar. A bridge at 250 of 1000 HP gives 0.25. The ship's isPlayer
        // flag chooses the player or enemy bar.
        float value = bridge.CurrentHp / bridge.MaxHp;
        var isPlayer = bridge.Room.ParentShip.isPlayer;

        var healthBar = isPlayer ? playerHealthBar : enemyHealthBar;
        healthBar.UpdateBar(value);
    }

    public void UpdateShieldHealthBar(float value, bool isPlayer)
    {
        var shieldBar = isPlayer ? playerShieldBar : enemyShieldBar;
        shieldBar.UpdateBar(value);
    }

    /// <summary>
    /// Two-step retreat. The first click switches the button to the confirm sprite and text; the
    /// second ends the game as a RETREAT defeat.
    /// </summary>
    public void RetreatClicked()
    {
        if (retreatMustConfirm)
        {
            CombatLog.Instance.Log(CombatLog.EventType.EVENT, true, "RETREAT");
            // Resets the time scale before ending the game, so the end game flow runs at normal
            // speed.
            Time.timeScale = 1;
            SceneController.Instance.StartCoroutine(FightController.Instance.EndGame(false, EndGameReason.RETREAT));
            CancelRetreat();
        }
        else
        {
            retreatButton.image.overrideSprite = confirmButtonSprite;
            retreatMustConfirm = true;
            retreatText.text = LocalizationController.instance.Localize("ConfirmWindow_Confirm");
        }
    }

    public void CancelRetreat()
    {
        retreatButton.image.overrideSprite = defaultButtonSprite;
        retreatMustConfirm = false;
        retreatText.text = LocalizationController.instance.Localize("Fight_Retreat");
    }

    /// <summary>
    /// Only THERMALBEAM and MEGABOMB are accepted, and only on points inside the enemy ship. Any
    /// other type returns false without a message.
    /// </summary>
    private static bool ValidatePremiumAbilityPosition(PremiumAbilityButton.PremiumAbilityType type, Vector2 screenPos)
    {
        switch (type)
        {
            case PremiumAbilityButton.PremiumAbilityType.THERMALBEAM:
            case PremiumAbilityButton.PremiumAbilityType.MEGABOMB:
                var target = CameraControl.Instance.ScreenToWorldPoint(screenPos);
                if (!SceneController.Instance.EnemyShip.IsWithinShip(target))
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("Fight_ShootInsideEnemy"));
                    return false;
                }
                return true;
        }

        return false;
    }

    /// <summary>
    /// SHIELD accepts any tap. REPAIR_STATION needs an own room that is not destroyed and not at
    /// full HP. Weapon rooms need a point inside the enemy ship. Any other room type returns false.
    /// </summary>
    private static bool ValidateAbilityPosition(RoomType type, Vector2 screenPos)
    {
        switch (type)
        {
            case RoomType.SHIELD:
                return true;

            case RoomType.REPAIR_STATION:
                var worldpos = CameraControl.Instance.ScreenToWorldPoint(screenPos);
                var target = SceneController.Instance.PlayerShip.GetRoomAtPosition(worldpos);
                if (target == null)
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_No_Friendly_Room"));
                    return false;
                }
                if (target.FightRoom.IsDestroyed)
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_NoRepair_Destoyed_Room"));
                    return false;
                }
                // A room counts as full when its HP is within 0.1 of its maximum, which avoids
                // exact float comparison.
                if (Math.Abs(target.FightRoom.CurrentHp - target.FightRoom.MaxHp) < 0.1f)
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Target_Room_Full_HP"));
                    return false;
                }
                return true;

            case RoomType.LASER:
            case RoomType.ROCKET:
            case RoomType.EMP:
            case RoomType.PLASMA:
                var worldpos2 = CameraControl.Instance.ScreenToWorldPoint(screenPos);
                if (!SceneController.Instance.EnemyShip.IsWithinShip(worldpos2))
                {
                    MessageSystem.Instance.Message(LocalizationController.instance.Localize("Fight_ShootInsideEnemy"));
                    return false;
                }
                return true;
        }

        return false;
    }

    /// <summary>
    /// Orders buttons by how soon their task is fully charged, soonest first. Buttons with no task
    /// go last, in crew order. The front button is selected and drawn larger, and every button then
    /// gets a fresh move coroutine.
    /// </summary>
    public void SortAbilityButtons(bool sortInstantly = false)
    {
        var crewHeros = new List<FightRoom>();
        var crewHeroToButton = new Dictionary<FightRoom, AbilityButton>();
        foreach (var button in abilityButtons)
        {
            if (button.CrewHero != null && button.CrewHero.CurrentTask != null)
            {
                crewHeros.Add(button.CrewHero.CurrentTask);
                crewHeroToButton.Add(button.CrewHero.CurrentTask, button);
            }
        }

        // OrderBy is a stable sort, so tasks with equal times keep their crew order at this point.
        // The loop below then reorders ties by their previous queue slot.
        crewHeros = crewHeros.OrderBy(o => o.FullyChargedIn()).ToList();

        var sortedButtons = new List<AbilityButton>();

        foreach (var crewHero in crewHeros)
        {
            var button = crewHeroToButton[crewHero];

            var wasInserted = false;
            // On a tie with the last placed button, the loop walks back and inserts before the
            // first button whose old slot is not earlier. For example, with A (time 0, slot 2)
            // already placed, B (time 0, slot 0) is inserted before A; a B with slot 3 falls
            // through and is appended.
            if (sortedButtons.Count > 0 && crewHero.FullyChargedIn() == sortedButtons[sortedButtons.Count - 1].CrewHero.CurrentTask.FullyChargedIn())
            {
                for (int i = sortedButtons.Count - 1; i >= 0; i--)
                {
                    if (sortedButtons[i].index >= button.index || sortedButtons[i].CrewHero.CurrentTask.FullyChargedIn() < crewHero.FullyChargedIn())
                    {
                        sortedButtons.Insert(i, button);
                        wasInserted = true;
                        break;
                    }
                }
            }

            if (!wasInserted)
            {
                sortedButtons.Add(button);
            }
        }
        
        foreach (var ability in abilityButtons)
        {
            if (!sortedButtons.Contains(ability))
            {
                sortedButtons.Add(ability);
            }
        }


        // Queue x positions. The first slot sits at 0.6 × abilitySize and each later step adds
        // abilitySize + 10, plus an extra 0.1 × abilitySize after the larger first slot. With 84.8
        // this gives 50.88, 154.16 and 248.96.
        float offset = abilitySize*0.6f;

        int i2 = 0;
        foreach (var ability in sortedButtons)
        {

            var scale = 1.0f;
            if (abilityCoroutines.ContainsKey(ability))
            {
                // Stops any animation still running on this button, so two coroutines never drive
                // the same RectTransform.
                SceneController.Instance.StopCoroutine(abilityCoroutines[ability]);
                abilityCoroutines.Remove(ability);
            }
            if (i2 == 0)
            {
                SetSelected(ability);
                scale = 1.2f;
            }

            // A button moving to a later slot than its stored index lifts and shrinks first, so it
            // passes over the others. The index is updated only after this comparison.
            abilityCoroutines.Add(ability, SceneController.Instance.StartCoroutine(moveAbilityInQueue(ability.rect, offset, scale, i2 > ability.index, sortInstantly)));

            ability.index = i2;
            offset += (abilitySize + 10) + (i2 !=0 ? 0 : abilitySize*0.1f);

            ++i2;
        }
    }

    /// <summary>
    /// Three phases. First, when requested, it shrinks the button to 0.3 × abilitySize and raises
    /// it to y = abilitySize over 5 ticks. Then it moves to the target x over 15 ticks. Finally it
    /// grows to targetScale × abilitySize and drops back to y = 0 over 5 ticks.
    /// </summary>
    private IEnumerator moveAbilityInQueue(RectTransform ability, float targetPosX, float targetScale, bool moveUpAndScaleDownFirst, bool sortInstantly)
    {
        int movementTicks = 15;
        int scalingTicks = 5;

        if (moveUpAndScaleDownFirst)
        {
            // Each per-tick step is computed from the current size and position, so the phase ends
            // exactly on its target wherever an interrupted animation left the button.
            float scaleDownPerScalingTick = (abilitySize * 0.3f - ability.sizeDelta.x) / scalingTicks;
            float deltaYUpPerScalingTick = (abilitySize - ability.anchoredPosition.y) / scalingTicks;
            for (int i = 0; i < scalingTicks; i++)
            {
                ability.sizeDelta += Vector2.one * scaleDownPerScalingTick;
                ability.anchoredPosition += new Vector2(0, deltaYUpPerScalingTick);

                if (!sortInstantly)
                {
                    yield return new WaitForSeconds(0.01f);
                }
            }
        }

        // For example, moving from x 50.88 to 154.16 takes 15 steps of about 6.89.
        float deltaXPerMovementTick = (targetPosX - ability.anchoredPosition.x) / movementTicks;
        for (int i = 0; i < movementTicks; i++)
        {
            ability.anchoredPosition += new Vector2(deltaXPerMovementTick, 0);

            if (!sortInstantly)
            {
                yield return new WaitForSeconds(0.01f);
            }
        }

        float scaleUpPerScalingTick = (abilitySize * targetScale - ability.sizeDelta.x) / scalingTicks;
        float deltaYDownPerScalingTick = -ability.anchoredPosition.y / scalingTicks;
        for (int i = 0; i < scalingTicks; i++)
        {
            ability.sizeDelta += Vector2.one * scaleUpPerScalingTick;
            ability.anchoredPosition += new Vector2(0, deltaYDownPerScalingTick);

            if (!sortInstantly)
            {
                yield return new WaitForSeconds(0.01f);
            }
        }

        // In instant mode every tick runs in one frame. This final yield still leaves the
        // coroutine running until the end of the frame.
        if (sortInstantly)
        {
            yield return new WaitForEndOfFrame();
        }
    }

    /// <summary>
    /// With animation, each group slides out with a growing delay per group, and the coroutine
    /// waits for the last tween. It then deactivates the visible non-debug children and remembers
    /// them for ShowUi.
    /// </summary>
    public IEnumerator HideUi(bool animateExit = false)
    {
        if (animateExit)
        {
            float delay = 0f;
            for (int i = 1; i <= movingElements.Count; i++)
            {
                foreach (Transform uiElement in movingElements[i])
                {
                    float dist = uiAnimationDistance;
                    // Elements for which isLeftUIElement is true get a negated distance, so they
                    // move toward +x; the others move toward −x.
                    if (isLeftUIElement(uiElement))
                    {
                        dist *= -1;
                    }
                    LeanTween.moveX(uiElement.gameObject, (uiElement.position.x - dist), uiAnimationSpeed).setDelay(delay).setEase(LeanTweenType.easeInBack);
                }
                delay += uiAnimationDelayPerElement;
            }
            yield return new WaitForSeconds(delay + uiAnimationSpeed);
        }
        hiddenGameObjects = new List<GameObject>();
        foreach (Transform child in transform)
        {
            if (child.gameObject.GetComponent<OnlyInDebug>() == null && child.gameObject.activeSelf)
            {
                child.gameObject.SetActive(false);
                hiddenGameObjects.Add(child.gameObject);
            }
        }

        // Moves every element back by the same distance while the canvas alpha is 0 for one frame,
        // so the snap back is not seen and ShowUi starts from the original positions.
        if (animateExit)
        {
            CanvasGroup canvasGroup = GetComponent<CanvasGroup>();
            canvasGroup.alpha = 0;
            for (int i = 1; i <= movingElements.Count; i++)
            {
                foreach (Transform uiElement in movingElements[i])
                {
                    float dist = uiAnimationDistance;
                    if (isLeftUIElement(uiElement))
                    {
                        dist *= -1;
                    }
                    uiElement.transform.position = new Vector3(uiElement.position.x + dist, uiElement.position.y, uiElement.position.z);
                }
            }
            yield return new WaitForEndOfFrame();
            canvasGroup.alpha = 1;
        }
    }

    public float GetUiAnimationTime()
    {
        // Matches HideUi's per-group delays. For example, 3 groups, a 0.1 s delay and a 0.5 s
        // speed give 0.8 s.
        return (movingElements.Count * uiAnimationDelayPerElement) + uiAnimationSpeed;
    }

    public IEnumerator ShowUi(bool animateEntry = false)
    {
        float delay = 0f;
        if (animateEntry)
        {
            // Offsets each element by the slide distance, then tweens it back to where it was.
            // Here the delay grows per element rather than per group.
            yield return new WaitForSeconds(0.2f);
            for (int i = 1; i <= movingElements.Count; i++)
            {
                foreach (Transform uiElement in movingElements[i])
                {
                    float dist = uiAnimationDistance;
                    if (isLeftUIElement(uiElement))
                    {
                        dist *= -1;
                    }
                    uiElement.position = new Vector3(uiElement.position.x - dist, uiElement.position.y, uiElement.position.z);
                    LeanTween.moveX(uiElement.gameObject, (uiElement.position.x + dist), uiAnimationSpeed).setDelay(delay).setEase(LeanTweenType.easeOutBack);
                    delay += uiAnimationDelayPerElement;
                }
            }
        }

        // Null until HideUi has run at least once, in which case nothing is reactivated.
        if (hiddenGameObjects != null)
        {
            foreach (var go in hiddenGameObjects)
            {
                go.SetActive(true);
            }
        }

        // Waits for the last tween, then restores the positions recorded in Init. This step is
        // skipped when uiAnimationDelayPerElement is zero, because delay stays 0.
        if (animateEntry && delay > 0)
        {
            yield return new WaitForSeconds(delay + uiAnimationSpeed);
            foreach (var ele in movingElementsDefaultPos.Keys)
            {
                ele.position = movingElementsDefaultPos[ele];
            }
        }
    }

    private bool isLeftUIElement(Transform uiElement)
    {
        // Returns false only for the enemy health bar, the enemy shield bar and the premium
        // ability panel; every other element counts as left.
        if (uiElement.gameObject == enemyHealthBar.gameObject ||
            uiElement.gameObject == enemyShieldBar.gameObject ||
            uiElement.gameObject == premiumAbilityPanel.gameObject)
        {
            return false;
        }

        return true;
    }

    void OnApplicationPause(bool paused)
    {
        if (paused)
        {
            // Records the wall-clock time when the app is paused.
            fightPausedTime = TitanTime.TitanNow();
        }

        // On resume, the paused span is added to PauseTimeMS in milliseconds only if the fight has
        // started, started after a revive, is not over and no overlay is open. The resume dialogue
        // plays under the same conditions.
        if (!paused && FightController.Instance.FightStarted && FightController.Instance.FightStartedAfterRevive && !FightController.Instance.Gameover && !CommonUi.Instance.IsOverlayOpen())
        {
            DialogController.Instance.PlayDialogDynamic("DynamicDialogue_ResumingBattle", null);
            FightController.Instance.PauseTimeMS += (long)TitanTime.TitanNow().Subtract(fightPausedTime).TotalMilliseconds;
        }

    }

    private DateTime fightPausedTime;

    /// <summary>
    /// Back-button priority: close the hero selection first. Next, on the end game panel, go to the
    /// starmap if that button is shown, otherwise skip the animation. Otherwise treat the press as
    /// a retreat click, which needs a second press to confirm.
    /// </summary>
    public void AndroidBackButtonPressed()
    {
        if (FightHeroSelectionUI.Instance.gameObject.activeSelf)
        {
            FightHeroSelectionUI.Instance.StarmapClicked();
        }
        else if (endGamePanel.gameObject.activeSelf)
        {
            if (endGamePanel.goToStarmapButton.gameObject.activeSelf)
            {
                endGamePanel.GoToStarmapClicked();
            }
            else
            {
                endGamePanel.SkipAnimation();
            }
        }
        else if (retreatButton.gameObject.activeSelf)
        {
            RetreatClicked();
        }
    }
}
