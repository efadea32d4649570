/*
 * Shows the current special-offer pack from the player data. Init caches the reward list container
 * and fills the window through UpdateUI, which writes the title, description, discount, packs
 * left, store price and stated worth, then lists normal and bonus rewards. The offer's id is
 * remembered so TriggerAtInterval can close the window once the offer is gone or has changed.
 * Closing either hides just this window or closes all overlays, depending on the overShop flag
 * given to Init. Disabling the window without the done flag reports the offer as canceled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpecialOfferPackWindow : TimedScript
{
    private static SpecialOfferPackWindow instance;
    private bool done;
    public GameObject bonusLabelPrefab;
    private LootDisplayContainer lootDisplayContainer;
    private bool dontCloseAll;
    private bool autoAppear;
    private string lastTitanId;

    public static SpecialOfferPackWindow Instance => instance;

    public void Init(bool auto = false, bool overShop = false)
    {
        Debug.Log(string.Format("Open Special Offer Pack {0}", (object) overShop), null);
        this.autoAppear = auto;
        SpecialOfferPackWindow.instance = this;
        // When opened over the shop, closing only hides this window instead of closing every
        // overlay, so the shop underneath stays open.
        this.dontCloseAll = overShop;
        this.lootDisplayContainer = this.transform.Find("ScrollView/Content").GetComponent<LootDisplayContainer>();
        this.UpdateUI();
        this.done = false;
    }

    public void UpdateUI()
    {
        SpecialOffer specialOffer = PlayerDataManager.Instance.SpecialOffer;
        InAppPurchase iap = PlayerDataManager.Instance.GetIAP(specialOffer.titanId);
        this.transform.Find("Title/Text").GetComponent<TextMeshProUGUI>().text = specialOffer.GetLocalizedTitle();
        this.transform.Find("Description").GetComponent<TextMeshProUGUI>().text = specialOffer.GetLocalizedDescription();
        // Discount percent comes from the worth factor, truncated toward zero: a factor of 2 gives
        // 100 - 50 = 50%, and 1.25 gives 100 - 80 = 20%.
        this.transform.Find("BuyButton/Discount/AmountText").GetComponent<TextMeshProUGUI>().text = (int) (100f - 100f / specialOffer.originalWorthFactor) + "%";
        this.transform.Find("BuyButton/Discount/OffText").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("SpecialOffer_Off");
        // A packsLeft of -1 hides the availability line; any other value shows it with that count.
        this.transform.Find("Availability").gameObject.SetActive(specialOffer.packsLeft != -1);
        this.transform.Find("Availability/Text").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("SpecialOffer_PacksLeft"), specialOffer.packsLeft);
        // Without an IAP entry for the offer, the price and worth texts keep whatever they showed
        // before.
        if (iap != null)
        {
            this.transform.Find("BuyButton/Text").GetComponent<TextMeshProUGUI>().text = iap.price;
            // Stated worth is the store price times the worth factor, cast to int: 4.99 × 2 = 9.98
            // shows as 9.
            this.transform.Find("Value").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("SpecialOffer_Worth"), iap.currencySymbol + " " + (int) (iap.priceInMajorUnit * specialOffer.originalWorthFactor));
        }
        this.ClearContent();
        this.AddContent(specialOffer.universalRewards, false);
        this.AddContent(specialOffer.universalRewardsBonus, true);
        // Remembered so a later check can see that the current offer has been replaced.
        this.lastTitanId = specialOffer.titanId;
    }

    private void AddContent(UniversalReward reward, bool isBonus)
    {
        if (reward == null)
            return;
        this.AddPackageContent(reward.GetDisplays(false), isBonus);
    }

    public override void TriggerAtInterval()
    {
        if (PlayerDataManager.Instance.SpecialOffer == null || PlayerDataManager.Instance.SpecialOffer.titanId != this.lastTitanId)
            this.CloseClicked();
    }

    internal void OnDisable()
    {
        // A cancellation is reported only when the window goes away without the done flag while an
        // offer still exists.
        if (this.done || PlayerDataManager.Instance.SpecialOffer == null)
            return;
        if (this.autoAppear)
            this.autoAppear = false;
        Analytics.SpecialOfferCanceled(PlayerDataManager.Instance.SpecialOffer.titanId);
    }

    private void AddPackageContent(LootDisplay[] lootDisplay, bool isBonus)
    {
        // Bonus rewards get the bonus label prefab; the third argument is true only for normal
        // rewards.
        this.lootDisplayContainer.Set(lootDisplay, isBonus ? this.bonusLabelPrefab : null, !isBonus, true, false);
    }

    private void ClearContent()
    {
        if (!(this.lootDisplayContainer != (UnityEngine.Object) null))
            return;
        this.lootDisplayContainer.Clear();
    }

    public void PremiumPackageClicked()
    {
        IapController.Instance.Purchase(PlayerDataManager.Instance.SpecialOffer.titanId, null);
    }

    public void CloseClicked()
    {
        if (this.dontCloseAll)
            this.gameObject.SetActive(false);
        else
            CommonUi.Instance.CloseAllOverlays();
    }
}
