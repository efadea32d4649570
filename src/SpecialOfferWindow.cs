/*
 * Shows a given special offer in a timed window with a countdown. Init caches the reward
 * container, countdown text and big icon, and must run before UpdateUI. UpdateUI stores the offer,
 * fills texts by offer category, lists normal and bonus rewards with name labels, sets the large
 * image, and runs the interval check once so the countdown is filled at once. TriggerAtInterval
 * closes all overlays when the stored offer is gone, changed or expired. Buying branches three
 * ways by category, and disabling the window can reopen the shop's offers tab before reporting the
 * offer as canceled.
 */
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpecialOfferWindow : TimedScript
{
    private static SpecialOfferWindow instance;
    public GameObject specialOfferLabelPrefab;
    public Sprite badgeIcon;
    public Sprite defaultIcon;
    private TextMeshProUGUI timeLeftText;
    private LootDisplayContainer lootDisplayContainer;
    private Image bigIcon;
    private string lastTitanId;
    private SpecialOffer offer;
    private bool openOfferShopOnClosing;

    public static SpecialOfferWindow Instance => instance;

    public void Init()
    {
        SpecialOfferWindow.instance = this;
        this.lootDisplayContainer = this.transform.Find("ScrollView/Content").GetComponent<LootDisplayContainer>();
        this.timeLeftText = this.transform.Find("TimeLeftPanel/TimeLeftText").GetComponent<TextMeshProUGUI>();
        this.bigIcon = this.transform.Find("BigIcon").GetComponent<Image>();
        // The gem icon stays hidden unless UpdateUI shows it for a gem-priced pack.
        this.transform.Find("BuyButton/Gems").gameObject.SetActive(false);
    }

    public void UpdateUI(SpecialOffer offerData, bool openOfferShopOnClosing = false)
    {
        this.offer = offerData;
        // Read by OnDisable, which opens the offers tab once and then clears it.
        this.openOfferShopOnClosing = openOfferShopOnClosing;
        InAppPurchase iap = PlayerDataManager.Instance.GetIAP(this.offer.titanId);
        this.transform.Find("PackName").GetComponent<TextMeshProUGUI>().text = this.offer.GetLocalizedTitle();
        TextMeshProUGUI component1 = this.transform.Find("Description").GetComponent<TextMeshProUGUI>();
        component1.text = this.offer.GetLocalizedDescription();
        this.transform.Find("Title/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Discount_C_Repeat_Title") + "!";
        this.transform.Find("TimeLeftPanel/Label").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("Limited_Time_Offer");
        // The badge holds the old price and the discount; its visibility decides below whether the
        // discount texts are filled.
        Transform transform = this.transform.Find("Badge");
        // Old price is the store price times the worth factor, cast to int; with no IAP entry it
        // is left blank.
        this.transform.Find("Badge/OldPrice").GetComponent<TextMeshProUGUI>().text = iap != null ? string.Format(LocalizationController.instance.Localize("SpecialOffer_ValueOf"), iap.currencySymbol, (int) (iap.priceInMajorUnit * this.offer.originalWorthFactor)) : string.Empty;
        switch (this.offer.offerCategory)
        {
            case OfferCategory.PACK:
            case OfferCategory.PACK_SMALL:
            case OfferCategory.PACK_LARGE:
                component1.alignment = TextAlignmentOptions.TopLeft;
                transform.gameObject.SetActive(true);
                // With no IAP entry, the button falls back to the localized buy text with an empty
                // price.
                this.transform.Find("BuyButton/Text").GetComponent<TextMeshProUGUI>().text = iap != null ? iap.price : string.Format(LocalizationController.instance.Localize("Offer_Buy"), string.Empty);
                break;
            case OfferCategory.DISCOUNT:
                component1.alignment = TextAlignmentOptions.MidlineLeft;
                this.transform.Find("BuyButton/Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("SpecialOffer_GoToShop");
                transform.gameObject.SetActive(false);
                break;
            // This branch leaves the badge visibility and the description alignment as they were.
            case OfferCategory.NON_MONEY_PACK:
                this.transform.Find("BuyButton/Text").GetComponent<TextMeshProUGUI>().text = this.offer.cost.gems.ToString();
                this.transform.Find("BuyButton/Gems").gameObject.SetActive(true);
                break;
        }
        if (transform.gameObject.activeSelf)
        {
            // Same formula as the pack window: a worth factor of 4 gives 100 - 25 = 75%.
            string str = (int) (100f - 100f / this.offer.originalWorthFactor) + "%";
            this.transform.Find("Badge/Amount").GetComponent<TextMeshProUGUI>().text = str;
            this.transform.Find("Badge/DiscountLabel").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("SpecialOffer_Off");
        }
        this.ClearContent();
        this.AddContent(this.offer.universalRewards, false);
        this.AddContent(this.offer.universalRewardsBonus, true);
        Vector3 ls;
        this.bigIcon.sprite = this.offer.GetLargeImage(out ls);
        this.bigIcon.transform.localScale = ls;
        this.lastTitanId = this.offer.titanId;
        // Run once now so the countdown text and timer visibility are set right away.
        this.TriggerAtInterval();
    }

    private void AddContent(UniversalReward reward, bool isBonus)
    {
        if (reward == null)
            return;
        this.AddPackageContent(reward.GetDisplays(false), isBonus);
    }

    public override void TriggerAtInterval()
    {
        // A null offer closes the window, and the check below then returns without touching the
        // countdown.
        if (this.offer == null || this.offer.titanId != this.lastTitanId)
            this.CloseClicked();
        if (!(this.timeLeftText != (UnityEngine.Object) null) || this.offer == null)
            return;
        // Seconds left are the offer start in UTC plus its duration minus the current game time:
        // start 10:00, duration 3600 s, now 10:30 gives 1800.
        float totalSeconds = (float) (this.offer.startDate.ToUniversalTime() + System.TimeSpan.FromSeconds((double) this.offer.duration) - TitanTime.TitanUtcNow()).TotalSeconds;
        this.timeLeftText.text = Mathf.RoundToInt(totalSeconds).FormatAsDurationDynamic();
        // The whole time panel is hidden when the offer asks for no timer, yet the window still
        // closes on expiry.
        this.timeLeftText.transform.parent.gameObject.SetActive(this.offer.displayTimer);
        // A negative remaining time means the offer has expired, so every overlay is closed.
        if ((double) totalSeconds >= 0.0)
            return;
        this.CloseClicked();
    }

    internal void OnDisable()
    {
        if (this.offer == null)
            return;
        if (this.openOfferShopOnClosing)
        {
            PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.OFFERS, "organic", null);
            this.openOfferShopOnClosing = false;
        }
        Analytics.SpecialOfferCanceled(this.offer.titanId);
    }

    private void AddPackageContent(LootDisplay[] lootDisplays, bool isBonus)
    {
        // Every box gets the offer label prefab; only normal rewards pass true as the third
        // argument.
        List<LootDisplayBox> lootDisplayBoxes = this.lootDisplayContainer.Set(lootDisplays, this.specialOfferLabelPrefab, !isBonus, true, false);
        if (isBonus)
        {
            // The indexing assumes the returned list holds all boxes in the container with the new
            // ones at the end, so the bonus boxes are the last lootDisplays.Length entries: 3
            // normal and 2 bonus rewards give 5 boxes, with bonus indices 3 and 4.
            for (int index = 0; index < lootDisplays.Length; ++index)
            {
                // Each label shows the reward's localized name in upper case and turns its Bonus
                // marker on for bonus rewards and off for normal ones.
                lootDisplayBoxes[lootDisplayBoxes.Count - lootDisplays.Length + index].transform.Find("SpecialOfferLabel(Clone)").GetComponent<TextMeshProUGUI>().text = lootDisplays[index].localizedName.ToUpper();
                lootDisplayBoxes[lootDisplayBoxes.Count - lootDisplays.Length + index].transform.Find("SpecialOfferLabel(Clone)/Bonus").gameObject.SetActive(true);
            }
        }
        else
        {
            for (int index = 0; index < lootDisplays.Length; ++index)
            {
                lootDisplayBoxes[index].transform.Find("SpecialOfferLabel(Clone)").GetComponent<TextMeshProUGUI>().text = lootDisplays[index].localizedName.ToUpper();
                lootDisplayBoxes[index].transform.Find("SpecialOfferLabel(Clone)/Bonus").gameObject.SetActive(false);
            }
        }
    }

    private void ClearContent()
    {
        if (!(this.lootDisplayContainer != (UnityEngine.Object) null))
            return;
        this.lootDisplayContainer.Clear();
    }

    public void PremiumPackageClicked()
    {
        // A discount is not sold here: it closes the overlays and sends the player to the gems
        // tab.
        if (this.offer.offerCategory == OfferCategory.DISCOUNT)
        {
            CommonUi.Instance.CloseAllOverlays();
            PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, "organic", null);
        }
        // A pack priced in gems is no store product: the player pays the gems and the server
        // grants it.
        else if (this.offer.offerCategory == OfferCategory.NON_MONEY_PACK)
        {
            PlayerDataManager.Instance.BuyCurrentSpecialOffer();
            this.CloseClicked();
        }
        else
            IapController.Instance.Purchase(this.offer.titanId, null);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
    }
}
