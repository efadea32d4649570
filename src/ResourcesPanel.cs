/*
 * Keeps the HUD's resource counters, storage sliders, builder count, special-offer timer,
 * loyalty-card buttons and energy video-ad button in step with player data. UpdateResources copies
 * target values from PlayerDataManager and the player ship into the player and storage fields, and
 * it refreshes the parts that are not animated. Update then moves each displayed value toward its
 * target every frame with a floored lerp, rewriting texts and sliders and playing a fill sound on
 * increases. TriggerAtInterval counts down the loyalty-card and special-offer timers and starts a
 * server sync once an offer expires. Init must run first, because it caches every child element
 * that the other methods use.
 */
using System.Collections;
using System;
using TMPro;
using ExtensionMethods;
using UnityEngine;
using UnityEngine.UI;

public class ResourcesPanel : TimedScript
{
    public AudioSource coinsFillSource;
    public AudioSource gemsFillSource;
    public GameObject gemMeterInfoPanelPrefab;

    /// <summary>
    /// Lerp factor per second; it is multiplied by Time.deltaTime each frame. Mathf.Lerp clamps t
    /// to 1, so a product of 1 or more jumps straight to the target.
    /// </summary>
    public float speed;
    public AudioSource titaniumFillSource;
    public AudioSource uraniumFillSource;

    public ParticleSystem loyaltyCardCollectionEffect;
    
    private Slider coinSlider;
    private TextMeshProUGUI coinText;
    /// <summary>
    /// The displayed fields hold what the HUD currently shows. The player and storage fields hold
    /// the targets written by UpdateResources, and Update closes the gap between them.
    /// </summary>
    private int displayedCoins;
    private int displayedGems;
    private int displayedStorageCoins;
    private int displayedStorageTitanium;
    private int displayedStorageUranium;
    private int displayedTitanium;
    private int displayedUranium;
    private int displayedTotalBuilders;
    private int displayedBusyBuilders;
    /// <summary>
    /// Set by UpdateResources to mute fill sounds. Update clears it only once every counter has
    /// reached its target.
    /// </summary>
    private bool skipNextUpdateSounds;
    /// <summary>
    /// Makes the first Update after Init snap every counter to its target, with no animation or
    /// sound.
    /// </summary>
    private bool first;
    private TextMeshProUGUI gemText;
    private int playerCoins;
    private int playerGems;
    private int playerTitanium;
    private int playerUranium;
    private int playerBusyBuilders;
    public static ResourcesPanel Instance { get; private set; }
    private GameObject gemMeterInfoPanelInstance;


    private int storageCoins;
    private int storageTitanium;
    private int storageUranium;
    private Slider titaniumSlider;
    private TextMeshProUGUI titaniumText;
    private GameObject uraniumPanel;
    private GameObject coinsPanel;
    private GameObject titaniumPanel;
    private Slider uraniumSlider;
    private TextMeshProUGUI uraniumText;
    private TextMeshProUGUI uraniumTextWithVideoAdButtonActive;
    private TitanButton energyVideoAdButton;
    private int totalBuilders;
    private TextMeshProUGUI builderText;
    private GameObject specialOffer;
    private TextMeshProUGUI specialOfferTimeText;
    /// <summary>
    /// Non-null while the gem meter wait has been started, which blocks a second start.
    /// </summary>
    private Coroutine showingGemMeter;

    private GameObject loyaltyCardClaimButton;
    private GameObject loyaltyCardTimer;
    private TextMeshProUGUI loyaltyCardTimerText;
    private TitanClickable loyaltyCardTimerClickable;


