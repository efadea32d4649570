/*
 * Runs the premium shop overlay, which has three tabs: gem packs with loyalty cards, crew (a
 * builder purchase and ship skins), and special offers. OpenTab may record a purchase callback,
 * switches the overlay in and selects the tab through SetTab. Open then dispatches to OpenGems,
 * OpenCrew or OpenOffers, and each of these shows its own container and fills reusable buttons
 * from game settings and player data. SyncSpecialOffers loads server offers into specialOffers;
 * the offers tab waits for that list, then builds one button per unexpired offer and registers
 * timer labels that TriggerAtInterval refreshes. Init must run first, because it sets Instance and
 * resolves the child transforms the other methods use.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;
using ExtensionMethods;
using TMPro;
using Newtonsoft.Json;

/// <summary>
/// Singleton shop overlay; Instance is assigned in Init rather than in a Unity lifecycle method, so
/// it stays null until Init is called.
/// </summary>
public class PremiumShopMenu : TimedScript {
    public static PremiumShopMenu Instance { get; private set; }
    /// <summary>
    /// DEFAULT is not a real tab: it marks "no tab selected yet", and Open throws if it is still
    /// selected.
    /// </summary>
    public enum ShopTab {
        GEMS,
        CREW,
        OFFERS,
        DEFAULT
    }

    public GameObject premiumPackageButtonPrefab;
    public GameObject loyaltyCardButtonPrefab;

	public GameObject offerButtonPrefab;
	public Sprite currentSpecialOfferButtonBackground;
	public Sprite currentSpecialOfferButtonBonusBanner;

    public GameObject crewButtonPrefab;
    public GameObject shipSkinButton;

    private Transform buttonContainerOffers;
    private Transform buttonContainerGems;
    private Transform buttonContainerCrew;
    /// <summary>
    /// Buttons are reused by position across openings: slot i is updated in place and a new one is
    /// instantiated only when the list is shorter than the data.
    /// </summary>
    private List<GameObject> premiumPackageButtons;
	private List<GameObject> offerButtons;
    private List<TitanButton> loyaltyCardButtons;
    private List<TitanButton> shipSkinsButtons;

    /// <summary>
    /// Created lazily by OpenCrew; of the three, only the builder button is ever assigned in the
    /// code shown.
    /// </summary>
    private TitanButton buildCommanderButton;
    private TitanButton buildPremiumCommanderButton;
    private TitanButton buildBuilderButton;

    /// <summary>
    /// Tab whose toggle is currently on; compared in SetTab so toggles are only rewritten when the
    /// tab actually changes.
    /// </summary>
    private ShopTab lastTab;

    /// <summary>
    /// Snapshot of the player's owned skin ids, taken once on the first crew opening and then
    /// extended by SkinPurchased instead of being reread.
    /// </summary>
    private HashSet<string> availableShipSkins;

	/// <summary>
	/// Maps each visible countdown label to its offer; replaced with a fresh dictionary on every
	/// offer rebuild and read by TriggerAtInterval.
	/// </summary>
	private Dictionary<TextMeshProUGUI, SpecialOffer> specialOfferTimers;

    public ToggleGroup tGroup;
    public Toggle gemToggle;
    private GameObject gemToggleInactive;
    public Toggle crewToggle;
    private GameObject crewToggleInactive;
    public Toggle offersToggle;
    private GameObject offersToggleInactive;
    public GameObject constructionTab;

    /// <summary>
    /// Always clears browsingSpecialOffers, so returning to any tab re-arms the close callback in
    /// OnDisable. When the tab changes, every toggle is switched off and every "Inactive" overlay
    /// shown, then only the chosen tab's toggle is turned on and its overlay hidden; DEFAULT leaves
    /// all of them off.
    /// </summary>
    private void SetTab(ShopTab tab) {
        browsingSpecialOffers = false;
        if (lastTab != tab) {
            lastTab = tab;
            tGroup.SetAllTogglesOff();
            gemToggleInactive.SetActive(true);
            crewToggleInactive.SetActive(true);
            offersToggleInactive.SetActive(true);

            switch (tab) {
                case ShopTab.GEMS:
                    gemToggle.isOn = true;
                    gemToggleInactive.SetActive(false);
                    break;
                case ShopTab.CREW:
                    crewToggle.isOn = true;
                    crewToggleInactive.SetActive(false);
                    break;
				case ShopTab.OFFERS:
					offersToggle.isOn = true;
					offersToggleInactive.SetActive(false);
					break;
            }
        }
    }

    /// <summary>
    /// Must be called before OpenTab, SyncSpecialOffers or any tab method, since they dereference
    /// the containers and toggle overlays found here.
    /// </summary>
    public void Init() {
        Instance = this;
        buttonContainerOffers = transform.Find("Content/Offers");
        buttonContainerCrew = transform.Find("Content/Crew");
        buttonContainerGems = transform.Find("Content/Gems");
        premiumPackageButtons = new List<GameObject>();
		offerButtons = new List<GameObject>();
        loyaltyCardButtons = new List<TitanButton>();
        // Starting at DEFAULT guarantees the first SetTab with a real tab differs and therefore
        // refreshes the toggles.
        lastTab = ShopTab.DEFAULT;
        constructionTab = transform.Find("Navigation/ConstructionTab").gameObject;
        gemToggleInactive = gemToggle.transform.Find("Inactive").gameObject;
        crewToggleInactive = crewToggle.transform.Find("Inactive").gameObject;
        offersToggleInactive = offersToggle.transform.Find("Inactive").gameObject;

		// Null means "offers not loaded yet"; updateOfferButtonsAfterLoadingOfferData polls on
		// this until SyncSpecialOffers fills it.
		specialOffers = null;
		specialOfferTimers = null;

        interval = 1f;
    }
	/// <summary>
	/// The coroutine is hosted on SceneController, so it can run even while this shop's GameObject
	/// is inactive.
	/// </summary>
	public void SyncSpecialOffers() {
		SceneController.Instance.StartCoroutine(syncSpecialOffersInternal());
	}
	private IEnumerator syncSpecialOffersInternal() {
		string url = Properties.instance.urls.client.getSpecialOffersForShop;
		TitanWWW request = new TitanWWW(url);
		yield return SceneController.Instance.StartCoroutine(CommunicationUtils.Instance.WaitForRequest(request));
		// On failure a message is shown and the exception ends the coroutine, leaving
		// specialOffers as it was, which is null if no earlier sync succeeded.
		if(!request.answer.isSuccess) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("MsgSystem_Fail_Snyc_SpecialOffers"));
			throw new TitanException("Failed to load special offers from server.", request.answer.statusCode);
		}
		// Replaces the whole list with the server's array; the player's own current offer is not
		// part of it and is prepended later in updateOfferButtons.
		specialOffers = new List<SpecialOffer>(JsonConvert.DeserializeObject<SpecialOffer[]>(request.answer.text));
	}

    /// <summary>
    /// Fills the crew tab's builder button with its icon and texts and wires it to
    /// BuyBuilderClicked; RemoveAllListeners first prevents duplicate handlers, since the button is
    /// refreshed on every crew opening.
    /// </summary>
    private void UpdateBuilderButton(GameObject buttonGo) {
        TitanButton titanButton = buttonGo.GetComponent<TitanButton>();
        TextMeshProUGUI title = buttonGo.transform.FindChild("Title").GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI descr = buttonGo.transform.FindChild("Description").GetComponent<TextMeshProUGUI>();
        Sprite sprite = ResourceLoader.Instance.Load<Sprite>("Rooms/Textures/ShopIcons/Graphic_Builder_1");
        buttonGo.transform.Find("Visual").GetComponent<Image>().sprite = sprite;
        title.text = LocalizationController.instance.Localize("Shop_Builder");
        descr.text = LocalizationController.instance.Localize("Shop_InfoBuilder");
        titanButton.onClick.RemoveAllListeners();
        titanButton.onClick.AddListener(BuyBuilderClicked);
        buildBuilderButton = titanButton;
    }

    /// <summary>
    /// Fills one gem pack button; index picks the icon, so pack 0 shows Graphic_Premium_Package_0.
    /// If the player's current discount offer lists this pack's titanId, the button shows the old
    /// and boosted gem amounts plus a bonus banner instead of the plain amount.
    /// </summary>
    private void UpdatePremiumPackageButton(GameSettings.StandardPack standardPack, GameObject buttonGo, int index, InAppPurchase iap) {
		SpecialOffer offer = PlayerDataManager.Instance.GetCurrentDiscountOffer();
		bool hasActiveDiscountForPack = offer != null && offer.discounts.ContainsKey(standardPack.titanId);

        buttonGo.name = standardPack.titanId;
        buttonGo.transform.Find("PackageName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(standardPack.titanId);
        Sprite sprite = ResourceLoader.Instance.Load<Sprite>("Premium/Textures/ShopIcons/Graphic_Premium_Package_" + index);
        buttonGo.transform.Find("Visual").GetComponent<Image>().sprite = sprite;

		TextMeshProUGUI description = buttonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>();
		GameObject specialDescription = buttonGo.transform.Find("SaleDescription").gameObject;
		TextMeshProUGUI price = buttonGo.transform.Find("Price").GetComponent<TextMeshProUGUI>();
		GameObject specialPrice = buttonGo.transform.Find("PriceBonus").gameObject;

		// These visibility flags are set again inside both branches below, which decide the final
		// state.
		description.gameObject.SetActive(!hasActiveDiscountForPack);
		price.gameObject.SetActive(!hasActiveDiscountForPack);
		specialDescription.gameObject.SetActive(hasActiveDiscountForPack);
		specialPrice.gameObject.SetActive(hasActiveDiscountForPack);
        buttonGo.transform.Find("BonusBanner").gameObject.SetActive(hasActiveDiscountForPack);

		if(hasActiveDiscountForPack) {
			TextMeshProUGUI oldDescriptionText = specialDescription.transform.Find("OldDescription").GetComponent<TextMeshProUGUI>();
			TextMeshProUGUI newDescriptionText = specialDescription.transform.Find("BonusDescription").GetComponent<TextMeshProUGUI>();

			oldDescriptionText.text = standardPack.amount.ToString();

			// The discount value is a multiplier: a 100-gem pack with factor 1.5 gives
			// modifiedAmount 150.
			int modifiedAmount = Mathf.RoundToInt(standardPack.amount * offer.discounts[standardPack.titanId]);
			newDescriptionText.text = modifiedAmount.ToString();
			// A pack with no matching in-app purchase shows an empty price.
			price.text = iap != null ? iap.price : "";
            // Banner percentage from the same numbers: 100 * (150 - 100) / 100 = 50, shown as
            // "+50%".
            buttonGo.transform.Find("BonusBanner/Text").GetComponent<TextMeshProUGUI>().text = "+" + Mathf.RoundToInt((100f * (modifiedAmount - standardPack.amount)) / standardPack.amount) + "%";

			description.gameObject.SetActive(false);
			price.gameObject.SetActive(true);

			specialDescription.gameObject.SetActive(true);
			specialPrice.gameObject.SetActive(false);
		} else {
			description.text = standardPack.amount.ToString();
			price.text = iap != null ? iap.price : "";

			description.gameObject.SetActive(true);
			price.gameObject.SetActive(true);

			specialDescription.gameObject.SetActive(false);
			specialPrice.gameObject.SetActive(false);
		}

        // Runs after both branches and always writes the plain amount into Description, which is
        // only visible in the non-discount case.
        buttonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = standardPack.amount.ToString();
        TitanButton titanButton = buttonGo.GetComponent<TitanButton>();
        titanButton.onClick.RemoveAllListeners();
        // The handler closes over this pack and its purchase record, so each button buys its own
        // pack.
        titanButton.onClick.AddListener(() => PremiumPackageClicked(standardPack, iap));
    }

    /// <summary>
    /// Shows the coin and gem icons for whichever currencies are non-zero and writes their sum as
    /// one number, e.g. gems 50 and coins 0 show only the gem icon with "50".
    /// </summary>
    private static void SetButtonPrices(Transform button, CurrencyBag cost) {        
        button.Find("CostContainer/CoinButton").gameObject.SetActive(cost.coins > 0);
        button.Find("CostContainer/PremiumButton").gameObject.SetActive(cost.gems > 0);
        button.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>().text = (cost.coins + cost.gems) + "";
    }

    /// <summary>
    /// Locks or unlocks a crew button: the cost is hidden, clicks are disabled and every child
    /// image, inactive ones included, gets the grayscale material. The reason is written into the
    /// first text found under UpgradeBridgePanel.
    /// </summary>
    private static void SetButtonCanBuy(TitanButton button, bool canBuy, string reason = "") {
        button.transform.Find("CostContainer").gameObject.SetActive(canBuy);
        button.SetInteractable(canBuy);
        Image[] images = button.GetComponentsInChildren<Image>(true);
        foreach (Image image in images) {
            image.material = (canBuy ? null : BuildUi.Instance.uiGrayscaleMaterial);
        }

        GameObject bridgeLockPanel = button.transform.Find("UpgradeBridgePanel").gameObject;
        bridgeLockPanel.SetActive(!canBuy);
        if (!canBuy) {
            bridgeLockPanel.GetComponentsInChildren<TextMeshProUGUI>(true)[0].text = reason;
        }
    }

    /// <summary>
    /// Colours the cost label as unaffordable when either the gem or coin part exceeds the player's
    /// balance; otherwise white.
    /// </summary>
    private static void SetButtonCostColor(Transform button, CurrencyBag cost) {
        TextMeshProUGUI costLabel = button.transform.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>();
        if (cost.gems > PlayerDataManager.Instance.Premium || cost.coins > PlayerDataManager.Instance.Coins) {
            costLabel.color = Properties.instance.notEnoughResourcesColor;
        } else {
            costLabel.color = Color.white;
        }
    }

    /// <summary>
    /// Callback to run once after a purchase, with the scene it was registered in; it is only run
    /// while that scene is still current.
    /// </summary>
    private UnityAction callbackOnPurchaseFinish;
    private Scene sceneWhenCallbackWasSet;
    /// <summary>
    /// A null callbackOnFinish keeps any callback registered earlier. The overlay is switched in
    /// only if it is not already active, then the tab is selected and filled.
    /// </summary>
    public void OpenTab(ShopTab tab, string origin = "organic", UnityAction callbackOnFinish = null) {
        if (callbackOnFinish != null) {
            callbackOnPurchaseFinish = callbackOnFinish;
            sceneWhenCallbackWasSet = SceneController.Instance.CurrentScene;
        }

        if (!gameObject.activeSelf) {
            CommonUi.Instance.SwitchOverlay(gameObject);
        }

        SetTab(tab);
        Open(origin);
    }

    private void Open(string origin) {
        switch (lastTab) {
            case ShopTab.GEMS:
                OpenGems(origin);
                break;
            case ShopTab.CREW:
                OpenCrew();
                break;
            case ShopTab.OFFERS:
                OpenOffers();
                break;
            default:
                throw new TitanException("Unknown shop tab " + lastTab.ToString(), -1);
        }

        // Despite the name, this is true in every scene other than NONE, STARMAP and EXPEDITION,
        // and the crew toggle is hidden in those scenes.
        bool isInInterShipMap = SceneController.Instance.CurrentScene != Scene.NONE && SceneController.Instance.CurrentScene != Scene.STARMAP && SceneController.Instance.CurrentScene != Scene.EXPEDITION;
        constructionTab.SetActive(false);
        crewToggle.gameObject.SetActive(!isInInterShipMap);
    }

    /// <summary>
    /// Depends on SetTab having turned the gem toggle on; if it is off, the tab is not rebuilt.
    /// </summary>
    private void OpenGems(string origin) {
        if (!gemToggle.isOn) {
            return;
        }
        ResourcesPanel.Instance.ShowGemMeter();

        // The open event is sent only when the offers container is not already showing, so
        // switching over from the offers tab does not count as a new gem shop opening.
        if (!buttonContainerOffers.gameObject.activeSelf) {
            Analytics.GemShopOpen();
        }

        buttonContainerGems.gameObject.SetActive(true);
        buttonContainerCrew.gameObject.SetActive(false);
        buttonContainerOffers.gameObject.SetActive(false);
        // lastTab is already GEMS by now, so this call only clears browsingSpecialOffers.
        SetTab(ShopTab.GEMS);

        // Billing being unavailable only triggers a message; the buttons are still built, and
        // PremiumPackageClicked rejects packs without a purchase record.
        if (!IapController.Instance.PurchasingAvailable) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
        }
        int i = 0;

        foreach (GameSettings.StandardPack standardPack in GameSettingsManager.Instance.GameSettings.store.standardPacks) {
            InAppPurchase iap = PlayerDataManager.Instance.GetIAP(standardPack.titanId);
            GameObject button;

            if (i >= premiumPackageButtons.Count) {
                button = Instantiate(premiumPackageButtonPrefab);
                button.transform.SetParent(buttonContainerGems, false);
                premiumPackageButtons.Add(button);
            } else {
                button = premiumPackageButtons[i];
            }

            UpdatePremiumPackageButton(standardPack, button, i, iap);
            ++i;
        }

        // create and update available loyalty cards
        i = 0;
		// Loyalty card buttons are reused by position like the pack buttons, indexed by the order
		// of the settings dictionary's keys.
		if(GameSettingsManager.Instance.GameSettings.loyaltyCardSettings != null && GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Count > 0) {
			foreach(string titanCardId in GameSettingsManager.Instance.GameSettings.loyaltyCardSettings.Keys) {
				InAppPurchase iap = PlayerDataManager.Instance.GetIAP(titanCardId);
				GameSettings.LoyaltyCardParameter cardParameter = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[titanCardId];

				if (i >= loyaltyCardButtons.Count) {
					TitanButton cardButton = Instantiate(loyaltyCardButtonPrefab).GetComponent<TitanButton>();
					cardButton.transform.SetParent(buttonContainerGems, false);
					loyaltyCardButtons.Add(cardButton);
				}
				TitanButton currentCardButton = loyaltyCardButtons[i];
				currentCardButton.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Description"), cardParameter.dailyReward.currencyBag.gems, cardParameter.durationInDays, cardParameter.instantReward.currencyBag.gems);
				currentCardButton.transform.Find("PackageName").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Name_" + titanCardId);
				// While the player owns an active card, every card button is disabled and moved to
				// the end of the container; the owned card shows its remaining days and the others
				// show an "already active" text.
				if (PlayerDataManager.Instance.CurrentLoyaltyCard != null) {
					// cards are inactive while one card is already purchased
					currentCardButton.SetInteractable(false);
					// possibility to show remaining time of active card
					if (PlayerDataManager.Instance.CurrentLoyaltyCard.titanId == titanCardId) {
						// Remaining days are truncated and then increased by one: 2.3 days left
						// shows 3, and 0.4 days shows 1.
						int remainingDays = (int)(PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd.Subtract(TitanTime.TitanUtcNow()).TotalDays)+1;
						currentCardButton.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_DaysRemaining"), remainingDays);
					} else {
						currentCardButton.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_OtherCardAlreadyActive");
					}
					currentCardButton.transform.SetAsLastSibling();
				}
				else {
						// With no active card, each button opens the info window for its card id
						// and moves to the front; the id is copied to a local that the closure
						// captures.
						currentCardButton.onClick.RemoveAllListeners();
						currentCardButton.SetInteractable(true);
						currentCardButton.transform.Find("Price").GetComponent<TextMeshProUGUI>().text = iap != null ? iap.price : "";
						string cardStructId = titanCardId;
						currentCardButton.onClick.AddListener( () =>
                        {
							LoyaltyCardInfoWindow.Instance.Show(cardStructId);
						});
					currentCardButton.transform.SetAsFirstSibling();
				}
				i++;	
			}
		}
		// The funnel event carries the player's current special offer id, or an empty string when
		// there is none.
		string origName = PlayerDataManager.Instance.SpecialOffer != null ? PlayerDataManager.Instance.SpecialOffer.titanId : "";
		Analytics.EventShopFunnel("Shop_IAP", "open_shop", origin, 0, origName);
    }

	/// <summary>
	/// Shows the offers container and starts the rebuild on SceneController; the buttons are filled
	/// only once specialOffers has been loaded.
	/// </summary>
	public void OpenOffers() {
		if (!offersToggle.isOn) {
			return;
		}
		ResourcesPanel.Instance.ShowGemMeter();

		buttonContainerGems.gameObject.SetActive(false);
		buttonContainerCrew.gameObject.SetActive(false);
		buttonContainerOffers.gameObject.SetActive(true);
		SetTab(ShopTab.OFFERS);

		if (!IapController.Instance.PurchasingAvailable) {
			MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
		}

		SceneController.Instance.StartCoroutine(updateOfferButtonsAfterLoadingOfferData());
	}
	/// <summary>
	/// Polls every 0.1 seconds until specialOffers is non-null, showing the server loading wheel
	/// during the wait and hiding it only if a wait actually happened.
	/// </summary>
	private IEnumerator updateOfferButtonsAfterLoadingOfferData() {
		bool waitingForSpecialOfferLoading = false;

		while (specialOffers == null) {
			waitingForSpecialOfferLoading = true;
			CommonUi.Instance.ToggleServerRequestLoadingWheel(true, true, false);
			yield return new WaitForSeconds(0.1f);
		}
		if (waitingForSpecialOfferLoading) {
			CommonUi.Instance.ToggleServerRequestLoadingWheel(false, true, false);
		}
		updateOfferButtons();
	}
	/// <summary>
	/// Builds the displayed list with the player's own special offer first (when present), followed
	/// by every server offer, then fills one button slot per list position.
	/// </summary>
	private void updateOfferButtons() {
		List<SpecialOffer> specialOfferList = new List<SpecialOffer>();

		if(PlayerDataManager.Instance.SpecialOffer != null) {
			specialOfferList.Add(PlayerDataManager.Instance.SpecialOffer);
		}

		// specialOffers must already be non-null here; updateOfferButtonsAfterLoadingOfferData
		// ensures this before calling.
		specialOfferList.AddRange(specialOffers);

		// A new dictionary each time, so labels from an earlier build stop being updated.
		specialOfferTimers = new Dictionary<TextMeshProUGUI, SpecialOffer>();

		int displayedOfferCount;
		for(displayedOfferCount = 0; displayedOfferCount < specialOfferList.Count; displayedOfferCount++) {
			SpecialOffer offer = specialOfferList[displayedOfferCount];

			// Expired offers are skipped. Button slots follow the list position, so a skipped
			// offer's slot is hidden.
			if(offer.startDate.ToUniversalTime().AddSeconds(offer.duration) < TitanTime.TitanUtcNow()) {
				if(displayedOfferCount < offerButtons.Count) offerButtons[displayedOfferCount].SetActive(false);
				continue;
			}

			Transform offerButton;
			if(displayedOfferCount >= offerButtons.Count) {
				offerButton = Instantiate(offerButtonPrefab).transform;
				offerButton.SetParent(buttonContainerOffers, false);
				offerButtons.Add(offerButton.gameObject);
			} else {
				offerButton = offerButtons[displayedOfferCount].transform;
			}
			offerButton.gameObject.SetActive(true);

			InAppPurchase iap = PlayerDataManager.Instance.GetIAP(offer.titanId);

			// Slot 0 gets the highlighted background and banner sprites only when it holds the
			// player's own current offer; null overrides restore the prefab's sprites.
			offerButton.GetComponent<Image>().overrideSprite = (displayedOfferCount == 0 && PlayerDataManager.Instance.SpecialOffer != null) ? currentSpecialOfferButtonBackground : null;

			// An offer with a banner key shows the banner and the "Title" text; one without shows
			// "TitleWithoutBanner", so exactly one title is visible.
			bool offerHasBanner = !string.IsNullOrEmpty(offer.bannerLocalizationKey);
            offerButton.Find("Banner").GetComponent<Image>().overrideSprite = (displayedOfferCount == 0 && PlayerDataManager.Instance.SpecialOffer != null) ? currentSpecialOfferButtonBonusBanner : null;
			offerButton.Find("Banner").gameObject.SetActive(offerHasBanner);
            offerButton.Find("Banner/Text").GetComponent<TextMeshProUGUI>().text = offerHasBanner ? LocalizationController.instance.Localize(offer.bannerLocalizationKey) : "";

			offerButton.Find("Title").GetComponent<TextMeshProUGUI>().text = offer.GetLocalizedTitle();
			offerButton.Find("Title").gameObject.SetActive(offerHasBanner);
			offerButton.Find("TitleWithoutBanner").GetComponent<TextMeshProUGUI>().text = offer.GetLocalizedTitle();
			offerButton.Find("TitleWithoutBanner").gameObject.SetActive(!offerHasBanner);

            offerButton.Find("Price").GetComponent<TextMeshProUGUI>().text = iap != null ? iap.price : "";

			Image visualImage = offerButton.Find("Visual").GetComponent<Image>();
			Vector3 scale;
			// The offer supplies both the sprite and the scale to apply to the visual.
			visualImage.sprite = offer.GetLargeImage(out scale);
			visualImage.transform.localScale = scale;

			// Offers with a timer register their label for TriggerAtInterval; the others have the
			// whole Timer object hidden.
			if (offer.displayTimer) {
				specialOfferTimers.Add(offerButton.Find("Timer/Text").GetComponent<TextMeshProUGUI>(), offer);
			} else {
				offerButton.Find("Timer").gameObject.SetActive(false);
			}

			int discountInPercent = 0;
			// For pack offers the figure is the saving implied by originalWorthFactor: a factor of
			// 2 gives 100 - 100 / 2 = 50, shown as "50%".
			if (offer.offerCategory == OfferCategory.PACK || offer.offerCategory == OfferCategory.PACK_SMALL || offer.offerCategory == OfferCategory.PACK_LARGE) {
				discountInPercent = (int)(100f - (100f / offer.originalWorthFactor));
			}
			// For discount offers the largest multiplier becomes a bonus: a best factor of 1.25
			// gives (int)(100 * 0.25) = 25, labelled with the bonus text instead of "off".
			if (offer.offerCategory == OfferCategory.DISCOUNT) {
				float maxDiscount = 0;
				foreach (float discount in offer.discounts.Values) {
					if (discount > maxDiscount) {
						maxDiscount = discount;
					}
				}
				discountInPercent = (int)(100f * (maxDiscount - 1f));
			}
			offerButton.Find("Discount/Percentage").GetComponent<TextMeshProUGUI>().text = discountInPercent + "%";
			offerButton.Find("Discount/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(offer.offerCategory == OfferCategory.DISCOUNT ? "Expedition_Bonus" : "SpecialOffer_Off");

            TitanButton titanButton = offerButton.GetComponent<TitanButton>();
            titanButton.onClick.RemoveAllListeners();
			// offer is declared inside the loop body, so each handler opens its own offer. Setting
			// browsingSpecialOffers stops OnDisable from running the purchase callback when the
			// overlay switches to the offer window.
			titanButton.onClick.AddListener(() => {
				browsingSpecialOffers = true;
				SpecialOfferWindow.Instance.UpdateUI(offer);
				CommonUi.Instance.SwitchOverlay(SpecialOfferWindow.Instance.gameObject);
			});
		}

        // disable not used offer buttons
        for (int i = displayedOfferCount; i < offerButtons.Count; i++) {
            offerButtons[i].gameObject.SetActive(false);
        }
        TriggerAtInterval();  // update timers once when we open the meny, or else it's shown for one second with wrong values
    }

    /// <summary>
    /// Rebuilds the crew tab: the builder button is refreshed every time, while the ship skin
    /// buttons are created on the first opening and only have their icons refreshed afterwards.
    /// </summary>
    private void OpenCrew() {
        if (!crewToggle.isOn) {
            return;
        }
        ResourcesPanel.Instance.CloseGemMeter();

        buttonContainerCrew.gameObject.SetActive(true);
        buttonContainerOffers.gameObject.SetActive(false);
        buttonContainerGems.gameObject.SetActive(false);
        SetTab(ShopTab.CREW);

        string reason = "";  // why we can't buy one crew member

        if (buildBuilderButton == null) {
            buildBuilderButton = Instantiate(crewButtonPrefab).GetComponent<TitanButton>();
            buildBuilderButton.transform.SetParent(buttonContainerCrew, false);
        }
        buildBuilderButton.gameObject.SetActive(true);
        UpdateBuilderButton(buildBuilderButton.gameObject);
        // builderCost is indexed by the number of builders already owned: with three costs and two
        // builders, the next one costs builderCost[2]; with three builders, the button is locked
        // with the max-amount reason.
        bool canBuyBuilder = PlayerDataManager.Instance.BuilderCount < GameSettingsManager.Instance.GameSettings.builderCost.Length;
        reason = "";
        if (canBuyBuilder) {
            SetButtonPrices(buildBuilderButton.transform, new CurrencyBag {
                gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount]
            });
            SetButtonCostColor(buildBuilderButton.transform, new CurrencyBag {
                gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount]
            });
        } else {
            reason = LocalizationController.instance.Localize("BuildMenu_MaxAmountBuilt");
        }
        SetButtonCanBuy(buildBuilderButton, canBuyBuilder, reason);

        if (availableShipSkins == null) {
            availableShipSkins = PlayerDataManager.Instance.ShipSkins != null ? new HashSet<string>(PlayerDataManager.Instance.ShipSkins) : new HashSet<string>();
        }

        // Creates ten buttons for indices -1 to 8; index -1 is the default skin at list slot 0 and
        // skin index k lands at slot k + 1.
        if (shipSkinsButtons == null) {
            shipSkinsButtons = new List<TitanButton>(9);
            for (int i = -1; i < 9; i++) {
                GetShipSkinButton(i).SetParent(buttonContainerCrew, false);
            }
        } else
        {
            RefreshShipIcons();
        }

    }

    /// <summary>
    /// Re-fetches icons for slots 1 to 8 from icon indices 0 to 7, and for the default slot 0 from
    /// icon index 9, the same index GetShipSkinButton uses for the default skin.
    /// </summary>
    private void RefreshShipIcons()
    {
        for (int i = 1; i < 9; i++)
        {
            shipSkinsButtons[i].transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(i - 1);
        }
        shipSkinsButtons[0].transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(9);
    }
    /// <summary>
    /// Instantiates one skin button, appends it to shipSkinsButtons (so the call order fixes its
    /// slot) and labels it as active, owned or priced.
    /// </summary>
    private Transform GetShipSkinButton(int index) {
        GameObject newButtonGo = Instantiate(shipSkinButton);

        TitanButton button = newButtonGo.GetComponent<TitanButton>();
        shipSkinsButtons.Add(button);
        string currentSkin = SceneController.Instance.PlayerShip.GetCurrentSkinName();
		
        // The default skin is always available at no cost; clicking it resets the ship's skin,
        // stores "default" for the player and relabels every button.
        if (index == -1)
        {
			newButtonGo.transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(9);
			newButtonGo.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("default"));
            newButtonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("Skin_description_default"));
			if (currentSkin == "default")
			{
				SetShipSkinLabel(newButtonGo.transform, true, true);
			}
			else
			{
				SetShipSkinLabel(newButtonGo.transform, true, false);
			}

			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() =>
			{
				SceneController.Instance.PlayerShip.ResetShipSkin();
				PlayerDataManager.Instance.SetShipSkin(string.Format("default"));
				RefreshShipButtons();
			});
		}
        else
        {
            // Cost, ownership and the label all go through ShipSkin.GetSkinNameByIndex for this
            // index.
            int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(index));
            bool available = availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(index));
            if (ShipSkin.GetSkinNameByIndex(index) == currentSkin)
            {
                SetShipSkinLabel(newButtonGo.transform, available, true, cost);
            }
            else
            {
                SetShipSkinLabel(newButtonGo.transform, available, false, cost);
            }
			newButtonGo.transform.Find("Visual").GetComponent<RawImage>().texture = ShipIconRenderer.Instance.GetShipIconWithIndex(index);
			newButtonGo.transform.Find("Title").GetComponent<TextMeshProUGUI>().text = string.Format("{0}", LocalizationController.instance.Localize(ShipSkin.GetSkinNameByIndex(index)));
            newButtonGo.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(string.Format("Skin_description_{0}", ShipSkin.GetSkinNameByIndex(index)));
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // available is captured when the button is created; after a purchase SkinPurchased
                // replaces this handler, so the old value is no longer consulted.
                if (available)
                {
                    // Equipping uses the shipSkinID of offeredShipSkins at the same index as the
                    // button.
                    SceneController.Instance.PlayerShip.SetShipSkin(GameSettingsManager.Instance.GameSettings.offeredShipSkins[index].shipSkinID);
					PlayerDataManager.Instance.SetShipSkin(GameSettingsManager.Instance.GameSettings.offeredShipSkins[index].shipSkinID);
					RefreshShipButtons();
                }
                else
                {
					// Unowned skins open the premium confirmation panel; the listener carries the
					// skin name and this button so a confirmed payment can rewire it.
					BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("Purchase_skin_title"),
							string.Format(LocalizationController.instance.Localize("Purchase_skin_confirmation"), LocalizationController.instance.Localize(ShipSkin.GetSkinNameByIndex(index))),
							cost,
							null,
							new BuyShipSkinListener(this, ShipSkin.GetSkinNameByIndex(index), button),
							CurrencySink.PURCHASE_SKIN);
				}
            });
        }

        return newButtonGo.transform;
    }

    /// <summary>
    /// Owned skins show the IsActive panel with "Active" or "Available" and the highlight image
    /// only when active; unowned skins show only the cost container with the given cost.
    /// </summary>
    private void SetShipSkinLabel(Transform shipButton, bool available, bool activated, int cost = 0)
    {
        if (available)
        {
			shipButton.transform.Find("IsActive").gameObject.SetActive(true);
			shipButton.transform.Find("CostContainer").gameObject.SetActive(false);
            shipButton.transform.Find("IsActive/Label").GetComponent<TextMeshProUGUI>().text = activated ? LocalizationController.instance.Localize("Active") : LocalizationController.instance.Localize("Available");
			shipButton.transform.Find("IsActive/Background/Image").gameObject.SetActive(activated);
        }
        else
        {
			shipButton.transform.Find("CostContainer").gameObject.SetActive(true);
            shipButton.transform.Find("CostContainer/CostLabel").GetComponent<TextMeshProUGUI>().text = cost.ToString();
			shipButton.transform.Find("IsActive").gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Relabels all skin buttons after an equip or purchase, treating slot 0 as the default skin
    /// and slot i as skin index i - 1.
    /// </summary>
    private void RefreshShipButtons()
    {
        int[] skinIndex = ShipSkin.GetSkinIndicesbyName(SceneController.Instance.PlayerShip.GetCurrentSkinName());
        if (SceneController.Instance.PlayerShip.GetCurrentSkinName() == "default")
        {
            SetShipSkinLabel(shipSkinsButtons[0].transform, true, true);
            for (int i = 1; i < shipSkinsButtons.Count; i++)
            {
				int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(i-1));
                SetShipSkinLabel(shipSkinsButtons[i].transform, availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(i - 1)), false, cost);
            }
        }
        else
        {
			SetShipSkinLabel(shipSkinsButtons[0].transform, true, false);
			// The current skin's two indices are flattened with a row width of three: indices {1,
			// 2} give j = 5, so the button in slot 6 is marked active.
			int j = skinIndex[0] * 3 + skinIndex[1];
            for (int i = 1; i < shipSkinsButtons.Count; i++)
            {
				int cost = GameSettingsManager.Instance.GetSkinCostbyId(ShipSkin.GetSkinNameByIndex(i - 1));
				bool available = availableShipSkins.Contains(ShipSkin.GetSkinNameByIndex(i - 1));
				if (j == i - 1)
                {
                    SetShipSkinLabel(shipSkinsButtons[i].transform, available, true, cost);
                }
                else
                {
                    SetShipSkinLabel(shipSkinsButtons[i].transform, available, false, cost);
                }
            }
        }
    }

    /// <summary>
    /// Runs the stored callback only if the scene has not changed since it was registered, and
    /// clears it in every case so it runs at most once.
    /// </summary>
    public void PurchaseCompleted() {
        if (callbackOnPurchaseFinish != null  && SceneController.Instance.CurrentScene == sceneWhenCallbackWasSet) {
            callbackOnPurchaseFinish();
        }
        callbackOnPurchaseFinish = null;
    }

    /// <summary>
    /// Closing the shop also runs the pending callback, but not while a monetization or in-app
    /// purchase is in progress, the gem meter details are open, or the player has moved on to a
    /// special offer window.
    /// </summary>
    internal void OnDisable() {
        if (ResourcesPanel.Instance != null) {
            ResourcesPanel.Instance.CloseGemMeter();
        }
        if (callbackOnPurchaseFinish != null && SceneController.Instance.CurrentScene == sceneWhenCallbackWasSet 
            && !MonetizationManager.Instance.InProgress && !IapController.Instance.PurchaseInProgress 
            && !GemMeterInfoPopup.Instance.gemMeterDetailsOpen && !browsingSpecialOffers) {

            Debug.Log("premium shop callback");
            callbackOnPurchaseFinish();
            callbackOnPurchaseFinish = null;
        }
    }

    /// <summary>
    /// Confirmation listener for buying a builder: a confirmed payment adds the builder, and a
    /// cancellation switches the shop overlay back in, since BuyBuilderClicked hid it.
    /// </summary>
    private class BuyBuilderWithPremiumListener : ConfirmPremiumPanel.IConfirmPremiumListener {
        private readonly PremiumShopMenu parent;

        public BuyBuilderWithPremiumListener(PremiumShopMenu parent) {
            this.parent = parent;
        }

        public void PremiumPaymentConfirmed(CurrencyBag cost) {
            parent.ConfirmBuilderBought();
        }

        public void PremiumPaymentCancelled() {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }
    }

    /// <summary>
    /// Confirmation listener for a skin purchase; it keeps the skin id and the clicked button so
    /// SkinPurchased can update that exact button.
    /// </summary>
    private class BuyShipSkinListener : ConfirmPremiumPanel.IConfirmPremiumListener
    {
        private readonly PremiumShopMenu parent;
        private readonly string skinId;
        private readonly TitanButton button;

        public BuyShipSkinListener(PremiumShopMenu parent, string skinId, TitanButton button)
        {
            this.parent = parent;
            this.skinId = skinId;
            this.button = button;
        }

        public void PremiumPaymentCancelled()
        {
            CommonUi.Instance.SwitchOverlay(parent.gameObject);
        }

        public void PremiumPaymentConfirmed(CurrencyBag premiumCost)
        {
            parent.SkinPurchased(skinId, button);
        }
    }

    /// <summary>
    /// Uses the cost for the next builder, indexed by the current BuilderCount; OpenCrew makes the
    /// button non-interactive once that index would be past the end of builderCost.
    /// </summary>
    public void BuyBuilderClicked() {
        CurrencyBag cost = new CurrencyBag { gems = GameSettingsManager.Instance.GameSettings.builderCost[PlayerDataManager.Instance.BuilderCount] };
        BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_BuyBuilderTitle"), LocalizationController.instance.Localize("ConfirmPremium_BuyBuilderMessage"),
            cost.gems, null,
            new BuyBuilderWithPremiumListener(this), CurrencySink.PURCHASE_BUILDER);

        gameObject.SetActive(false);
    }

    /// <summary>
    /// Does nothing except show a message when the pack has no purchase record. If the current
    /// discount offer covers this pack, the purchase is made under the offer's titanId with the
    /// pack's iapId passed as the original; otherwise the pack is bought directly.
    /// </summary>
    public static void PremiumPackageClicked(GameSettings.StandardPack package, InAppPurchase iap) {
        if (iap == null) {
            MessageSystem.Instance.Message(LocalizationController.instance.Localize("PremiumShop_BillingNotAvailable"));
            return;
        }

        string origName = "";
        string originalOffer = null;
        string titanId = package.titanId;
        SpecialOffer offer = PlayerDataManager.Instance.GetCurrentDiscountOffer();
        if(offer != null) {
            origName = offer.titanId;
            bool hasActiveDiscountForPack = offer.discounts.ContainsKey(package.titanId);
            if(hasActiveDiscountForPack) {
                originalOffer = iap.iapId;
                titanId = offer.titanId;
            }
        }
        Analytics.EventShopFunnel("Shop_IAP", "select_pack", iap.iapId, iap.priceInMinorUnits, origName);
        IapController.Instance.Purchase(titanId, originalOffer);

        Analytics.GemPackSelected(package);
    }

    public void ConstructionClicked() {
        BuildMenu.Instance.Open();
    }

    private void ConfirmBuilderBought() {
        PlayerDataManager.Instance.BuyBuilder();
    }

    /// <summary>
    /// Adds the skin to the local owned set, equips it on the ship and in player data, then rewires
    /// the button so further clicks only re-equip it, and finally relabels all skin buttons.
    /// </summary>
    public void SkinPurchased(string skinId, TitanButton button)
    {
        availableShipSkins.Add(skinId);
        SceneController.Instance.PlayerShip.SetShipSkin(skinId);
        PlayerDataManager.Instance.BuySkin(skinId);
		PlayerDataManager.Instance.SetShipSkin(skinId);
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() =>
        {
            SceneController.Instance.PlayerShip.SetShipSkin(skinId);
            PlayerDataManager.Instance.SetShipSkin(skinId);
			RefreshShipButtons();
		});
        RefreshShipButtons();
    }

	/// <summary>
	/// True while the player has moved from an offer button to the offer window; cleared by SetTab.
	/// </summary>
	private bool browsingSpecialOffers = false;

	/// <summary>
	/// Null until a sync succeeds; Init resets it to null.
	/// </summary>
	public List<SpecialOffer> specialOffers;

	/// <summary>
	/// Active only on the offers tab. Each registered label shows the time left until startDate in
	/// UTC plus duration seconds, e.g. 30 seconds before the end it formats 30.
	/// </summary>
	public override void TriggerAtInterval() {
		if (lastTab == ShopTab.OFFERS && specialOfferTimers != null) {
			foreach(TextMeshProUGUI textMesh in specialOfferTimers.Keys) {
				SpecialOffer offer = specialOfferTimers[textMesh];
				TimeSpan timeDifference = offer.startDate.ToUniversalTime() + TimeSpan.FromSeconds(offer.duration) - TitanTime.TitanUtcNow();
				float timeRemaining = (float)timeDifference.TotalSeconds;
				textMesh.text = string.Format(LocalizationController.instance.Localize("SpecialOffer_TimeLeft"), Utils.FormatAsDurationDynamic(Mathf.RoundToInt(timeRemaining)));
				
				// An expired timer triggers a rebuild, which drops that offer. StartCoroutine runs
				// up to the first yield at once, so with offers loaded the rebuild assigns a new
				// specialOfferTimers immediately while this loop keeps enumerating the previous
				// dictionary.
				if (timeRemaining < 0) {
					StartCoroutine(updateOfferButtonsAfterLoadingOfferData());
				}
			}
		}
	}
}
