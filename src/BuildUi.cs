/*
 * Drives the build-screen HUD and the pop-up overlays it opens. Init must run first: it stores the
 * static instance and initializes the child world-input component. It also creates each overlay
 * prefab hidden, registers it with CommonUi, and caches the badge and timer texts under the HUD
 * buttons. Until then, most fields are null. SetEnabled shows or hides the HUD with the shared
 * panels and refreshes the badge counts, which are read from PlayerDataManager and game settings.
 * The Show methods fill an overlay's content and then open it through CommonUi.SwitchOverlay.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using ExtensionMethods;
using UnityEngine.Events;

public class BuildUi : MonoBehaviour
{
    public BuildMenu buildMenuPrefab;
    public HeroInfoPanel heroInfoPanelPrefab;
    public ConfirmPremiumPanel confirmPremiumPanelPrefab;
    public NotificationPanel notificationPanelPrefab;
    public UpdateWindow updateWindowPrefab;
    public BusyBuilderPanel busyBuilderPanelPrefab;

    public Material uiGrayscaleMaterial;

    public ChestsRewardWindow chestsRewardWindowPrefab;

    public GameObject ItemImagePrefab;
    public Sprite reverseTimerIcon;
    public Sprite progressFillSprite;
    public Sprite reverseProgressFillSprite;

    public GameObject GeneralDialoguePanelPrefab;

    public LoyaltyCardInfoWindow loyaltyCardInfoWindowPrefab;

    public ChestUIWindow chestUIWindowPrefab;

    private BuildMenu buildMenu;

    private ConfirmPremiumPanel confirmPremiumPanel;
    private NotificationPanel notificationPanel;
    private BusyBuilderPanel busyBuilderPanel;

    private ChestsRewardWindow chestsRewardWindow;

    private GameObject generalDialoguePanelInstance;

    /// <summary>
    /// Set in Init rather than by Unity, so Instance stays null until Init has run.
    /// </summary>
    private static BuildUi instance;
    public static BuildUi Instance { get { return instance; } }

    private BuildWorldInput worldInput;
    public BuildWorldInput WorldInput { get { return worldInput; } }
    private UpdateWindow updateWindow;
    private ChestUIWindow chestUIWindow;

    private GameObject starmapNotification;
    private TextMeshProUGUI starmapNotificationText;
    private TextMeshProUGUI gachaTimerText;
    private TextMeshProUGUI gachaNotificationCountText;
    private GameObject heroNotification;
    private TextMeshProUGUI heroNotificationText;

    public void Init()
    {
        instance = this;

        // Takes the first BuildWorldInput found among the children, including inactive ones. If
        // there is none, indexing the empty array throws.
        worldInput = GetComponentsInChildren<BuildWorldInput>(true)[0];
        worldInput.Init ();

        // Each overlay follows the same steps: instantiate it, hide it, register it with CommonUi,
        // and, where it needs one, call its setup Init. The confirm-premium, notification and
        // busy-builder panels get no Init here; the first two receive theirs from the Show methods
        // with their content.
        buildMenu = GameObject.Instantiate(buildMenuPrefab);
        buildMenu.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(buildMenu.gameObject);
        buildMenu.Init();

        chestsRewardWindow = GameObject.Instantiate (chestsRewardWindowPrefab);
		chestsRewardWindow.gameObject.SetActive(false);
		CommonUi.Instance.AddOverlay(chestsRewardWindow.gameObject);
		chestsRewardWindow.Init();

        confirmPremiumPanel = GameObject.Instantiate(confirmPremiumPanelPrefab);
        confirmPremiumPanel.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(confirmPremiumPanel.gameObject);

        notificationPanel = GameObject.Instantiate(notificationPanelPrefab);
        notificationPanel.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(notificationPanel.gameObject);

        busyBuilderPanel = GameObject.Instantiate(busyBuilderPanelPrefab);
        busyBuilderPanel.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(busyBuilderPanel.gameObject);

        // The hero info and loyalty card windows are not kept in fields. HeroButtonClicked later
        // reaches the hero panel through HeroInfoPanel.Instance.
        HeroInfoPanel heroInfoPanel = GameObject.Instantiate(heroInfoPanelPrefab);
        heroInfoPanel.gameObject.SetActive(false);
        heroInfoPanel.Init();
        CommonUi.Instance.AddOverlay(heroInfoPanel.gameObject);

        LoyaltyCardInfoWindow loyaltyCardInfoWindow = GameObject.Instantiate(loyaltyCardInfoWindowPrefab);
        loyaltyCardInfoWindow.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(loyaltyCardInfoWindow.gameObject);
        loyaltyCardInfoWindow.Init();

        chestUIWindow = GameObject.Instantiate(chestUIWindowPrefab);
        chestUIWindow.gameObject.SetActive(false);
        CommonUi.Instance.AddOverlay(chestUIWindow.gameObject);
        chestUIWindow.Init();

        // These paths must match the HUD's child hierarchy. transform.Find returns null for a
        // missing path, so the following .gameObject or GetComponent access would throw.
        heroNotification = transform.Find("CommanderButton/Notification").gameObject;
        heroNotificationText = transform.Find("CommanderButton/Notification/Text").GetComponent<TextMeshProUGUI>();

        starmapNotification = transform.Find("MapButton/Notification").gameObject;
        // Unlike the hero badge, which uses a fixed "Text" child, this takes the first
        // TextMeshProUGUI anywhere under the badge, inactive ones included.
        starmapNotificationText = transform.Find("MapButton/Notification").GetComponentsInChildren<TextMeshProUGUI>(true)[0];

        gachaTimerText = transform.Find("GachaButton/TimerText").GetComponent<TextMeshProUGUI>();
        gachaNotificationCountText = transform.Find("GachaButton/Notification/Text").GetComponent<TextMeshProUGUI>();
    }

    public void SetEnabled(bool set)
    {
        PlayerAvatar.Instance.gameObject.SetActive(set);
        MiscButtons.Instance.gameObject.SetActive(set);
        AllianceButtons.Instance.gameObject.SetActive(set);
        ResourcesPanel.Instance.gameObject.SetActive(set);
        // Every room's upgrade floater is refreshed both when the HUD is shown and when it is
        // hidden.
        foreach (Room r in SceneController.Instance.PlayerShip.Rooms)
        {
            r.BuildRoom.UpdateUpgradeFloater();
        }
        gameObject.SetActive(set);

        // This tests the component's own enabled flag, not the set argument, so the starmap badge
        // is recounted even on a call that hides the HUD.
        if (enabled) {
            UpdateStarmapNotification ();
        }
        if (set)
        {
            // Pending update messages take precedence over the notification panel, and at most one
            // of the two opens per call. Update messages are held back until the tutorial state
            // reaches SECOND_FIGHT or later.
            if (PlayerDataManager.Instance.UpdateMessages != null &&
                PlayerDataManager.Instance.UpdateMessages.Length > 0 &&
                PlayerDataManager.Instance.TutorialState >= TutorialController.TutorialState.SECOND_FIGHT)
            {
                ShowNextUpdateMessage();
            }
            else if (PlayerDataManager.Instance.SetNotifications)
            {
                ShowNotificationPanel();   
            }
            UpdateHeroNotification();
            UpdateGachaNotification();
        }
        // Runs for both true and false, after the HUD's own state has changed.
        MiscButtons.Instance.UpdateButtons();
    }

    public void BuildMenuButtonClicked()
    {
        buildMenu.Open();
    }

    private static void SwitchOverlay(GameObject go)
    {
        if (go.activeSelf)
        {
            go.SetActive(false);
        }
        else
        {
            go.SetActive(true);
        }
    }

    public void UpdateRoomInfoText()
    {
        worldInput.UpdateRoomInfoText();
    }

    public void StarmapButtonClicked()
    {
        // Leaving for the starmap is refused while a room is being placed or dragged. Both cases
        // show the same localized message and return.
        if (worldInput.BuildRoomMode)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Finish_Room"));
            return;
        }
        if (worldInput.IsDraggingRoom)
        {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Finish_Room"));
            return;
        }
        SceneController.Instance.SwitchToStarmapScene(false);
    }

    void OnDisable()
    {
        // Hiding the HUD through SetEnabled(false) deactivates this object, which triggers this
        // and clears the world selection.
        worldInput.Deselect();
    }

    public void ShowNotificationPanel()
    {
        // The panel is queued with CommonUi instead of opened directly.
        CommonUi.Instance.QueueAutoPopupOverlay(notificationPanel.gameObject);
    }

    public void ShowNextUpdateMessage()
    {
        // The update window is created on the first call and reused afterwards. UpdateUI refreshes
        // its content on every call before it is opened.
        if (updateWindow == null)
        {
            updateWindow = GameObject.Instantiate(updateWindowPrefab);
            CommonUi.Instance.AddOverlay(updateWindow.gameObject);
            updateWindow.gameObject.SetActive(false);
            updateWindow.Init();
        }
        updateWindow.UpdateUI();
        CommonUi.Instance.SwitchOverlay(updateWindow.gameObject, true);
    }
    public void GachaButtonClicked()
    {
        SceneController.Instance.SwitchToGachaScene();
    }

    /// <summary>
    /// Counts up to five gacha options that can be used now and shows that count on the badge. When
    /// nothing is available, the timer shows the nearer free roll instead.
    /// </summary>
    public void UpdateGachaNotification()
    {
        int notificationCount = 0;
        int secondsUntilNextFreeNormalGachaRoll = PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll();
        int secondsUntilFreePremiumGachaRoll = PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll();

        // A free roll is only counted once its seconds value is negative. At exactly 0, it is not
        // yet counted and the timer shows 0.
        if (secondsUntilNextFreeNormalGachaRoll < 0 || PlayerDataManager.Instance.CurrencyBag.normalGachaTicket > 0)
        {
            notificationCount++;
        }
        
        if (secondsUntilFreePremiumGachaRoll < 0 || PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket > 0)
        {
            notificationCount++;
        }

        // The event ticket counts only if the event gacha is enabled, map and multi-expedition
        // state exist, and an event expedition is returned. That expedition's availableAt,
        // converted to UTC, must also be no later than TitanTime.TitanUtcNow.
        if (PlayerDataManager.Instance.CurrencyBag.eventGachaTicket > 0 &&
            GameSettingsManager.Instance.GameSettings.gacha.eventEnabled &&
            PlayerDataManager.Instance.MapState != null && PlayerDataManager.Instance.MapState.multiExpeditionState != null &&
            GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha() != null &&
            GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha().eventExpeditionSettings.availableAt.ToUniversalTime() <= TitanTime.TitanUtcNow() )
        {
            notificationCount++;
        }

        if (PlayerDataManager.Instance.CurrencyBag.gachaShard4 >= GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost)
        {
            notificationCount++;
        }
        if (PlayerDataManager.Instance.CurrencyBag.gachaShard5 >= GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost)
        {
            notificationCount++;
        }

        // The count text's parent is the badge object, so the whole badge hides at zero. The text
        // is still written either way.
        gachaNotificationCountText.transform.parent.gameObject.SetActive(notificationCount > 0);
        gachaNotificationCountText.text = notificationCount.ToString();

        gachaTimerText.gameObject.SetActive(false);

        if (notificationCount == 0)
        {
            // Picks the smaller of the two countdowns. For example, with normal at 3600 and
            // premium at 7200 and nothing counted, the timer shows 3600 formatted as a duration.
            int timerSeconds = secondsUntilNextFreeNormalGachaRoll < secondsUntilFreePremiumGachaRoll
                ? secondsUntilNextFreeNormalGachaRoll
                : secondsUntilFreePremiumGachaRoll;
            gachaTimerText.text = timerSeconds.FormatAsDurationDynamic();
            gachaTimerText.gameObject.SetActive(true);
        }
    }

    public bool IsConfirmPremiumPanelOpen()
    {
        return confirmPremiumPanel.gameObject.activeSelf;
    }

    /// <summary>
    /// Works on a new bag built from toPayIn. The premium conversion is requested before Remove is
    /// applied to that bag, and Remove then subtracts the player's current currency bag. The panel
    /// receives only the gems of the converted cost, together with the bag after Remove.
    /// </summary>
    public void ShowConfirmPremiumPanelMissingResources(CurrencyBag toPayIn, ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        CurrencyBag missing = new CurrencyBag(toPayIn);
        CurrencyBag premiumCost = PlayerDataManager.Instance.CurrencyBag.ConvertMissingToPremium(missing, sink);
        missing.Remove(PlayerDataManager.Instance.CurrencyBag );

        confirmPremiumPanel.Init(LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesTitle"),
                LocalizationController.instance.Localize("ConfirmPremium_InsufficientResourcesMessage"),
                new CurrencyBag { gems = premiumCost.gems }, missing, listener, sink);

        CommonUi.Instance.SwitchOverlay(confirmPremiumPanel.gameObject, true);
    }

    public void ShowConfirmPremiumPanel(string title, string message, int gemAmount, CurrencyBag missing, ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        // Wraps a plain gem count in a bag whose only set field is gems, then uses the general
        // overload.
        ShowConfirmPremiumPanel(title, message, new CurrencyBag { gems = gemAmount }, missing, listener, sink);
    }

    public void ShowConfirmPremiumPanel(string title, string message, CurrencyBag premiumCost, CurrencyBag missing,
            ConfirmPremiumPanel.IConfirmPremiumListener listener, CurrencySink sink)
    {
        confirmPremiumPanel.Init(title, message, premiumCost, missing, listener, sink);
        CommonUi.Instance.SwitchOverlay(confirmPremiumPanel.gameObject, true);
    }

    public void ShowConfirmPremiumPanel(string title, string message, CurrencyBag premiumCost, CurrencyBag missing,
            CurrencySink sink, UnityAction<bool, CurrencyBag> premiumConfirmationFinished)
    {
        // Adapts a callback into the listener interface the panel expects, via
        // ConfirmPremiumListener.
        ShowConfirmPremiumPanel(title, message, premiumCost, missing, new ConfirmPremiumListener(premiumConfirmationFinished), sink);
    }

    public void ShowBusyBuilderPanel(string title, string message, int amount, int bCost,
        BusyBuilderPanel.IConfirmNewBuilderListener listener,
        string origin)
    {
        busyBuilderPanel.Init (title, message, amount, bCost, listener, origin);
        CommonUi.Instance.SwitchOverlay(busyBuilderPanel.gameObject, true);
    }

    /// <summary>
    /// Maps the panel's two outcomes onto one callback: a confirmation gives (true, cost) and a
    /// cancellation gives (false, null). A null callback makes both outcomes do nothing.
    /// </summary>
    private class ConfirmPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        readonly UnityAction<bool, CurrencyBag> callback;
        public ConfirmPremiumListener(UnityAction<bool, CurrencyBag> premiumConfirmationFinished)
        {
            callback = premiumConfirmationFinished;
        }

        public void PremiumPaymentConfirmed(CurrencyBag premiumCost)
        {
            if (callback != null)
                callback(true, premiumCost);
        }

        public void PremiumPaymentCancelled()
        {
            if (callback != null)
                callback(false, null);
        }
    }

    public void UpdateStarmapNotification()
    {
        int locationsToClaim = PlayerDataManager.Instance.CountReconqueredLocations();
        // The badge hides when no reconquered locations are waiting, but its text is updated
        // either way.
        starmapNotification.SetActive(locationsToClaim > 0);
        starmapNotificationText.text = locationsToClaim.ToString();
    }

    public void UpdateHeroNotification()
    {
        int newlyWonHeroIdsCount = PlayerDataManager.Instance.newlyWonHeroIds.Count;
        heroNotification.SetActive(newlyWonHeroIdsCount > 0);
        heroNotificationText.text = newlyWonHeroIdsCount.ToString();
    }

    public void HeroButtonClicked()
    {
        StartCoroutine(heroButtonClickedInternal());
    }

    private IEnumerator heroButtonClickedInternal()
    {
        // If the hero line is not loaded yet, a loading wheel shows while the coroutine polls
        // every 0.1 seconds. Once loaded, the hero info panel opens on the INFO tab for the first
        // hero in the inventory.
        if (!HeroSelectionLine.Instance.Loaded)
        {
            CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
            while (!HeroSelectionLine.Instance.Loaded)
            {
                yield return new WaitForSeconds(0.1f);
            }
            CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, false);
        }
        HeroInfoPanel.Instance.Open(HeroSelectionLine.Instance.HeroInventory[0], HeroInfoPanel.HeroInfoPanelTab.INFO);
    }

    public void ShowGeneralDialoguePanel(string title, string message, string button, UnityAction callback)
    {
        // Created and registered on the first call and reused afterwards. Its children must be
        // named Title, Text, Button and Button/Text for the lookups below.
        if (generalDialoguePanelInstance == null)
        {
            generalDialoguePanelInstance = GameObject.Instantiate(GeneralDialoguePanelPrefab);
            CommonUi.Instance.AddOverlay(generalDialoguePanelInstance);
        }

        generalDialoguePanelInstance.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = title;
        generalDialoguePanelInstance.transform.Find("Text").GetComponent<TextMeshProUGUI>().text = message;
        generalDialoguePanelInstance.transform.Find("Button/Text").GetComponent<TextMeshProUGUI>().text = button;
        TitanButton titanButton = generalDialoguePanelInstance.transform.Find("Button").GetComponent<TitanButton>();
        // Clearing first makes the reused button run only this call's callback, not those added by
        // earlier calls.
        titanButton.onClick.RemoveAllListeners();
        titanButton.onClick.AddListener(callback);

        CommonUi.Instance.SwitchOverlay(generalDialoguePanelInstance, true);
    }
}