    public void Init()
    {
        Instance = this;
        // Every element is looked up by a fixed hierarchy path, so a missing child makes
        // GetComponent throw on the null result of Find.
        coinText = transform.Find("VerticalAlignment/BasicResources/CoinsPanel/Text").GetComponent<TextMeshProUGUI>();
        uraniumText = transform.Find("VerticalAlignment/BasicResources/UraniumPanel/Text").GetComponent<TextMeshProUGUI>();
        uraniumTextWithVideoAdButtonActive = transform.Find("VerticalAlignment/BasicResources/UraniumPanel/TextWithVideoAd").GetComponent<TextMeshProUGUI>();
        titaniumText = transform.Find("VerticalAlignment/BasicResources/TitaniumPanel/Text").GetComponent<TextMeshProUGUI>();
        gemText = transform.Find("VerticalAlignment/Premium/PremiumPanel/Text").GetComponent<TextMeshProUGUI>();
        // Of the two uranium texts, only one is meant to be visible at a time. The ad button
        // starts hidden until UpdateResources decides whether to show it.
        uraniumTextWithVideoAdButtonActive.gameObject.SetActive(false);
        energyVideoAdButton = transform.Find("VerticalAlignment/BasicResources/UraniumPanel/VideoAdButton").GetComponent<TitanButton>();
        energyVideoAdButton.gameObject.SetActive(false);

        builderText = transform.Find("VerticalAlignment/BasicResources/BuilderPanel/Text").GetComponent<TextMeshProUGUI>();

        coinSlider = transform.Find("VerticalAlignment/BasicResources/CoinsPanel/Slider").GetComponent<Slider>();
        uraniumSlider = transform.Find("VerticalAlignment/BasicResources/UraniumPanel/Slider").GetComponent<Slider>();
        titaniumSlider = transform.Find("VerticalAlignment/BasicResources/TitaniumPanel/Slider").GetComponent<Slider>();

        uraniumPanel = transform.Find("VerticalAlignment/BasicResources/UraniumPanel").gameObject;
        titaniumPanel = transform.Find("VerticalAlignment/BasicResources/TitaniumPanel").gameObject;
        coinsPanel = transform.Find("VerticalAlignment/BasicResources/CoinsPanel").gameObject;

        loyaltyCardClaimButton = transform.Find("VerticalAlignment/Premium/LoyaltyCardClaimButton").gameObject;
        loyaltyCardTimer = transform.Find("VerticalAlignment/Premium/LoyaltyCardTimer").gameObject;
        loyaltyCardTimerText = transform.Find("VerticalAlignment/Premium/LoyaltyCardTimer/Text").GetComponent<TextMeshProUGUI>();
        loyaltyCardTimerClickable = transform.Find("VerticalAlignment/Premium/LoyaltyCardTimer").GetComponent<TitanClickable>();

        first = true;
        // Seeds the displayed values from the numbers already in the UI texts. int.Parse throws if
        // any text is not an integer.
        displayedGems = int.Parse(gemText.text);
        displayedCoins = int.Parse(coinText.text);
        displayedTitanium = int.Parse(titaniumText.text);
        displayedUranium = int.Parse(uraniumText.text);
        displayedTotalBuilders = int.Parse(builderText.text);
        UpdateResources();

        // Called here as well, because UpdateResources can return before reaching its own call,
        // and TriggerAtInterval needs specialOffer to be assigned.
        SetupSpecialOfferTimer();
    }

    public void AddGemMeterInfoPanel()
    {
        // Must be called before ShowGemMeter or CloseGemMeter, which use this instance. The panel
        // is registered as an overlay but starts hidden.
        gemMeterInfoPanelInstance = Instantiate(gemMeterInfoPanelPrefab);
        gemMeterInfoPanelInstance.SetActive(false);
        CommonUi.Instance.AddOverlay(gemMeterInfoPanelInstance);
    }

    public override void TriggerAtInterval()
    {
        if (PlayerDataManager.Instance.CurrentLoyaltyCard != null)
        {
            if (PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime() > TitanTime.TitanUtcNow())
            {
                // Whole seconds until the next claim; the fraction is truncated.
                int durationRemaining = (int)PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime().Subtract(TitanTime.TitanUtcNow()).TotalSeconds;
                loyaltyCardTimerText.text = Utils.FormatAsDurationDynamic(durationRemaining);
            }
            else
            {
                // Once the next claim time has passed, the countdown is swapped for the claim
                // button.
                UpdateLoyaltyCardButtons();
            }
        }

        // The offer countdown is skipped while the banner is hidden.
        if (!specialOffer.activeSelf)
        {
            return;
        }
        var offer = PlayerDataManager.Instance.SpecialOffer;
        // The offer ends duration seconds after its start. For example, a start at T with a
        // duration of 3600 expires at T plus one hour, and then the banner is hidden and a sync is
        // started.
        if (offer == null || offer.startDate.ToUniversalTime() + TimeSpan.FromSeconds(offer.duration) < TitanTime.TitanUtcNow())
        {
            specialOffer.SetActive(false);
            StartCoroutine(PlayerDataManager.Instance.SyncWithServer(false, true));
            return;
        }
        float time = (float)(offer.startDate.ToUniversalTime() + TimeSpan.FromSeconds(offer.duration) - TitanTime.TitanUtcNow()).TotalSeconds;
        // The remaining seconds are rounded; offers with displayTimer off show an empty text.
        specialOfferTimeText.text = offer.displayTimer ? Utils.FormatAsDurationDynamic(Mathf.RoundToInt(time)) : string.Empty;
    }

