/*
 * Runs the action bar for the room selected in the build view
 * (BuildUi.Instance.WorldInput.Selected). Init must run before anything else: it creates the info,
 * armory and tech lab overlays and finds the button objects that every later method reads.
 * UpdateButtons works out which buttons are visible from the selected room's data and the current
 * armory research. Update refreshes the collect button and the finish-cost label every frame.
 * Finish and stardust actions open the premium confirmation panel, which calls back
 * PremiumPaymentConfirmed or one of the nested listeners. Cancels and stardust changes are applied
 * locally first and then sent to the server by a coroutine, which resyncs if the request fails.
 */
using System.Collections;
using System.Linq;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class EditRoomPanel : UnityEngine.MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    /// <summary>
    /// Set in Init. GetFinishCost is static and reaches UpdateButtons through this property.
    /// </summary>
    public static EditRoomPanel Instance { get; private set; }
    public RoomInfoPanel roomInfoPanelPrefab;
    public ArmoryWindow armoryWindowPrefab;
    public TechLabWindow techLabWindowPrefab;

    /// <summary>
    /// One panel serves two views: UpgradeClicked opens it with true and InfoClicked with false.
    /// </summary>
    private RoomInfoPanel roomInfoPanel;
    public TechLabWindow TechLabWindowInstance { get; private set; }
    public ArmoryWindow ArmoryWindowInstance { get; private set; }
    /// <summary>
    /// The label under the finish button. It shows the current premium cost or the localized "free"
    /// text.
    /// </summary>
    private TextMeshProUGUI finishCostText;

    private UnityEngine.GameObject upgradeButton;
    private UnityEngine.GameObject finishButton;
    private UnityEngine.GameObject cancelButton;
    private UnityEngine.GameObject armoryButton;
    private UnityEngine.GameObject heroButton;
    private UnityEngine.GameObject techlabButton;
    private UnityEngine.GameObject rotateButton;
    private UnityEngine.GameObject stardustButton;
    private UnityEngine.GameObject allianceButton;
    private UnityEngine.GameObject socialHelpButton;
    private TitanButton collectResourcesButton;
    /// <summary>
    /// The first active hero assigned to the selected room, found by UpdateButtons. It is null when
    /// there is none, and the hero button is hidden then.
    /// </summary>
    private Hero activeHero;

    /// <summary>
    /// Each path under "Buttons/" must exist in the panel hierarchy; otherwise Find returns null
    /// and the chained call throws.
    /// </summary>
    public void Init()
    {
        Instance = this;
        roomInfoPanel = Instantiate(roomInfoPanelPrefab);
        CommonUi.Instance.AddOverlay(roomInfoPanel.gameObject);
        ArmoryWindowInstance = Instantiate(armoryWindowPrefab);
        // The windows start hidden and are shown later through SwitchOverlay.
        ArmoryWindowInstance.gameObject.SetActive(false);
        ArmoryWindowInstance.Init();
        CommonUi.Instance.AddOverlay(ArmoryWindowInstance.gameObject);
        TechLabWindowInstance = Instantiate(techLabWindowPrefab);
        TechLabWindowInstance.gameObject.SetActive(false);
        TechLabWindowInstance.Init();
        CommonUi.Instance.AddOverlay(TechLabWindowInstance.gameObject);

        finishCostText = transform.Find("Buttons/FinishButton/Cost").GetComponent<TextMeshProUGUI>();
        upgradeButton = transform.Find("Buttons/UpgradeButton").gameObject;
        finishButton = transform.Find("Buttons/FinishButton").gameObject;
        cancelButton = transform.Find("Buttons/CancelButton").gameObject;
        armoryButton = transform.Find("Buttons/ArmoryButton").gameObject;
        heroButton = transform.Find("Buttons/HeroButton").gameObject;
        techlabButton = transform.Find("Buttons/TechLabButton").gameObject;
        rotateButton = transform.Find("Buttons/RotateButton").gameObject;
        stardustButton = transform.Find("Buttons/StardustButton").gameObject;
        allianceButton = transform.Find("Buttons/AllianceButton").gameObject;
        socialHelpButton = transform.Find("Buttons/SocialHelp").gameObject;
        collectResourcesButton = transform.Find("Buttons/CollectResourceButton").GetComponent<TitanButton>();
    }

    /// <summary>
    /// Called by the confirmation panel, or directly by FinishClicked with an empty bag when the
    /// cost is 0. If armory research is running, it finishes the research. Otherwise it finishes
    /// the selected room's construction or upgrade.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag cost)
    {
        Room room = BuildUi.Instance.WorldInput.Selected.Room;

        if (room.data.roomType == RoomType.ARMORY)
        {
            if (PlayerDataManager.Instance.CurrentResearchType != null)
            {
                // The gem amount is recomputed here from the current time; the cost argument
                // passed in is not used on this path.
                PlayerDataManager.Instance.PayLocal(new CurrencyBag { gems = GetFinishCost() }, CurrencySink.FORCEFINISH_RESEARCH);
                PlayerDataManager.Instance.FinishResearchServer();

                NotificationManager.Instance.CancelNotification(NotificationType.RESEARCH_FINISHED);

                UpdateButtons();
                return;
            }
        }

        // A finished room here means the buttons and the room data disagree. The buttons are
        // refreshed and a message is shown before the exception aborts the call.
        if (room.data.buildFinished)
        {
            UpdateButtons();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Construction_Already_Finished"));
            throw new TitanException("Trying to finishButton a room that is already finished", -1);
        }
        
        // Returns silently when the player can't afford the cost. An empty bag, as in the free
        // case, passes through.
        if (!PlayerDataManager.Instance.CanPay(cost))
            return;

        // The coroutine is started on SceneController, so it does not depend on this panel staying
        // active.
        SceneController.Instance.StartCoroutine(SceneController.Instance.PlayerShip.BuildShip.FinishRoom(room));
        NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
        if (room.data.roomType.IsAbility())
        {
            SceneController.Instance.TriggerSpecialOfferEvent();
        }
        room.BuildRoom.UpdateStatusAfterUpgrade(true);
        room.BuildRoom.UpdateUpgradeFloater();
        BuildUi.Instance.WorldInput.UpdateRoomInfoText();
        UpdateButtons();
        AllianceButtons.Instance.UpdateButtons();
        room.BuildRoom.PlayFinishSound();
        MiscButtons.Instance.UpdateButtons();
        if (room.data.roomType == RoomType.BRIDGE && room.data.upgradeLevel == GameSettingsManager.Instance.GameSettings.leagueSettings.bridgeLevelRequired)
        {
            // Force League Data when speeding up building first league capable bridge.
            LeagueRankingWindow.Instance.SyncLeagueData();
        }
    }

    /// <summary>
    /// Nothing was charged or changed before confirmation, so there is nothing to undo.
    /// </summary>
    public void PremiumPaymentCancelled()
    {
    }

    public void CommanderClicked()
    {
        HeroInfoPanel.Instance.Open(activeHero, HeroInfoPanel.HeroInfoPanelTab.INFO);
    }

    public void UpgradeClicked()
    {
        CommonUi.Instance.SwitchOverlay(roomInfoPanel.gameObject);
        roomInfoPanel.UpdateValues(BuildUi.Instance.WorldInput.Selected.Room, true);
    }

    /// <summary>
    /// Toggles the door, rebuilds the corridors and unfreezes the crew, then closes the info and
    /// armory overlays.
    /// </summary>
    public void RotateClicked()
    {
        BuildUi.Instance.WorldInput.Selected.Room.ToggleDoor(true);
        SceneController.Instance.PlayerShip.UpdateCorridors(false);
        SceneController.Instance.PlayerShip.BuildShip.UnfreezeCrew();
        BuildUi.Instance.WorldInput.Selected.PlaySelectionSound();
        roomInfoPanel.gameObject.SetActive(false);
        ArmoryWindowInstance.gameObject.SetActive(false);
    }

    /// <summary>
    /// There are three paths: running armory research, a finished room (error), and an unfinished
    /// construction or upgrade. A cost of 0 skips the confirmation dialog.
    /// </summary>
    public void FinishClicked()
    {
        Room room = BuildUi.Instance.WorldInput.Selected.Room;

        if (room.data.roomType == RoomType.ARMORY)
        {
            if (PlayerDataManager.Instance.CurrentResearchType != null)
            {
                BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_FinishResearchTitle"),
                    LocalizationController.instance.Localize("ConfirmPremium_FinishResearchMessage"),
                    GetFinishCost(),
                    null,
                    this,
                    CurrencySink.FORCEFINISH_REBUILD);
                return;
            }
        }

        if (room.data.buildFinished)
        {
            UpdateButtons();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Room_Already_Finished"));
            throw new TitanException("Trying to finishButton a room that is already finished", -1);
        }

        int finishCost = GetFinishCost();

        // Free
        if (finishCost == 0)
        {
            PremiumPaymentConfirmed(new CurrencyBag());
            return;
        }

        // upgradeLevel 0 means the first build. For example, level 0 picks the FinishBuild keys
        // and level 2 picks the FinishUpgrade keys.
        string titleKey = room.data.upgradeLevel == 0 ? "ConfirmPremium_FinishBuildTitle" : "ConfirmPremium_FinishUpgradeTitle";
        string messageKey = room.data.upgradeLevel == 0 ? "ConfirmPremium_FinishBuildMessage" : "ConfirmPremium_FinishUpgradeMessage";

        BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize(titleKey), LocalizationController.instance.Localize(messageKey), finishCost, null, this, CurrencySink.FORCEFINISH_UPGRADE);
    }

    /// <summary>
    /// Enables the collect button once resources exceed 1 and no request is pending; disables it
    /// once they drop below 1. At exactly 1, neither branch runs and the button keeps its state.
    /// Checking interactable first avoids walking the child images every frame.
    /// </summary>
    void Update()
    {
        if (BuildUi.Instance.WorldInput.Selected.Room.data.resources > 1 && !BuildUi.Instance.WorldInput.Selected.Room.requestPending && !collectResourcesButton.interactable)
        {
            collectResourcesButton.SetInteractable(true);
            foreach (var image in collectResourcesButton.GetComponentsInChildren<Image>(true))
            {
                image.material = null;
            }
        } 
        else if (BuildUi.Instance.WorldInput.Selected.Room.data.resources < 1 && collectResourcesButton.interactable)
        {
            collectResourcesButton.SetInteractable(false);
            foreach (var image in collectResourcesButton.GetComponentsInChildren<Image>(true))
            {
                // The grayscale material marks the button as disabled; clearing it (null) restores
                // the normal look.
                image.material = BuildUi.Instance.uiGrayscaleMaterial;
            }
        }
        // UpdateFinishCost returns early while the finish button is hidden, so GetFinishCost,
        // which throws for finished rooms, is not reached then.
        UpdateFinishCost();
    }

    /// <summary>
    /// With running research in a built armory, this cancels the research. Otherwise upgradeLevel 0
    /// removes the unbuilt room, and a higher level reverts the upgrade.
    /// </summary>
    public void CancelClicked()
    {
        Room room = BuildUi.Instance.WorldInput.Selected.Room;

        if (room.data.roomType == RoomType.ARMORY && room.data.buildFinished)
        {
            if (PlayerDataManager.Instance.CurrentResearchType != null)
            {
                CancelResearch();
                return;
            }
        }

        // Trying to cancelButton after finish it is an indicator to data mismatch
        if (room.data.buildFinished)
        {
            UpdateButtons();
            room.CheckConsistencyWithServer();
            throw new TitanException("Trying to cancelButton a room that has nothing in progress.", -1);
        }

        // The refund and server call happen inside these coroutines; the button refresh below runs
        // right away and does not wait for the server.
        if (room.data.upgradeLevel == 0)
            CancelBuild(room);
        else
            CancelUpgrade(room);

        UpdateButtons();
        MiscButtons.Instance.UpdateButtons();
        // Every tech lab's text floater is refreshed after a cancel.
        foreach (Room techlabInstance in SceneController.Instance.PlayerShip.GetAllRoomsOfType(RoomType.TECH_LAB))
        {
            techlabInstance.BuildRoom.UpdateTextFloater();
        }
    }

    private void CancelResearch()
    {
        PlayerDataManager.Instance.CancelResearch();
        UpdateButtons();
    }

    private void CancelBuild(Room room)
    {
        // The coroutine runs on SceneController because CancelBuildInternal deactivates and later
        // destroys the room, which would stop a coroutine started on the room itself.
        SceneController.Instance.StartCoroutine(CancelBuildInternal(room));
    }

    /// <summary>
    /// The room is removed locally before the request, and restored only if the server rejects the
    /// cancel.
    /// </summary>
    private IEnumerator CancelBuildInternal(Room room)
    {
        // Hide the room first.
        room.gameObject.SetActive(false);
        room.transform.SetParent(null);
        SceneController.Instance.PlayerShip.Rooms = null;
        SceneController.Instance.PlayerShip.ShipController.RemoveRoom(room.data);
        // The cancel refund is credited locally before the server answers.
        PlayerDataManager.Instance.GetConstructionCancelResources(room.data.roomId);
        // Deselect only runs when the build scene is current.
        if (SceneController.Instance.CurrentScene == Scene.BUILD)
            BuildUi.Instance.WorldInput.Deselect();
        SceneController.Instance.PlayerShip.UpdateCorridors(false);
        BuildMenu.Instance.UpdateBuildNotifications();
        string url = string.Format(Properties.instance.urls.client.rooms.cancelBuild, room.data.roomId);

        TitanWWW w = new TitanWWW(url);
        yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(w, false));

        // On failure this resyncs, reactivates and reparents the room, re-adds its data and
        // rebuilds the corridors. The throw ends the coroutine, so the Destroy and analytics below
        // are skipped.
        if (!w.answer.isSuccess)
        {
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            room.gameObject.SetActive(true);
            room.transform.SetParent(SceneController.Instance.PlayerShip.RoomContainer.transform);
            room.CheckConsistencyWithServer();
            SceneController.Instance.PlayerShip.ShipController.RoomDatas.Add(room.data);
            SceneController.Instance.PlayerShip.UpdateCorridors(false);
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Cancel_Build"));
            throw new TitanException("Failed to cancelButton build on server" + room.data, w.answer.statusCode);
        }
        // The room object is destroyed only after the server confirms the cancel.
        Destroy(room.gameObject);
        Analytics.EventRoomCancelBuild(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
    }

    private void CancelUpgrade(Room room)
    {
        // Runs on the room, which stays active during an upgrade cancel.
        room.StartCoroutine(CancelUpgradeInternal(room));
    }

    private IEnumerator CancelUpgradeInternal(Room room)
    {
        // upgradeLevel still holds the last finished level; GetFinishCost prices level
        // upgradeLevel + 1 as the one in progress. Setting buildFinished returns the room to that
        // finished level locally.
        room.data.buildFinished = true;
        room.UpdateModel();
        PlayerDataManager.Instance.GetConstructionCancelResources(room.data.roomId);
        Analytics.EventRoomCancelUpgrade(room.data.upgradeLevel, room.data.roomType, room.data.roomId);
        NotificationManager.Instance.CancelNotification(NotificationType.UPGRADE_FINISHED);
        string url = string.Format(Properties.instance.urls.client.rooms.cancelUpgrade, room.data.roomId);

        TitanWWW w = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(w, false));

        // On failure, correcting the local state is left to the server sync and the room's
        // consistency check.
        if (!w.answer.isSuccess)
        {
            SceneController.Instance.StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            room.CheckConsistencyWithServer();
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("Upgrade_Cancel_Button"));
            throw new TitanException("Failed to cancelButton upgradeButton on server " + room.data, w.answer.statusCode);
        }
    }

    /// <summary>
    /// Finish and cancel show while building, or while a built armory researches. Social help shows
    /// only while building. Upgrade and rotate show for anything that isn't a module. Collect shows
    /// for the three producer room types.
    /// </summary>
    public void UpdateButtons()
    {
        if (BuildUi.Instance.WorldInput.Selected == null)
            return;

        RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;

        finishButton.SetActive(!data.buildFinished || (data.roomType == RoomType.ARMORY && data.buildFinished && PlayerDataManager.Instance.CurrentResearchType != null));

        socialHelpButton.SetActive(!data.buildFinished);

        cancelButton.SetActive(!data.buildFinished || (data.roomType == RoomType.ARMORY && data.buildFinished && PlayerDataManager.Instance.CurrentResearchType != null));

        upgradeButton.SetActive(data.buildFinished && !data.roomType.GetCategory().Equals(RoomCategory.MODULE));

        armoryButton.SetActive(data.roomType == RoomType.ARMORY && data.buildFinished && PlayerDataManager.Instance.CurrentResearchType == null);

        techlabButton.SetActive(data.roomType == RoomType.TECH_LAB && data.upgradeLevel > 0);

        rotateButton.SetActive(!data.roomType.GetCategory().Equals(RoomCategory.MODULE));

        // Stardust is offered for a finished module only when its previous stardust expiration is
        // already in the past.
        stardustButton.SetActive(data.roomType.GetCategory().Equals(RoomCategory.MODULE) && data.moduleData != null && data.moduleData.stardustExpirationDate.ToUniversalTime() < TitanTime.TitanUtcNow() && data.buildFinished);
        allianceButton.SetActive(data.roomType == RoomType.ALLIANCE_CENTER && data.buildFinished);
        collectResourcesButton.gameObject.SetActive(data.roomType == RoomType.TITANIUM_FOUNDRY || data.roomType == RoomType.URANIUM_REACTOR || data.roomType == RoomType.TRADE_CENTER);
        heroButton.SetActive(false);
        // Cleared first so a hero from the previous selection doesn't remain after the loop finds
        // none.
        activeHero = null;
        foreach (Hero hero in SceneController.Instance.PlayerShip.GetActiveHeroes())
        {
            if (hero.GetAssignedRoom() != null &&
                hero.GetAssignedRoom() == BuildUi.Instance.WorldInput.Selected.Room)
            {
                heroButton.transform.Find("Mask/Image").GetComponent<Image>().sprite = hero.GetHeroType().GetSmallImage(true);
                heroButton.SetActive(true);
                activeHero = hero;
                break;
            }
        }

        UpdateCollectResoucesButton();

        // This runs last because UpdateFinishCost checks the finish button visibility set above.
        UpdateFinishCost();
    }

    public void ArmoryClicked()
    {
        // The grid is set up before the window is shown.
        ArmoryWindowInstance.SetupGrid();
        CommonUi.Instance.SwitchOverlay(ArmoryWindowInstance.gameObject);
    }

    /// <summary>
    /// Resets the collect button to interactable with its normal look every time. Update grays it
    /// out again on a later frame if resources are below 1.
    /// </summary>
    private void UpdateCollectResoucesButton()
    {
        if (!collectResourcesButton.gameObject.activeSelf)
            return;

        collectResourcesButton.GetComponent<TitanButton>().SetInteractable(true);
        RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;
        foreach (var image in collectResourcesButton.GetComponentsInChildren<Image>(true))
        {
            image.material = null;
        }

        // Set collect icon
        if (data.roomType == RoomType.TRADE_CENTER)
        {
            // A bag holding one unit of a single currency yields that currency's display first,
            // which supplies the icon.
            collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>().sprite = new CurrencyBag { coins = 1 }.GetDisplays().FirstOrDefault().icon;
        }
        else if (data.roomType == RoomType.TITANIUM_FOUNDRY)
        {
            collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>().sprite = new CurrencyBag { titanium = 1 }.GetDisplays().FirstOrDefault().icon;
        }
        else if (data.roomType == RoomType.URANIUM_REACTOR)
        {
            collectResourcesButton.transform.Find("ImageComplete").GetComponent<Image>().sprite = new CurrencyBag { uranium = 1 }.GetDisplays().FirstOrDefault().icon;
        }
    }

    private void UpdateFinishCost()
    {
        if (!finishButton.gameObject.activeSelf)
            return;

        int finishCost = GetFinishCost();
        
        // A cost of 0 shows the localized "free" text instead of the number.
        finishCostText.text = finishCost == 0 ? LocalizationController.instance.Localize("EditRoom_Free") : finishCost.ToString();
    }

    /// <summary>
    /// Reads the selected room. It throws for a finished room unless that room is an armory with
    /// research running.
    /// </summary>
    private static int GetFinishCost()
    {
        Room room = BuildUi.Instance.WorldInput.Selected.Room;

        if (room.data.buildFinished &&
            !(room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null))
        {
            // UpdateButtons hides the finish button for this finished room, so its
            // UpdateFinishCost call returns early instead of coming back here.
            Instance.UpdateButtons();
            throw new TitanException("Trying to get finishButton cost of already finished room.", -1);
        }

        if (room.data.roomType == RoomType.ARMORY && PlayerDataManager.Instance.CurrentResearchType != null)
        {
            ArmoryResearchType type = PlayerDataManager.Instance.CurrentResearchType.Value;
            ArmoryResearchUpgrade[] array = ArmoryManager.GetResearchArmoryData()[type];
            // The target level must be below the array length. For example, with length 5 and
            // current level 4, the target is 5 and this throws.
            int targetlevel = SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[type] + 1;
            if (targetlevel >= array.Length)
                throw new TitanException("Trying to research past max level : " + type + ", target level : " + targetlevel);

            // Elapsed research seconds are rounded to the nearest second; the building path below
            // truncates instead.
            int passed = Mathf.RoundToInt((float)(TitanTime.TitanUtcNow().ToUniversalTime() - PlayerDataManager.Instance.CurrentResearchStartDate.ToUniversalTime()).TotalSeconds);
            return GameSettingsManager.Instance.ConvertSecondsToPremium(PlayerDataManager.Instance.CurrentResearchTime, passed);
        }

        UpgradeValue.RoomProperties properties = RoomPropertiesManager.Instance.GetRoomProperties(room.data.roomType);
        int durationInSeconds = properties.upgradeValues[room.data.upgradeLevel + 1].upgradeTime;
        // Speed-ups count as time already passed. For example, with upgradeTime 3600, 600 s since
        // upgradeDate and 300 speedup, passed is 900, and the call is
        // ConvertSecondsToPremium(3600, 900, true).
        int passedInSeconds = (int)((TitanTime.TitanUtcNow().Subtract(room.data.upgradeDate)).TotalMilliseconds / 1000d) + room.data.speedupInSeconds;
        return GameSettingsManager.Instance.ConvertSecondsToPremium(durationInSeconds, passedInSeconds, true);
    }

    public void InfoClicked()
    {
        CommonUi.Instance.SwitchOverlay(roomInfoPanel.gameObject);
        roomInfoPanel.UpdateValues(BuildUi.Instance.WorldInput.Selected.Room, false);
    }

    public void TechLabClicked()
    {
        CommonUi.Instance.SwitchOverlay(TechLabWindowInstance.gameObject);
    }

    public void AllianceClicked()
    {
        AllianceButtons.Instance.AllianceInfoClicked();
    }

    public void StardustClicked()
    {
        CurrencyBag stardustPrice = new CurrencyBag { stardust = 1 };
        // The bonus factor is shown as a percentage above 1; for example, 1.25 gives (0.25 × 100)
        // = "25%".
        string bonus = ((GameSettingsManager.Instance.GameSettings.moduleSettings.stardustBonusFactor - 1f) * 100).ToString("0") + "%";
        string duration = GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration.FormatAsDurationStatic(2);
        // A player holding one stardust is charged stardust through the stardust listener.
        // Otherwise the dialog is priced in gems from the settings and confirms through the gem
        // listener.
        if (PlayerDataManager.Instance.CanPay(stardustPrice))
        {
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustTitle"), string.Format(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustMessage"), bonus, duration), stardustPrice, null, new ApplyStardustWithStardustConfirmListener(this), CurrencySink.OPEN_STARDUST);
        }
        else
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustTitle"), string.Format(LocalizationController.instance.Localize("ConfirmPremium_ApplyStardustMessage"), bonus, duration), GameSettingsManager.Instance.GameSettings.moduleSettings.stardustGemPrice, stardustPrice, new ApplyStardustConfirmListener(this), CurrencySink.USE_STARDUST);
    }

    public void SocialHelpClicked()
    {
        // Without a Facebook login, the ranking window opens with its login prompt instead.
        if (FacebookManager.Instance.isLoggedIn)
        {
            SocialHelpWindow.Instance.UpdateUI();
            CommonUi.Instance.SwitchOverlay(SocialHelpWindow.Instance.gameObject);
        }
        else // Open login prompt
        {
            MiscButtons.Instance.OpenRankingWindowWithFbLogin();
        }
    }

    /// <summary>
    /// Only sends the request; the caller has already paid, set the expiration and applied the
    /// bonuses. useGems picks which endpoint is called.
    /// </summary>
    private IEnumerator ApplyStardustInternal(bool useGems)
    {
        Room selected = BuildUi.Instance.WorldInput.Selected.Room;
        string urlBase = useGems ? Properties.instance.urls.client.rooms.applyStardustWithGems : Properties.instance.urls.client.rooms.applyStardust;
        string url = string.Format(urlBase, selected.data.roomId);
        TitanWWW w = new TitanWWW(url);
        yield return StartCoroutine(CommunicationUtils.Instance.WaitForRequest(w, false));

        if (!w.answer.isSuccess)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Apply_Stardust"));
            selected.CheckConsistencyWithServer();
            // Waits for the sync to finish so the bonuses and buttons are rebuilt from server
            // data.
            yield return StartCoroutine(PlayerDataManager.Instance.SyncWithServer());
            BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
            UpdateButtons();
        }
    }

    public void ResourceCollected()
    {
        SceneController.Instance.PlayerShip.BuildShip.CollectFrom(BuildUi.Instance.WorldInput.Selected.Room);
    }

    /// <summary>
    /// Sets the expiration to now plus the configured duration before UpdateButtons, so the
    /// stardust button hides because the expiration is now in the future.
    /// </summary>
    public void ApplyStardustWithGemsConfirmed(CurrencyBag cost)
    {
        PlayerDataManager.Instance.PayLocal(cost, CurrencySink.USE_STARDUST);
        RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;
        data.moduleData.stardustExpirationDate = TitanTime.TitanUtcNow() + System.TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration);
        UpdateButtons();
        BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
        StartCoroutine(ApplyStardustInternal(true));
    }


    /// <summary>
    /// Gem-priced path: forwards confirmation to ApplyStardustWithGemsConfirmed.
    /// </summary>
    private class ApplyStardustConfirmListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private EditRoomPanel editRoomPanel;

        public ApplyStardustConfirmListener(EditRoomPanel editRoomPanel)
        {
            this.editRoomPanel = editRoomPanel;
        }

        public void PremiumPaymentCancelled()
        {
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            editRoomPanel.ApplyStardustWithGemsConfirmed(cost);
        }
    }

    /// <summary>
    /// Stardust-priced path: same local steps as the gem path, with bonuses applied before the
    /// button refresh. The request runs on SceneController with useGems false.
    /// </summary>
    private class ApplyStardustWithStardustConfirmListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private EditRoomPanel editRoomPanel;

        public ApplyStardustWithStardustConfirmListener(EditRoomPanel editRoomPanel)
        {
            this.editRoomPanel = editRoomPanel;
        }

        public void PremiumPaymentCancelled()
        {
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost)
        {
            PlayerDataManager.Instance.PayLocal(cost, CurrencySink.USE_STARDUST);
            RoomData data = BuildUi.Instance.WorldInput.Selected.Room.data;
            data.moduleData.stardustExpirationDate = TitanTime.TitanUtcNow() + System.TimeSpan.FromSeconds(GameSettingsManager.Instance.GameSettings.moduleSettings.stardustDuration);
            BuildUi.Instance.WorldInput.Selected.Room.SetModuleBonuses();
            editRoomPanel.UpdateButtons();
            SceneController.Instance.StartCoroutine(editRoomPanel.ApplyStardustInternal(false));
        }
    }
}
