/*
 * Drives the gacha preview window. It shows what a single and a multi roll cost for the chosen
 * gacha type, fills a horizontally auto-scrolling grid of pooled reward cards, and starts rolls.
 * Init caches child components by hierarchy path and must run before Setup or Update use them.
 * Setup fixes the cost display, the single-roll payment kind and the button states, records the
 * type, then starts a coroutine. That coroutine fills the featured panel and the grid once hero
 * types exist. The click handlers reuse the recorded type and payment kind; gem payments go
 * through a confirmation panel that calls back into this window as its listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Implements the confirm-premium listener so that gem purchases finish in PremiumPaymentConfirmed
/// or PremiumPaymentCancelled.
/// </summary>
public class GachaPreviewWindow : MonoBehaviour, ConfirmPremiumPanel.IConfirmPremiumListener
{
    public GachaRewardPreviewCard rewardCardPrefab;
    /// <summary>
    /// Content shift per second, in UI units, during auto-scroll. Update caps the frame time at 0.1
    /// s, so one frame moves the content at most a tenth of this value.
    /// </summary>
    public float autoScrollSpeed;

    TextMeshProUGUI singleCostText;
    TextMeshProUGUI multiCostText;

    Image singleCostIcon;
    Image multiCostIcon;

    TitanButton singleButton;
    TitanButton multiButton;

    StarContainer featuredStarContainer;

    Image featuredHeroImage;

    GameObject featureElite;
    GameObject featureLegendary;

    Image featuredCurrencyImage;
    TextMeshProUGUI featuredText;

    Transform rewardGrid;

    /// <summary>
    /// The type given to the last successful Setup call; every click handler rolls this type.
    /// </summary>
    private GachaUi.GachaType currentType;
    /// <summary>
    /// Set by the click handlers before a possible confirmation, so PremiumPaymentConfirmed knows
    /// whether to do a single or a multi roll.
    /// </summary>
    private bool currentIsMulti;
    /// <summary>
    /// Payment chosen by Setup for the single roll; multi rolls pick their payment in MultiClicked.
    /// </summary>
    private GachaUi.GachaPayment singlePaymentType;

    private ScrollRect scrollRect;
    /// <summary>
    /// Turned on when the grid is refilled. A click on the scroll view or a visible tooltip turns
    /// it off, and only the next refill turns it on again.
    /// </summary>
    private bool autoScroll;
    /// <summary>
    /// Width of one grid column. Update shifts the content back by this amount whenever it moves a
    /// card to the end.
    /// </summary>
    private int autoScrollStep;

    private TextMeshProUGUI guaranteedText;

    /// <summary>
    /// Looks up every widget by a fixed child path, so renaming or moving any of these children
    /// makes Find return null and the following GetComponent throw. It also writes the localized
    /// static labels.
    /// </summary>
    public void Init()
    {
        singleCostText = transform.Find("SingleCostPanel/Text").GetComponent<TextMeshProUGUI>();
        multiCostText = transform.Find("MultiCostPanel/Text").GetComponent<TextMeshProUGUI>();
        singleCostIcon = transform.Find("SingleCostPanel/Icon").GetComponent<Image>();
        multiCostIcon = transform.Find("MultiCostPanel/Icon").GetComponent<Image>();

        singleButton = transform.Find("SingleButton").GetComponent<TitanButton>();
        multiButton = transform.Find("MultiButton").GetComponent<TitanButton>();

        featuredStarContainer = transform.Find("Featured/StarContainer").GetComponent<StarContainer>();
        featuredHeroImage = transform.Find("Featured/Hero").GetComponent<Image>();
        featureElite = transform.Find("Featured/Elite").gameObject;
        featureLegendary = transform.Find("Featured/Legendary").gameObject;
        featuredCurrencyImage = transform.Find("Featured/Currency").GetComponent<Image>();
        featuredText = transform.Find("Featured/Text").GetComponent<TextMeshProUGUI>();

        rewardGrid = transform.Find("ScrollView/Content/Grid");

        scrollRect = transform.Find("ScrollView").GetComponent<ScrollRect>();

        GridLayoutGroup gridLayout = rewardGrid.GetComponent<GridLayoutGroup>();
        // Cell width plus horizontal spacing, rounded to whole units; for example a width of 180
        // and spacing of 20.4 give 200.
        autoScrollStep = Mathf.RoundToInt(gridLayout.cellSize.x + gridLayout.spacing.x);

        transform.Find("Featured/Banner/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("GachaPreview_Featured");
        transform.Find("SingleButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("GachaPreview_SingleButton");
        // The multi button label is a format string filled with multiCount.
        transform.Find("MultiButton/Text").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("GachaPreview_MultiButton"), GameSettingsManager.Instance.GameSettings.gacha.multiCount);

        guaranteedText = transform.Find("MultiButton/GuaranteedText").GetComponent<TextMeshProUGUI>();
        guaranteedText.text = LocalizationController.instance.Localize("GachaPreview_Guaranteed");
    }

    /// <summary>
    /// Chooses, per type, which currency the single roll uses, fills the cost icons and texts, and
    /// enables or disables the buttons. Then it records the type and starts the reward preview.
    /// </summary>
    public void Setup(GachaUi.GachaType type)
    {
        switch (type)
        {
            case GachaUi.GachaType.NORMAL:
                // Normal rolls are always priced in normal tickets, so both icons show the ticket
                // sprite taken from the first display of a one-ticket bag.
                singleCostIcon.overrideSprite = new CurrencyBag { normalGachaTicket = 1 }.GetDisplays()[0].icon;
                multiCostIcon.overrideSprite = new CurrencyBag { normalGachaTicket = 1 }.GetDisplays()[0].icon;

                // A positive wait means the free roll is still on cooldown. The single roll then
                // costs one ticket, and its cost turns red when no ticket is held.
                if (PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() > 0)
                {
                    singleCostText.text = "1";
                    singlePaymentType = GachaUi.GachaPayment.TICKET;

                    if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= 1)
                    {
                        singleCostText.color = Color.white;
                    }
                    else
                    {
                        singleCostText.color = Properties.instance.notEnoughResourcesColor;
                    }
                }
                else
                {
                    singleCostText.text = LocalizationController.instance.Localize("Gacha_Free");
                    singleCostText.color = Color.white;
                    singlePaymentType = GachaUi.GachaPayment.FREE;
                }

                multiCostText.text = GameSettingsManager.Instance.GameSettings.gacha.multiCount.ToString();

                // For example, with multiCount 10 and 7 tickets held, the text turns red and the
                // multi button below is disabled.
                if (PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= GameSettingsManager.Instance.GameSettings.gacha.multiCount)
                {
                    multiCostText.color = Color.white;
                }
                else
                {
                    multiCostText.color = Properties.instance.notEnoughResourcesColor;
                }

                // The single button works when a free roll is ready or at least one ticket is
                // held, which matches the branch above.
                singleButton.SetInteractable(PlayerDataManager.Instance.SecondsToNextFreeNormalGachaRoll() <= 0 || PlayerDataManager.Instance.CurrencyBag.normalGachaTicket > 0);
                multiButton.SetInteractable(PlayerDataManager.Instance.CurrencyBag.normalGachaTicket >= GameSettingsManager.Instance.GameSettings.gacha.multiCount);

                guaranteedText.gameObject.SetActive(false);

                break;
            case GachaUi.GachaType.PREMIUM:
                // Premium costs are never tinted and both buttons stay enabled, whatever the
                // balance.
                singleCostText.color = Color.white;
                multiCostText.color = Color.white;

                singleButton.SetInteractable(true);
                multiButton.SetInteractable(true);

                // The payment for a premium single roll is picked in this order: a free roll if
                // its cooldown is over, else a premium ticket, else gems.
                if (PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll() <= 0)
                {
                    singleCostIcon.overrideSprite = new CurrencyBag { premiumGachaTicket = 1 }.GetDisplays()[0].icon;
                    singleCostText.text = LocalizationController.instance.Localize("Gacha_Free");
                    singlePaymentType = GachaUi.GachaPayment.FREE;
                }
                else if (PlayerDataManager.Instance.CurrencyBag.premiumGachaTicket > 0)
                {
                    singleCostIcon.overrideSprite = new CurrencyBag { premiumGachaTicket = 1 }.GetDisplays()[0].icon;
                    singleCostText.text = "1";
                    singlePaymentType = GachaUi.GachaPayment.TICKET;
                }
                else
                {
                    singleCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
                    singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice.ToString();
                    singlePaymentType = GachaUi.GachaPayment.GEMS;
                }

                multiCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
                // The multi roll is always priced in gems, as multiCount times the single gem
                // price; for example 10 × 300 gives 3000.
                multiCostText.text = (GameSettingsManager.Instance.GameSettings.gacha.multiCount * GameSettingsManager.Instance.GameSettings.gacha.premiumSingleGemPrice).ToString();

                guaranteedText.gameObject.SetActive(true);

                break;
            case GachaUi.GachaType.EVENT:
                singleCostText.color = Color.white;
                multiCostText.color = Color.white;

                singleButton.SetInteractable(true);
                multiButton.SetInteractable(true);

                // Event gachas have no free roll. A held event ticket pays for the single roll;
                // otherwise gems do.
                if (PlayerDataManager.Instance.CurrencyBag.eventGachaTicket > 0)
                {
                    singleCostIcon.overrideSprite = new CurrencyBag { eventGachaTicket = 1 }.GetDisplays()[0].icon;
                    singleCostText.text = "1";
                    singlePaymentType = GachaUi.GachaPayment.TICKET;
                }
                else
                {
                    singleCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
                    singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice.ToString();
                    singlePaymentType = GachaUi.GachaPayment.GEMS;
                }

                multiCostIcon.overrideSprite = new CurrencyBag { gems = 1 }.GetDisplays()[0].icon;
                multiCostText.text = (GameSettingsManager.Instance.GameSettings.gacha.multiCount * GameSettingsManager.Instance.GameSettings.gacha.eventSingleGemPrice).ToString();

                guaranteedText.gameObject.SetActive(true);

                break;
            // Star gachas only offer a single roll paid in shards. The multi cost icon keeps
            // whatever sprite the previous Setup call left on it.
            case GachaUi.GachaType.GACHA4STAR:
                singleCostIcon.overrideSprite = GachaUi.GetGachaCost(type, GachaUi.GachaPayment.SHARDS).GetDisplays()[0].icon;
                singleCostText.color = Color.white;
                multiCostText.color = Color.white;

                singleButton.SetInteractable(true);
                // Multi is disabled here because MultiClicked has no payment case for star gachas
                // and throws.
                multiButton.SetInteractable(false);

                singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.gacha4StarCost.ToString();

                guaranteedText.gameObject.SetActive(false);
                singlePaymentType = GachaUi.GachaPayment.SHARDS;

                break;
            case GachaUi.GachaType.GACHA5STAR:
                singleCostIcon.overrideSprite = GachaUi.GetGachaCost(type, GachaUi.GachaPayment.SHARDS).GetDisplays()[0].icon;
                singleCostText.color = Color.white;
                multiCostText.color = Color.white;

                singleButton.SetInteractable(true);
                multiButton.SetInteractable(false);

                singleCostText.text = GameSettingsManager.Instance.GameSettings.gacha.gacha5StarCost.ToString();

                guaranteedText.gameObject.SetActive(false);
                singlePaymentType = GachaUi.GachaPayment.SHARDS;

                break;
            default:
                throw new ArgumentOutOfRangeException("type", type, null);
        }

        // Recorded only after the switch, so a type that throws leaves the previous type in place.
        currentType = type;

        // Started on the scene controller rather than on this component, so deactivating this
        // window does not stop the coroutine.
        SceneController.Instance.StartCoroutine(SetupRewardPreview(type));

    }

    /// <summary>
    /// Fills the featured panel and rebuilds the card grid from the preview settings, then restarts
    /// auto-scroll from the left edge.
    /// </summary>
    private IEnumerator SetupRewardPreview(GachaUi.GachaType type)
    {
        // Wait for HeroTypes to be ready
        while (GachaUi.Instance.HeroTypes == null)
        {
            // Polls every 0.1 s with no time limit, so the preview stays empty until hero types
            // are loaded.
            yield return new WaitForSeconds(0.1f);
        }

        GameSettings.GachaPreview previewSettings;
        // Special case for gacha 4 and 5
        if (type == GachaUi.GachaType.GACHA4STAR)
        {
            // Star gachas have no preview entry of their own: the 4-star one borrows the premium
            // list and the 5-star one borrows the event list.
            previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.PREMIUM];
        }
        else if (type == GachaUi.GachaType.GACHA5STAR)
        {
            previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[GachaUi.GachaType.EVENT];
        }
        else
        {
            previewSettings = GameSettingsManager.Instance.GameSettings.gacha.gachaPreview[type];            
        }

        // Feature
        var featured = previewSettings.content[0];
        // By default the first content entry is featured. For event gachas, when a current or next
        // event expedition exists, its rewarded hero replaces that entry.
        if (type == GachaUi.GachaType.EVENT)
        {
            var current = GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha();
            if (current != null)
            {
                featured = current.eventExpeditionSettings.rewardedHeroTypeId;
            }
        }

        // Entries are plain ids. An id naming a currency gets the currency icon with no stars or
        // rarity badges; any other id is looked up as a hero type.
        if (CurrencyBag.IsCurrency(featured))
        {
            featuredHeroImage.gameObject.SetActive(false);
            featuredCurrencyImage.gameObject.SetActive(true);
            featuredStarContainer.gameObject.SetActive(false);
            featureElite.SetActive(false);
            featureLegendary.SetActive(false);

            featuredCurrencyImage.overrideSprite = CurrencyBag.GetCurrencyIcon(featured);
            featuredText.text = CurrencyBag.GetLocalizedName(featured);
        }
        else
        {
            featuredHeroImage.gameObject.SetActive(true);
            featuredCurrencyImage.gameObject.SetActive(false);

            var featuredHeroType = GachaUi.Instance.GetHeroType(featured);
            // The featured hero is shown with full stars at its type's maximum.
            featuredStarContainer.Set(featuredHeroType.maxStars, featuredHeroType.maxStars);
            featureElite.SetActive(featuredHeroType.GetRarityType() == Hero.HeroRarityType.ELITE);
            featureLegendary.SetActive(featuredHeroType.GetRarityType() == Hero.HeroRarityType.LEGENDARY);
            featuredStarContainer.gameObject.SetActive(true);

            featuredHeroImage.overrideSprite = featuredHeroType.GetFullImage();
            featuredText.text = featuredHeroType.GetLocalizedName();
        }

        // Reset all current display objects
        List<GameObject> toReset = new List<GameObject>();
        // Children are copied into a list first, so the grid's transform is not enumerated while
        // its cards are handed back to the pool.
        foreach (Transform item in rewardGrid)
        {
            toReset.Add(item.gameObject);
        }

        foreach (var remove in toReset)
        {
            ObjectPoolManager.Instance.Reset(remove);
        }

        // Add all current rewards
        foreach (var reward in previewSettings.content)
        {
            GachaRewardPreviewCard instance = ObjectPoolManager.Instance.Get(rewardCardPrefab.gameObject).GetComponent<GachaRewardPreviewCard>();
            // Passing false keeps the card's local layout values instead of its world position, so
            // the grid can lay it out.
            instance.transform.SetParent(rewardGrid, false);
            instance.UpdateDisplay(reward);
        }

        // Auto-scroll is re-enabled on every refill, even if the player stopped it earlier.
        autoScroll = true;
        scrollRect.horizontalNormalizedPosition = 0;
    }

    /// <summary>
    /// Moves the content left each frame. Near the right end, it moves the leftmost card to the end
    /// and shifts the content back by one column, so the strip loops without reaching its edge.
    /// </summary>
    void Update()
    {
        // Rough share of the content width taken by one card. With 10 cards it is 0.1, so a card
        // is recycled once the position passes 0.8.
        float referenceNormalizedWidth = 1f / rewardGrid.childCount;
        // An open tooltip stops auto-scroll, and it stays stopped until the next refill.
        if (Tooltip.Instance.gameObject.activeSelf)
        {
            autoScroll = false;
        }

        if (!autoScroll)
        {
            return;
        }
        // The frame time is capped at 0.1 s, so one long frame cannot jump the content far past
        // the recycle threshold.
        scrollRect.content.anchoredPosition -= new Vector2(autoScrollSpeed * Mathf.Min(Time.deltaTime, 0.1f), 0);
        if (scrollRect.horizontalNormalizedPosition > 1 - referenceNormalizedWidth * 2)
        {
            // Moving the first card to the end shifts every card one column left. Adding
            // autoScrollStep back cancels that shift, so the view does not jump.
            rewardGrid.GetChild(0).SetAsLastSibling();
            scrollRect.content.anchoredPosition += new Vector2(autoScrollStep, 0);
        }
    }

    /// <summary>
    /// Gem payments open a confirmation panel and wait for the listener callbacks; other payments
    /// roll at once. currentIsMulti is set first because PremiumPaymentConfirmed reads it later.
    /// </summary>
    public void SingleClicked()
    {
        currentIsMulti = false;
        CurrencyBag cost = GachaUi.GetGachaCost(currentType, singlePaymentType);
        if (singlePaymentType == GachaUi.GachaPayment.GEMS)
        {
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_GachaSingleTitle"), LocalizationController.instance.Localize("ConfirmPremium_GachaSingleMessage"), cost.gems, null,
                this, CurrencySink.GACHA_PURCHASE);
        }
        else
        {
            GachaUi.Instance.Gacha(currentType, singlePaymentType);
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
    }

    /// <summary>
    /// Picks the multi payment from the current type: tickets for normal, gems for premium and
    /// event. Star gacha types throw here, which is why Setup disables the multi button for them.
    /// </summary>
    public void MultiClicked()
    {
        currentIsMulti = true;
        GachaUi.GachaPayment paymentType;
        switch (currentType)
        {
            case GachaUi.GachaType.NORMAL:
                paymentType = GachaUi.GachaPayment.TICKET;
                break;
            case GachaUi.GachaType.PREMIUM:
            case GachaUi.GachaType.EVENT:
                paymentType = GachaUi.GachaPayment.GEMS;
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // The true flag asks for the multi price, which matches the roll call below.
        CurrencyBag cost = GachaUi.GetGachaCost(currentType, paymentType, true);
        if (paymentType == GachaUi.GachaPayment.GEMS)
        {
            BuildUi.Instance.ShowConfirmPremiumPanel(LocalizationController.instance.Localize("ConfirmPremium_GachaMultiTitle"), LocalizationController.instance.Localize("ConfirmPremium_GachaMultiMessage"), cost.gems, null,
                this, CurrencySink.GACHA_PURCHASE);
        }
        else
        {
            GachaUi.Instance.Gacha(currentType, paymentType, true);
            CommonUi.Instance.SwitchOverlay(gameObject, true);
        }
    }

    public void CloseClicked()
    {
        CommonUi.Instance.SwitchOverlay(GachaUi.Instance.GachaSelectionInstance.gameObject, true);
    }

    /// <summary>
    /// Called by the confirmation panel. The cost argument is not used; the roll always pays in
    /// gems and is single or multi according to currentIsMulti.
    /// </summary>
    public void PremiumPaymentConfirmed(CurrencyBag cost)
    {
        GachaUi.Instance.Gacha(currentType, GachaUi.GachaPayment.GEMS, currentIsMulti);
    }

    public void PremiumPaymentCancelled()
    {
        // Shows this window again as the overlay after the player declines the gem payment.
        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }

    public void ScrollRectClicked()
    {
        // Any click on the scroll view stops auto-scroll until the grid is refilled.
        autoScroll = false;
    }
}