    public void SetupSpecialOfferTimer()
    {
        specialOffer = transform.Find("VerticalAlignment/SpecialOffer").gameObject;
        if (PlayerDataManager.Instance.SpecialOffer == null)
        {
            specialOffer.SetActive(false);
            return;
        }
        specialOffer.SetActive(true);
        // The time text is looked up only when an offer exists. It stays unset until an offer has
        // first been shown.
        specialOfferTimeText = specialOffer.transform.Find("TimeText").GetComponent<TextMeshProUGUI>();
    }

    public void UpdateResources(bool dontPlaySounds = false)
    {
        // Nothing changes until player data is ready; sounds, targets and buttons all keep their
        // previous state.
        if (!PlayerDataManager.Instance.IsReady)
        {
            return;
        }
        skipNextUpdateSounds = dontPlaySounds;
        playerCoins = PlayerDataManager.Instance.Coins;
        playerUranium = PlayerDataManager.Instance.Uranium;
        playerTitanium = PlayerDataManager.Instance.Titanium;
        playerGems = PlayerDataManager.Instance.Premium;
        totalBuilders = PlayerDataManager.Instance.BuilderCount;
        // Without a loaded ship, the currency targets and the mute flag are still updated, but
        // storage, builders, floaters and buttons keep their old values.
        if (!SceneController.Instance.PlayerShip.Loaded)
        {
            return;
        }
        storageCoins = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.VAULT);
        storageTitanium = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.TITANIUM_STORAGE);
        storageUranium = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE);
        playerBusyBuilders = SceneController.Instance.PlayerShip.BuildShip.BusyBuilders();

        // Builders are shown as free over total, for example "2/3" for 3 builders with 1 busy.
        // Writing the displayed values here means Update has nothing to animate for them.
        builderText.text = (totalBuilders - playerBusyBuilders) + "/" + totalBuilders;
        displayedBusyBuilders = playerBusyBuilders;
        displayedTotalBuilders = totalBuilders;

        // Every room's upgrade floater, text floater and resource piles depend on the amounts just
        // read.
        for (var i = 0; i < SceneController.Instance.PlayerShip.Rooms.Length; i++)
        {
            SceneController.Instance.PlayerShip.Rooms[i].BuildRoom.UpdateUpgradeFloater();
            SceneController.Instance.PlayerShip.Rooms[i].BuildRoom.UpdateTextFloater();
            SceneController.Instance.PlayerShip.Rooms[i].UpdateResourcePiles();
        }

        var bridgeLevel = SceneController.Instance.PlayerShip.Bridge.data.upgradeLevel;
        var values = RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.BridgeUpgradeValue>(RoomType.BRIDGE, bridgeLevel);
        // The uranium panel appears only once the current bridge level allows a reactor or a
        // uranium storage.
        uraniumPanel.SetActive(values.GetAvailableRoom(RoomType.URANIUM_REACTOR) > 0 || values.GetAvailableRoom(RoomType.URANIUM_STORAGE) > 0);

        energyVideoAdButton.SetInteractable(true);
        // The ad button needs four things: an ad ready, the cooldown passed, no ad awaiting a
        // sync, and a refill that fits in storage. For example, 80 uranium plus a 30 refill
        // against a capacity of 100 hides it. RefillEnergyWindow must already be initialized.
        energyVideoAdButton.gameObject.SetActive(AdManager.Instance.VideoAdAvailable() && PlayerDataManager.Instance.EnergyAdAvailableAt.ToUniversalTime() < TitanTime.TitanUtcNow() && RefillEnergyWindow.Instance.energyAdAvailableTimeBeforeServerSync != PlayerDataManager.Instance.EnergyAdAvailableAt && playerUranium + GameSettingsManager.Instance.GameSettings.videoAdSettings.GetTotalRefilledEnergy() <= storageUranium);

        // Exactly one of the two uranium texts is visible, chosen by whether the ad button is
        // shown.
        uraniumText.gameObject.SetActive(!energyVideoAdButton.gameObject.activeSelf);
        uraniumTextWithVideoAdButtonActive.gameObject.SetActive(!uraniumText.gameObject.activeSelf);

        UpdateTooltips(uraniumPanel);
        UpdateTooltips(titaniumPanel);
        UpdateTooltips(coinsPanel);

        SetupSpecialOfferTimer();

        UpdateLoyaltyCardButtons();
    }

    public void BuilderClicked()
    {
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.CREW);
    }

    public void ShopClicked()
    {
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.OFFERS);
    }

    public void ShowGemMeter()
    {
        if (showingGemMeter == null)
        {
            // The wait runs on SceneController, and the stored handle guards against starting it
            // twice.
            showingGemMeter = SceneController.Instance.StartCoroutine(showGemMeterInternal());
        }
    }

    private IEnumerator showGemMeterInternal()
    {
        // Polls every 0.1 seconds until monetization is ready, then opens the popup.
        while (!MonetizationManager.Instance.IsReady)
        {
            yield return new WaitForSeconds(.1f);
        }
        gemMeterInfoPanelInstance.SetActive(true);
        gemMeterInfoPanelInstance.GetComponent<GemMeterInfoPopup>().Open();
    }

    public void CloseGemMeter()
    {
        if (showingGemMeter != null)
        {
            StopCoroutine(showingGemMeter);
            showingGemMeter = null;
        }
        // Hides the panel even if no wait was pending.
        gemMeterInfoPanelInstance.SetActive(false);
    }

    public void PremiumShopClicked()
    {
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS);
        ShowGemMeter();
    }

    public void SpecialOfferClicked()
    {
        // Analytics reads SpecialOffer.titanId, so this needs a current offer; the banner is only
        // active when SetupSpecialOfferTimer found one.
        CommonUi.Instance.CloseAllOverlays();
        Analytics.SpecialOfferOpened(PlayerDataManager.Instance.SpecialOffer.titanId);
        CommonUi.Instance.DisplayNewSpecialOffer();
    }

    private void Update()
    {
        // Runs TimedScript's update as well, which TriggerAtInterval depends on.
        base.Update();
        if (first)
        {
            // The first frame after Init writes the targets straight to the UI and returns before
            // any animation.
            displayedCoins = playerCoins;
            coinText.text = displayedCoins.ToString();
            coinSlider.value = Mathf.Clamp01((float)displayedCoins / storageCoins);
            displayedStorageCoins = storageCoins;

            displayedTitanium = playerTitanium;
            titaniumText.text = displayedTitanium.ToString();
            titaniumSlider.value = Mathf.Clamp01((float)displayedTitanium / storageTitanium);
            displayedStorageTitanium = storageTitanium;

            displayedUranium = playerUranium;
            uraniumText.text = displayedUranium.ToString();
            uraniumTextWithVideoAdButtonActive.text = uraniumText.text;
            uraniumSlider.value = Mathf.Clamp01((float)displayedUranium / storageUranium);
            displayedStorageUranium = storageUranium;

            displayedBusyBuilders = playerBusyBuilders;
            builderText.text = (totalBuilders - displayedBusyBuilders) + "/" + totalBuilders;
            displayedTotalBuilders = totalBuilders;

            displayedGems = playerGems;
            gemText.text = displayedGems.ToString();

            first = false;
            return;
        }


        // Stays true only if no counter differs from its target this frame; it is used to clear
        // the sound mute.
        var allResourcesMatch = true;

        if (displayedCoins != playerCoins || displayedStorageCoins != storageCoins)
        {
            allResourcesMatch = false;
            // Sound plays only on an increase and is not restarted while it is already playing.
            if (!skipNextUpdateSounds && displayedCoins < playerCoins && !coinsFillSource.isPlaying)
            {
                coinsFillSource.Play();
            }
            // A storage change alone still refreshes the slider, even when the amount matches.
            var newCoins = displayedCoins;

            if (playerCoins != displayedCoins)
            {
                // Moves a fraction of the remaining gap each frame: from 100 toward 200 with t of
                // 0.1 gives 110.
                newCoins = Mathf.FloorToInt(Mathf.Lerp(displayedCoins, playerCoins, speed * Time.deltaTime));
                // Flooring can stall near the target, for example 199 toward 200 gives 199.1,
                // which floors to 199, so the value snaps to the target instead.
                if (newCoins == displayedCoins)
                {
                    newCoins = playerCoins;
                }
            }

            if (newCoins != displayedCoins || displayedStorageCoins != storageCoins)
            {
                displayedCoins = newCoins;
                coinText.text = displayedCoins.ToString();
                coinSlider.value = Mathf.Clamp01((float)displayedCoins / storageCoins);
                displayedStorageCoins = storageCoins;
            }
        }

        // Titanium follows the same steps as coins.
        if (displayedTitanium != playerTitanium || displayedStorageTitanium != storageTitanium)
        {
            allResourcesMatch = false;
            if (!skipNextUpdateSounds && displayedTitanium < playerTitanium && !titaniumFillSource.isPlaying)
            {
                titaniumFillSource.Play();
            }
            int newTitanium = displayedTitanium;

            if (playerTitanium != displayedTitanium)
            {
                newTitanium = Mathf.FloorToInt(Mathf.Lerp(displayedTitanium, playerTitanium, speed * Time.deltaTime));
                if (newTitanium == displayedTitanium)
                {
                    newTitanium = playerTitanium;
                }
            }

            if (newTitanium != displayedTitanium || displayedStorageTitanium != storageTitanium)
            {
                displayedTitanium = newTitanium;
                titaniumText.text = displayedTitanium.ToString();
                titaniumSlider.value = Mathf.Clamp01((float)displayedTitanium / storageTitanium);
                displayedStorageTitanium = storageTitanium;
            }
        }

        if (displayedUranium != playerUranium || displayedStorageUranium != storageUranium)
        {
            allResourcesMatch = false;
            if (!skipNextUpdateSounds && displayedUranium < playerUranium && !uraniumFillSource.isPlaying)
            {
                uraniumFillSource.Play();
            }
            int newUranium = displayedUranium;

            if (playerUranium != displayedUranium)
            {
                newUranium = Mathf.FloorToInt(Mathf.Lerp(displayedUranium, playerUranium, speed * Time.deltaTime));
                if (newUranium == displayedUranium)
                {
                    newUranium = playerUranium;
                }
            }

            if (newUranium != displayedUranium || displayedStorageUranium != storageUranium)
            {
                displayedUranium = newUranium;
                uraniumText.text = displayedUranium.ToString();
                // The ad-variant text is kept identical so that switching between the two texts
                // shows the same number.
                uraniumTextWithVideoAdButtonActive.text = uraniumText.text;
                uraniumSlider.value = Mathf.Clamp01((float)displayedUranium / storageUranium);
                displayedStorageUranium = storageUranium;
            }
        }
        // Gems have no storage cap or slider, so only the amount is animated.
        if (displayedGems != playerGems)
        {
            allResourcesMatch = false;
            if (!skipNextUpdateSounds && displayedGems < playerGems && !gemsFillSource.isPlaying)
            {
                gemsFillSource.Play();
            }
            int newGems = displayedGems;

            if (playerGems != displayedGems)
            {
                newGems = Mathf.FloorToInt(Mathf.Lerp(displayedGems, playerGems, speed * Time.deltaTime));
                if (newGems == displayedGems)
                {
                    newGems = playerGems;
                }
            }

            if (newGems != displayedGems)
            {
                displayedGems = newGems;
                gemText.text = displayedGems.ToString();
            }
        }
        // Animates the busy builder count with no sound; the text shows free over total.
        if (displayedBusyBuilders != playerBusyBuilders || displayedTotalBuilders != totalBuilders)
        {
            allResourcesMatch = false;
            int newBuilders = displayedBusyBuilders;
            if (playerBusyBuilders != displayedBusyBuilders)
            {
                newBuilders = Mathf.FloorToInt(Mathf.Lerp(displayedBusyBuilders, playerBusyBuilders, speed * Time.deltaTime));
                if (newBuilders == displayedBusyBuilders)
                {
                    newBuilders = playerBusyBuilders;
                }
            }
            if (newBuilders != displayedBusyBuilders || displayedTotalBuilders != totalBuilders)
            {
                displayedBusyBuilders = newBuilders;
                builderText.text = (totalBuilders - displayedBusyBuilders) + "/" + totalBuilders;
                displayedTotalBuilders = totalBuilders;
            }
        }

        // The mute lasts through the whole animation and ends only once every counter has settled.
        if (skipNextUpdateSounds && allResourcesMatch)
        {
            skipNextUpdateSounds = false;
        }
    }

    public void UpdateTooltips(GameObject resourcePanel)
    {
        RoomType producerRoom, storageRoom;
        // Each panel maps to its producer room and storage room. Any other object throws.
        if (resourcePanel == titaniumPanel)
        {
            producerRoom = RoomType.TITANIUM_FOUNDRY;
            storageRoom = RoomType.TITANIUM_STORAGE;
        }
        else if (resourcePanel == uraniumPanel)
        {
            producerRoom = RoomType.URANIUM_REACTOR;
            storageRoom = RoomType.URANIUM_STORAGE;
        }
        else if (resourcePanel == coinsPanel)
        {
            producerRoom = RoomType.TRADE_CENTER;
            storageRoom = RoomType.VAULT;
        }
        else
        {
            throw new TitanException("unknown resource panel tooltip to generate! " + resourcePanel.name);
        }

        float productionSpeed = SceneController.Instance.PlayerShip.GetProductionSpeed(producerRoom);
        int territorySpeed = 0;
        // Territory production applies only to the coins panel, and only when map resources exist.
        if (producerRoom == RoomType.TRADE_CENTER && PlayerDataManager.Instance.MapResources != null)
        {
            territorySpeed = PlayerDataManager.Instance.MapResources.speed;
        }
        int maxCapacity = SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(storageRoom);

        string tooltip;
        // A positive territory speed picks the format that includes it. Both formats receive the
        // same three arguments.
        if (territorySpeed > 0)
        {
            tooltip = string.Format(LocalizationController.instance.Localize("Resource_Panel_Tooltip"), Mathf.RoundToInt(productionSpeed), territorySpeed, maxCapacity);
        }
        else
        {
            tooltip = string.Format(LocalizationController.instance.Localize("Resource_Panel_Tooltip_NoTerritory"), Mathf.RoundToInt(productionSpeed), territorySpeed, maxCapacity);
        }
        resourcePanel.GetComponent<TitanClickable>()
                     .SetText(tooltip);
    }

    public void LoyaltyCardClaimClicked()
    {
        // Claims first, so the button refresh below sees the updated card.
        PlayerDataManager.Instance.ClaimLoyaltyCardReward();

        ParticleSystem instantiatedEffect = Instantiate(loyaltyCardCollectionEffect);
        RectTransform collector = (RectTransform)loyaltyCardClaimButton.transform;
        // The UI camera's screen position of the button's effect anchor is converted into the
        // overlay camera's world space, so the particles appear over the button.
        Vector3 collectionScreenPoint = CommonUi.Instance.UiCamera.WorldToScreenPoint(collector.transform.Find("CollectEffectPosition").position);
        Vector3 collectionWorldPoint = CameraControl.Instance.CameraModelOverlay.ScreenToWorldPoint(collectionScreenPoint);
        instantiatedEffect.transform.position = collectionWorldPoint;
        instantiatedEffect.Play();

        UpdateLoyaltyCardButtons();
        if (PlayerDataManager.Instance.CurrentLoyaltyCard != null)
        {
            // If a card remains, the countdown text is filled at once instead of waiting for the
            // next interval.
            TriggerAtInterval();
        }
    }

    public void UpdateLoyaltyCardButtons()
    {
        // Both buttons are hidden first, so at most one is shown and neither is shown for a
        // missing or ended card.
        loyaltyCardTimer.SetActive(false);
        loyaltyCardClaimButton.SetActive(false);
        if (PlayerDataManager.Instance.CurrentLoyaltyCard == null || PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd < TitanTime.TitanUtcNow())
        {
            return;
        }
        if (PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardNext.ToUniversalTime() < TitanTime.TitanUtcNow())
        {
            loyaltyCardClaimButton.SetActive(true);
        }
        else
        {
            loyaltyCardTimer.SetActive(true);
            // Whole days are truncated and one is added: 2.5 days left shows 3.
            int daysRemaining =
                (int)PlayerDataManager.Instance.CurrentLoyaltyCard.loyaltyCardEnd.Subtract(TitanTime.TitanUtcNow()).TotalDays + 1;

            loyaltyCardTimerClickable.SetText(string.Format(LocalizationController.instance.Localize("LoyaltyCard_Timer_Tooltip"), daysRemaining));
        }
    }

    public void EnergyVideoAdClicked()
    {
        // Opens the dialog with no close callback.
        RefillEnergyWindow.Instance.Show();
    }
}
