/*
 * Builds and runs the shared UI canvas as a singleton. It instantiates every scene UI and popup
 * window from prefabs, places them under itself, and enables only the UI that matches the current
 * scene. Overlays sit under OverlayContainer and are tracked in allOverlays, so opening one closes
 * the rest, and the fade backdrop follows the open overlay. Queued popups are shown one at a time
 * by Update whenever nothing else is open. Special offers, the loyalty card and the rating flow
 * are chosen in coroutines that poll until their data is ready. Awake must run before Init, and
 * Init before any overlay, scene or floater call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CommonUi : MonoBehaviour
{
	public Color floatingTextCriticalDamgeColor;
	public Color floatingTextOverchargeGlowColor;
	/// <summary>
	/// These prefabs are instantiated at runtime, in SetupHierarchy, in Init or on first use, and
	/// are not expected to already be in the scene.
	/// </summary>
	public BuildUi buildUiPrefab;
	public FightUi fightUiPrefab;
	public MiscButtons miscButtonsPrefab;
	public AllianceButtons allianceButtonsPrefab;
	public GameObject nameEntryWindowPrefab;
	public PlayerAvatar playerAvatarPrefab;
	public PremiumShopMenu premiumShopPrefab;
	public ResourcesPanel resourcesPanelPrefab;
	public ScoutUi scoutUiPrefab;
	public ExpeditionUi expeditionUiPrefab;
	public StarmapUi starmapUiPrefab;
	public GachaUi gachaUiPrefab;
	public AllianceWarUi allianceWarPrefab;
	public Transform worldFloaterContainer;
	public Transform worldFloaterOverlayContainer;
	public GameObject floatingTextEffectPrefab;
	public GameObject feedbackWindowPrefab;
	public Tooltip tooltipPrefab;
	public GameObject videoAdPanelPrefab;
	public GameObject loadingAnimationPrefab;
	public SpecialOfferWindow specialOfferWindowPrefab;
	public ConfirmWindow confirmWindowPrefab;
	public RefillEnergyWindow RefillEnergyWindowPrefab;
	public SpecialOfferPackWindow specialOfferPackWindowPrefab;
	public SpecialOfferPackWindow specialOffer6PackWindowPrefab;
	public AttackFloater attackFloaterPrefab;
	public HeroSelectionLine HeroSelectionLinePrefab;
	public RulesWindow rulesWindowPrefab;
	public ConfirmOverridePlayerPopup confirmOverridePlayerPopupPrefab;
	public SocialHelpWindow socialHelpWindowPrefab;

	public Camera UiCamera;

	/// <summary>
	/// The shop-offer key is only a prefix: offer.titanId is appended to it, so each offer gets its
	/// own seen flag.
	/// </summary>
	public static string PLAYER_PREFS_KEY_RATE_APP_WINDOW_SEEN = "PLAYER_PREFS_KEY_RATE_APP_WINDOW_SEEN";
	public static string PLAYER_PREFS_KEY_SHOP_OFFER_SEEN = "PLAYER_PREFS_KEY_SHOP_OFFER_SEEN";
	/// <summary>
	/// Every GameObject treated as an overlay. It drives CloseAllOverlays and IsOverlayOpen;
	/// AddOverlay adds to it without duplicates.
	/// </summary>
	List<GameObject> allOverlays;

	BuildUi buildUi;
	AudioSource buttonSound;
	Scene currentScene;
	FightUi fightUi;
	PlayerAvatar playerAvatar;
	PremiumShopMenu premiumShopMenu;
	ResourcesPanel resourcesPanel;
	ScoutUi scoutUi;
	StarmapUi starmapUi;
	ExpeditionUi expeditionUi;
	GachaUi gachaUi;
	AllianceWarUi allianceWarUi;
	Transform uiFloaterContainer;

	/// <summary>
	/// Dirty flags. The Add*Floater methods set them to false and SortFloaters sets them back to
	/// true.
	/// </summary>
	bool uiFloatersSorted = true;
	bool worldFloatersSorted = true;
	bool worldFloatersOverlaySorted = true;

	public GameObject overlayFadeOut;
	public AudioSource rewardSource;

	public static CommonUi Instance { get; private set; }
	public Transform OverlayContainer { get; private set; }
	public MiscButtons MiscButtons { get; private set; }
	public AllianceButtons AllianceButtons { get; private set; }

	/// <summary>
	/// Looks up children by name, so the canvas prefab needs children called OverlayContainer and
	/// OverlayFadeOut. The list is created here so AddOverlay calls made during SetupHierarchy have
	/// somewhere to go.
	/// </summary>
	internal void Awake()
	{
		Instance = this;
		OverlayContainer = transform.Find("OverlayContainer");
		overlayFadeOut = transform.Find("OverlayFadeOut").gameObject;
		buttonSound = gameObject.GetComponent<AudioSource>();
		allOverlays = new List<GameObject>();
	}

	public void Init()
	{
		SetupHierarchy();
		// The list is rebuilt from the container's children after SetupHierarchy. Overlays
		// AddOverlay already parented there, such as the social help window, are kept.
		allOverlays = new List<GameObject>();
		foreach (Transform tr in OverlayContainer.transform)
		{
			allOverlays.Add(tr.gameObject);
		}

		// Each UI's own Init runs only after all of them have been instantiated, so one UI can
		// find another during its Init.
		buildUi.Init();
		fightUi.Init();
		starmapUi.Init();
		scoutUi.Init();
		expeditionUi.Init();
		allianceWarUi.Init();
		gachaUi.Init();
		resourcesPanel.Init();
		playerAvatar.Init();
		MiscButtons.Init();
		premiumShopMenu.Init();
		AllianceButtons.Init();

		// Registering the shop as an overlay makes it close whenever another overlay opens.
		AddOverlay(premiumShopMenu.gameObject);

		// It is parented under the container but not added to allOverlays, so CloseAllOverlays
		// never hides it.
		HeroSelectionLine.Instance.transform.SetParent(OverlayContainer);
		ResourcesPanel.Instance.AddGemMeterInfoPanel();
		global::MiscButtons.Instance.AddGemMeterDetail();
		ConfirmWindow confirmWindow = Instantiate(confirmWindowPrefab);
		AddOverlay(confirmWindow.gameObject);
		confirmWindow.gameObject.SetActive(false);

		// This window is left active here. The CloseAllOverlays call at the end of Init hides it
		// with the others.
		SpecialOfferWindow specialOfferWindow = Instantiate(specialOfferWindowPrefab);
		specialOfferWindow.Init();
		AddOverlay(specialOfferWindow.gameObject);

		RefillEnergyWindow refillEnergyWindow = Instantiate(RefillEnergyWindowPrefab);
		refillEnergyWindow.Init();
		AddOverlay(refillEnergyWindow.gameObject);
		refillEnergyWindow.gameObject.SetActive(false);

		// The loading animation is the one overlay CloseAllOverlays skips; it is shown and hidden
		// only through ToggleServerRequestLoadingWheel.
		loadingAnimation = Instantiate(loadingAnimationPrefab);
		AddOverlay(loadingAnimation);
		loadingAnimation.SetActive(false);

		uiFloaterContainer = transform.Find("FloaterContainer");

		// The true argument includes inactive children, so sliders inside hidden windows get their
		// fill rect reset too.
		Slider[] sliders = Instance.transform.GetComponentsInChildren<Slider>(true);

		for (int i = 0; i < sliders.Length; i++)
		{
			sliders[i].fillRect.anchoredPosition = Vector2.zero;
		}

		ObjectPoolManager.Instance.PreloadPool(floatingTextEffectPrefab, 10, true);

		// The tooltip goes straight under the canvas rather than into the overlays, so closing
		// overlays leaves it alone.
		var tooltip = Instantiate(tooltipPrefab);
		tooltip.gameObject.SetActive(false);
		tooltip.transform.SetParent(this.transform, false);

		UiCamera = GetComponent<Canvas>().worldCamera;
		CloseAllOverlays();
	}

	/// <summary>
	/// Shows at most one popup, in this priority order: a new shop offer that is still running and
	/// unseen, then the player's main special offer, then the loyalty card. forceMainOffer skips
	/// the shop-offer check.
	/// </summary>
	public void DisplayNewSpecialOffer( bool forceMainOffer = false, bool queueAutoPopWindow = false )
	{
		StartCoroutine(displayNewSpecialOfferIntneral( forceMainOffer, queueAutoPopWindow) );
	}

	private IEnumerator displayNewSpecialOfferIntneral(bool forceMainOffer, bool queueAutoPopWindow)
	{
		bool showNewShopOffer = false;
		SpecialOffer shopOffer = null;
		if( !forceMainOffer)
		{
			// Polls every 0.2 s with no time limit until the shop has loaded its offers.
			while( PremiumShopMenu.Instance.specialOffers == null)
			{
				yield return new WaitForSeconds(0.2f);
			}
			foreach( SpecialOffer offer in PremiumShopMenu.Instance.specialOffers)
			{
				// An offer qualifies while its UTC start plus its duration in seconds is still in
				// the future. For example, a start of 10:00 with a duration of 3600 runs until
				// 11:00. It is marked seen right away, even if the tutorial check further down
				// ends up suppressing it.
				if( offer.newShopOffer && offer.startDate.ToUniversalTime() + TimeSpan.FromSeconds( offer.duration) > TitanTime.TitanUtcNow() && PlayerPrefs.GetInt( PLAYER_PREFS_KEY_SHOP_OFFER_SEEN + offer.titanId, 0) == 0)
				{
					showNewShopOffer = true;
					shopOffer = offer;
					PlayerPrefs.SetInt( PLAYER_PREFS_KEY_SHOP_OFFER_SEEN + offer.titanId, 1);
					PlayerPrefs.Save();
					break;
				}
			}
		}

		bool showMainSpecialOffer = !showNewShopOffer && (PlayerDataManager.Instance.SpecialOffer != null);

		// The loyalty card is only considered when there is no main offer, the settings contain at
		// least one card, and the player has no current card.
		bool showLoyaltyCard = !showMainSpecialOffer && GameSettingsManager.Instance.GameSettings.loyaltyCardSettings != null && GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Count > 0 && PlayerDataManager.Instance.CurrentLoyaltyCard == null;
		string loyaltyCardTitanId = null;
		if( showLoyaltyCard)
		{
			showLoyaltyCard = false;	// Will be enabled below, if all conditions are met.
			// Only the first key in the dictionary's enumeration order is used.
			foreach( string s in GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Keys)
			{
				loyaltyCardTitanId = s;
				break; // We only consider one LC per version!
			}
			GameSettings.LoyaltyCardParameter param = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[loyaltyCardTitanId];
			// Days on which the popup was already shown are stored as one comma-separated string
			// of day counts.
			string[] seenPopups = PlayerPrefs.GetString( "PLAYER_PREFS_LOYALTY_CARD_POPUP_SEEN_AT", String.Empty).Split(',');
			int daysSincePlayerCreation = (int) TitanTime.TitanUtcNow().Subtract( PlayerDataManager.Instance.CreationDate).TotalDays;
			if( !seenPopups.Contains<string>( daysSincePlayerCreation.ToString()) && param.popupDays.Length > 0)
			{
				int dayZeroAbsolute = 0;
				int dayZero = 0; // index within "popupDays"
				// popupDays holds gaps between popups, and its last entry repeats. With {3,4}, the
				// popup days are 3, 7, 11, 15… On day 7 the total goes 3, then 7, which matches.
				// On day 8 it goes 3, 7, 11 and stops without a match. On day 0 the loop does not
				// run. The counter caps it at 100 steps.
				for( int safetyNet = 0; daysSincePlayerCreation > dayZeroAbsolute && safetyNet < 100; safetyNet++)
				{
					dayZeroAbsolute += param.popupDays[dayZero]; // add the days of first "when" to the first absolute.
					if( daysSincePlayerCreation == dayZeroAbsolute)
					{
						showLoyaltyCard = true;
						string oldValue = PlayerPrefs.GetString( "PLAYER_PREFS_LOYALTY_CARD_POPUP_SEEN_AT", String.Empty);
						string newValue = oldValue + (seenPopups.Length > 0? ",": string.Empty) + daysSincePlayerCreation.ToString();
						PlayerPrefs.SetString( "PLAYER_PREFS_LOYALTY_CARD_POPUP_SEEN_AT", newValue);
						break;
					}
					if( param.popupDays.Length > dayZero + 1)
						dayZero++;
				}
			}
		}

		// While a tutorial is running, no popup is shown at all.
		if( TutorialController.Instance != null || (showNewShopOffer == false && showMainSpecialOffer == false && showLoyaltyCard == false))
			yield break;

		if( showNewShopOffer)
		{
			StartCoroutine( initSpecialOfferWindowInternal( shopOffer, queueAutoPopWindow));
		}
		else if( showMainSpecialOffer)
		{
			StartCoroutine( initSpecialOfferWindowInternal( PlayerDataManager.Instance.SpecialOffer, queueAutoPopWindow));
		}
		else if( showLoyaltyCard)
		{
			Analytics.SpecialOfferAppears( loyaltyCardTitanId);
			LoyaltyCardInfoWindow.Instance.Show( loyaltyCardTitanId, queueAutoPopWindow == false, false);
		}
	}

	/// <summary>
	/// True once every queued popup has been shown and no overlay or dialog is open.
	/// </summary>
	public bool AutoPopDone()
	{
		return autoPopupQueue.Count == 0 && !IsOverlayOpen();
	}

	/// <summary>
	/// If the offer has a store product, waits in 0.3 s steps until that purchase is loaded with a
	/// price above zero. It gives up waiting if purchasing becomes unavailable. Offers with no
	/// product skip the wait.
	/// </summary>
	private IEnumerator initSpecialOfferWindowInternal(SpecialOffer offer, bool queueAutoPopWindow)
	{
		if (GameSettingsManager.Instance.GameSettings.store.GetProductIds().ContainsKey(offer.titanId))
		{
			string productId = GameSettingsManager.Instance.GameSettings.store.GetProductIds()[offer.titanId];
			InAppPurchase iap = null;
			while (iap == null && IapController.Instance.PurchasingAvailable)
			{
				if (PlayerDataManager.Instance.availableInAppPurchases.ContainsKey(productId) && PlayerDataManager.Instance.availableInAppPurchases[productId].priceInMinorUnits > 0)
				{
					iap = PlayerDataManager.Instance.availableInAppPurchases[productId];
				}
				else
				{
					yield return new WaitForSeconds(0.3f);
				}
			}
		}
		ResourcesPanel.Instance.SetupSpecialOfferTimer();

     GameObject soWindow;
		// PACK, DISCOUNT and NON_MONEY_PACK reuse the window created in Init. The two pack windows
		// are created on first use and then reused. Any other category throws.
		switch (offer.offerCategory)
		{
			case OfferCategory.PACK:
			case OfferCategory.DISCOUNT:
			case OfferCategory.NON_MONEY_PACK:
			SpecialOfferWindow.Instance.UpdateUI(offer, false);
			soWindow = SpecialOfferWindow.Instance.gameObject;
			break;
			case OfferCategory.PACK_LARGE:
			if (specialOffer6PackWindow == null)
			{
				specialOffer6PackWindow = Instantiate(specialOffer6PackWindowPrefab);
				AddOverlay(specialOffer6PackWindow.gameObject);
			}
			specialOffer6PackWindow.Init(queueAutoPopWindow, false);
			soWindow = specialOffer6PackWindow.gameObject;
			break;
			case OfferCategory.PACK_SMALL:
			if (specialOfferPackWindow == null)
			{
				specialOfferPackWindow = Instantiate(specialOfferPackWindowPrefab);
				AddOverlay(specialOfferPackWindow.gameObject);
			}
			soWindow = specialOfferPackWindow.gameObject;
			specialOfferPackWindow.Init(queueAutoPopWindow, false);
			break;
			default:
			throw new TitanException("Unknown Special Offer Category " + offer.offerCategory, -1);
		}

		// A queued window waits in line for Update. Otherwise it opens now and closes every other
		// overlay.
		if (queueAutoPopWindow)
		{
			QueueAutoPopupOverlay(soWindow);
		}
		else
		{
			// admin force open should not queue other messages
			SwitchOverlay(soWindow);
		}

		Analytics.SpecialOfferAppears(offer.titanId);
	}

	/// <summary>
	/// Does nothing when the wheel is already in the requested state. Because SwitchOverlay
	/// toggles, turning the wheel on also closes other overlays.
	/// </summary>
	public void ToggleServerRequestLoadingWheel(bool toggle = true, bool showFade = true, bool purchaseInProgress = false)
	{
		if( toggle != loadingAnimation.activeSelf)
		{
			loadingAnimation.transform.Find("Tooltip/Text").GetComponent<TMPro.TextMeshProUGUI>().text = LocalizationController.instance.Localize( purchaseInProgress? "LoadingText_Purchase" : "LoadingText_Connection");
			SwitchOverlay(loadingAnimation, showFade);
		}
	}
	
	public void ShowPlayerOverridePopup( string message, Action UseExisitingPlayerCallback, Action UseCurrentPlayerCallback, Action CancelCallback)
	{
		// The popup is created once and reused on later calls through its Instance.
		ConfirmOverridePlayerPopup popup = ConfirmOverridePlayerPopup.Instance;
		if (popup == null)
		{
			popup = Instantiate(confirmOverridePlayerPopupPrefab);
			popup.Init();
			popup.gameObject.SetActive(false);
			AddOverlay(popup.gameObject);
		}

		popup.UpdateUI( message, UseExisitingPlayerCallback, UseCurrentPlayerCallback, CancelCallback);
		SwitchOverlay(popup.gameObject);
	}

	public void ShowAreYouEnjoyingExperienceWindow(bool waitUntilBuildSceneIsLoaded)
	{
		StartCoroutine(ShowAreYouEnjoyingExperienceWindowInternal(waitUntilBuildSceneIsLoaded));
	}

	private IEnumerator ShowAreYouEnjoyingExperienceWindowInternal(bool waitUntilBuildSceneIsLoaded)
	{
		// When asked to wait, polls every 0.2 s until the starmap scene is current, loaded and not
		// loading.
		while (waitUntilBuildSceneIsLoaded && (SceneController.Instance.CurrentScene != Scene.STARMAP || !SceneController.Instance.Loaded || SceneController.Instance.LoadingScene))
		{
			yield return new WaitForSeconds(0.2f);
		}

		ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Rating_Flow_Enjoying_Title"), LocalizationController.instance.Localize("Rating_Flow_Enjoying"), playerEnjoyingExperience, playerNotEnjoyingExperience, overrideButtonsToYesNo: true);
		PlayerPrefs.SetString(PLAYER_PREFS_KEY_RATE_APP_WINDOW_SEEN, "true");
	}

	/// <summary>
	/// Rating flow: "yes" leads to the rate-us prompt, "no" leads to the feedback prompt. Declining
	/// either one closes all overlays.
	/// </summary>
	private void playerEnjoyingExperience()
	{
		ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Rating_Flow_RateUs_Title"), LocalizationController.instance.Localize("Rating_Flow_RateUs"), playerWantedToRate, playerDidNotWantToRate, overrideButtonsToYesNo: true);
	}

	private void playerNotEnjoyingExperience()
	{
		ConfirmWindow.Instance.Pop(LocalizationController.instance.Localize("Rating_Flow_Feedback_Title"), LocalizationController.instance.Localize("Rating_Flow_Feedback"), playerWantedToGiveFeedback, playerDidNotWantToGiveFeedback, overrideButtonsToYesNo: true);
	}

	private void playerWantedToRate()
	{
		// Opens the app's store listing, then closes all overlays.
		Application.OpenURL("market://details?id=com.example.starsquad");
		CloseAllOverlays();
	}

	private void playerDidNotWantToRate()
	{
		CloseAllOverlays();
	}

	private void playerWantedToGiveFeedback()
	{
		ShowFeedbackWindow();
	}

	private void playerDidNotWantToGiveFeedback()
	{
		CloseAllOverlays();
	}

	/// <summary>
	/// Makes a new feedback window on every call. It is queued, hidden, rather than opened at once,
	/// so it shows after the overlay currently open closes.
	/// </summary>
	public void ShowFeedbackWindow()
	{
		GameObject feedbackWindow = GameObject.Instantiate(feedbackWindowPrefab);
		feedbackWindow.GetComponent<FeedbackWindow>().Init();
		feedbackWindow.gameObject.SetActive(false);
		QueueAutoPopupOverlay(feedbackWindow);
	}

	private List<GameObject> autoPopupQueue = new List<GameObject>();

	/// <summary>
	/// A countdown that only runs while something is queued and nothing is open. It is not reset
	/// when an overlay opens partway through, so any leftover time carries over.
	/// </summary>
	float nextAutoPopupDelay = 1f;

	internal void Update()
	{
		// open queued ovexrlays, if no other oberlay is opened
		if (autoPopupQueue.Count > 0 && !IsOverlayOpen())
		{
			nextAutoPopupDelay -= Time.deltaTime;

			if (nextAutoPopupDelay <= 0)
			{
				nextAutoPopupDelay = 1f;
				// The queued window is inactive, so SwitchOverlay closes all others and opens it.
				// It is then removed from the front of the queue, so popups open in first-in,
				// first-out order.
				SwitchOverlay(autoPopupQueue[0]);
				autoPopupQueue.RemoveAt(0);
			}
		}
	}

	/// <summary>
	/// Takes a pooled text and places it in the world overlay container, which marks that container
	/// for re-sorting.
	/// </summary>
	public GameObject MakeFloatingText(Vector3 worldPosition, string text, Color color, Vector3 speed, int fontSize, bool critical = false, bool isHpChanged = false, Color? glowColor = null)
	{
		var floatingText = ObjectPoolManager.Instance.Get(floatingTextEffectPrefab).GetComponent<FloatingTextEffect>();
		CommonUi.Instance.AddWorldFloaterOverlay(floatingText.gameObject);
		floatingText.transform.position = worldPosition;
		floatingText.transform.localRotation = Quaternion.identity;
		floatingText.Init(text, speed, fontSize, color, critical, isHpChanged, glowColor);
		return floatingText.gameObject;
	}

	public GameObject ShowNameEntryWindow()
	{
		// The dialog is hidden first so it does not sit alongside the name entry window, which
		// then opens as the only overlay.
		DialogController.Instance.gameObject.SetActive(false);

		GameObject go = Instantiate(nameEntryWindowPrefab);
		go.SetActive(false);
		AddOverlay(go);
		SwitchOverlay(go);

		return go;
	}

	void SetupHierarchy()
	{
		buildUi = SetupUiElement(buildUiPrefab);
		fightUi = SetupUiElement(fightUiPrefab);
		starmapUi = SetupUiElement(starmapUiPrefab);
		scoutUi = SetupUiElement(scoutUiPrefab);
		expeditionUi = SetupUiElement(expeditionUiPrefab);
		allianceWarUi = SetupUiElement(allianceWarPrefab);
		gachaUi = SetupUiElement(gachaUiPrefab);
		MiscButtons = SetupUiElement(miscButtonsPrefab);
		AllianceButtons = SetupUiElement(allianceButtonsPrefab);
		resourcesPanel = SetupUiElement(resourcesPanelPrefab);
		playerAvatar = SetupUiElement(playerAvatarPrefab);
		premiumShopMenu = SetupUiElement(premiumShopPrefab);
		SetupUiElement(attackFloaterPrefab);
		SetupUiElement(HeroSelectionLinePrefab);

		SocialHelpWindow socialHelpWindow = Instantiate(socialHelpWindowPrefab);
		socialHelpWindow.gameObject.SetActive(false);
		AddOverlay(socialHelpWindow.gameObject);

		// Later siblings draw on top. The final order, bottom to top, is the scene UIs, fade,
		// gacha UI, overlays, loading screen, dialog, then messages.
		overlayFadeOut.transform.SetAsLastSibling();
		gachaUi.transform.SetAsLastSibling();
		OverlayContainer.transform.SetAsLastSibling(); 

		transform.Find("LoadingScreen").SetAsLastSibling();
		transform.Find("Dialog").SetAsLastSibling();
		transform.Find("Messages").SetAsLastSibling();
	}

	/// <summary>
	/// Instances start inactive. Passing false keeps the prefab's local layout instead of its world
	/// position.
	/// </summary>
	T SetupUiElement<T>(T prefab) where T : MonoBehaviour
	{
		T uiElement = Instantiate(prefab);
		uiElement.gameObject.SetActive(false);
		uiElement.transform.SetParent(this.transform, false);
		return uiElement;
	}

	/// <summary>
	/// Acts as a toggle. Calling it on an open overlay closes it and hides the fade. Calling it on
	/// a closed one closes the others first, then opens it with the fade unless showFade is false.
	/// </summary>
	public void SwitchOverlay(GameObject go, bool showFade = true)
	{
		if (go.activeSelf)
		{
			go.SetActive(false);
		}
		else
		{
			CloseAllOverlays();
			go.SetActive(true);
		}

		overlayFadeOut.SetActive(showFade && go.activeSelf);
	}

	/// <summary>
	/// The window is parented and registered now but shown later by Update. It must be inactive, or
	/// IsOverlayOpen will report it as open and the queue will stall.
	/// </summary>
	public void QueueAutoPopupOverlay(GameObject go)
	{
		Debug.Log(System.DateTime.Now + " Queue popup window: " + go.name);
		AddOverlay(go);
		autoPopupQueue.Add(go);
	}

	/// <summary>
	/// The fade is cleared only when no dialog is showing. If the loading animation is visible, it
	/// is left open and the fade is kept.
	/// </summary>
	public void CloseAllOverlays()
	{
		bool fadeNeeded = false;

		if (!DialogController.Instance.gameObject.activeSelf)
		{
			overlayFadeOut.SetActive(false);
		}
		
		foreach (GameObject overlay in allOverlays)
		{
			if (overlay != loadingAnimation)
			{
				overlay.SetActive(false);
			} else if( loadingAnimation.activeSelf) {
				fadeNeeded = true;
			}
		}

		if( fadeNeeded) {
			overlayFadeOut.SetActive(true);
		}
	}

	/// <summary>
	/// An open dialog counts as an open overlay, and so does the loading animation.
	/// </summary>
	public bool IsOverlayOpen()
	{
		if (DialogController.Instance.gameObject.activeSelf)
		{
			return true;
		}
		foreach (GameObject overlay in allOverlays)
		{
			if (overlay.activeSelf)
			{
				return true;
			}
		}
		return false;
	}

	public void ShowRules(string locaKey, string title, UnityAction callbackOnClose)
	{
		RulesWindow rules = RulesWindow.Instance;
		if (rules == null)
		{
			rules = Instantiate(rulesWindowPrefab);
			AddOverlay(rules.gameObject);
			rules.Init();
			rules.gameObject.SetActive(false);
		}
		rules.UpdateRules(locaKey, title, callbackOnClose);
		SwitchOverlay(rules.gameObject);
	}

	/// <summary>
	/// Every scene UI is disabled before the matching one is enabled. An unlisted scene throws,
	/// leaving all of them disabled.
	/// </summary>
	public void SwitchToScene(Scene scene)
	{
		CloseAllOverlays();
		currentScene = scene;

		buildUi.SetEnabled(false);
		fightUi.SetEnabled(false);
		starmapUi.SetEnabled(false);
		scoutUi.SetEnabled(false);
		expeditionUi.SetEnabled(false);
		gachaUi.SetEnabled(false);
		allianceWarUi.SetEnabled(false);

		switch (currentScene)
		{
		case Scene.BUILD: buildUi.SetEnabled(true); break;
		case Scene.FIGHT: fightUi.SetEnabled(true); break;
		case Scene.STARMAP: starmapUi.SetEnabled(true); break;
		case Scene.EXPEDITION: expeditionUi.SetEnabled(true); break;
		case Scene.ALLIANCEWAR: allianceWarUi.SetEnabled(true); break;
		case Scene.SCOUT: scoutUi.SetEnabled(true); break;
		case Scene.GACHA: gachaUi.SetEnabled(true); break;
		default: throw new ArgumentOutOfRangeException();
		}
	}

	public void AddUiFloater(GameObject uiFloater)
	{
		uiFloater.transform.SetParent(uiFloaterContainer, false);
		uiFloatersSorted = false;
	}

	public void EnableAllWorldFloaters()
	{
		worldFloaterContainer.gameObject.SetActive(true);
	}

	public void disableAllWorldFloaters()
	{
		worldFloaterContainer.gameObject.SetActive(false);
	}

	public void enableAllUiFloaters()
	{
		uiFloaterContainer.gameObject.SetActive(true);
	}

	public void disableAllUiFloaters()
	{
		uiFloaterContainer.gameObject.SetActive(false);
	}

	/// <summary>
	/// Does nothing outside the starmap. There the flags stay dirty, so the sort happens on the
	/// next starmap call.
	/// </summary>
	public void SortFloaters()
	{
		if (SceneController.Instance.CurrentScene != Scene.STARMAP)
			return;

		if (!uiFloatersSorted && uiFloaterContainer != null)
		{
			// The array is sorted ascending, then each item is moved to first sibling in turn,
			// which reverses the order. Anchors 0.2, 0.5 and 0.8 end up as siblings 0.8, 0.5, 0.2,
			// so the lowest one draws last, on top. Nested RectTransforms are reordered within
			// their own parents.
			RectTransform[] floaters = uiFloaterContainer.GetComponentsInChildren<RectTransform>();
			if (floaters != null)
			{
				System.Array.Sort(floaters, new UiFloaterComparer());
				foreach (RectTransform floater in floaters)
				{
					floater.SetAsFirstSibling();
				}
			}
		}
		uiFloatersSorted = true;

		if (!worldFloatersSorted && worldFloaterContainer != null)
		{
			RectTransform[] floaters = worldFloaterContainer.GetComponentsInChildren<RectTransform>();
			if (floaters != null)
			{
				System.Array.Sort(floaters, new WorldFloaterComparer());
				foreach (RectTransform floater in floaters)
				{
					floater.SetAsFirstSibling();
				}
			}
		}
		worldFloatersSorted = true;

		if (!worldFloatersOverlaySorted && worldFloaterOverlayContainer != null)
		{
			RectTransform[] floaters = worldFloaterOverlayContainer.GetComponentsInChildren<RectTransform>();
			if (floaters != null)
			{
				System.Array.Sort(floaters, new WorldFloaterComparer());
				foreach (RectTransform floater in floaters)
				{
					floater.SetAsFirstSibling();
				}
			}
		}
		worldFloatersOverlaySorted = true;
	}

	private class UiFloaterComparer : IComparer<RectTransform>
	{
		/// <summary>
		/// Orders by anchorMin.y. A null x sorts first.
		/// </summary>
		public int Compare(RectTransform x, RectTransform y)
		{
			if (x == null || x.anchorMin.y < y.anchorMin.y)
			{
				return -1;
			}
			else if (x.anchorMin.y > y.anchorMin.y)
			{
				return 1;
			}
			return 0;
		}
	}

	private class WorldFloaterComparer : IComparer<RectTransform>
	{
		public int Compare(RectTransform x, RectTransform y)
		{
			// An object named ReplaceNotificationBig sorts ahead of all others. After the
			// first-sibling pass in SortFloaters, that makes it the last sibling, drawn above the
			// rest. Other items sort by local y.
			if( y.name == "ReplaceNotificationBig")
				return 1; // move down
			
			if( x != null && x.name == "ReplaceNotificationBig")
				return -1; // move up
						
			if (x == null || x.localPosition.y < y.localPosition.y)
			{
				return -1;
			}
			else if (x.localPosition.y > y.localPosition.y)
			{
				return 1;
			}
			return 0;
		}
	}

	public void AddWorldFloaterOverlay(GameObject worldFloater)
	{
		worldFloater.transform.SetParent(worldFloaterOverlayContainer, false);
		worldFloatersOverlaySorted = false;
	}
	public void AddWorldFloater(GameObject worldFloater)
	{
		worldFloater.transform.SetParent(worldFloaterContainer, false);
		worldFloatersSorted = false;
	}

	/// <summary>
	/// Always reparents the overlay, but registers it only once, so repeat calls on a reused window
	/// are harmless.
	/// </summary>
	public void AddOverlay(GameObject overlay)
	{
		overlay.transform.SetParent(OverlayContainer, false);
		if (!allOverlays.Contains(overlay))
		{
			allOverlays.Add(overlay);
		}
	}

	public void PlayButtonSound()
	{
		// Plays only if an AudioSource was found on this object in Awake.
		if (buttonSound != null)
		{
			buttonSound.Play();
		}
	}

	/// <summary>
	/// Created in Init. The two pack windows below stay null until their first offer is shown.
	/// </summary>
	GameObject loadingAnimation;
	SpecialOfferPackWindow specialOfferPackWindow;
	SpecialOfferPackWindow specialOffer6PackWindow;
}
