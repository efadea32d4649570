using TMPro;
using UnityEngine;

/// <summary>
/// Presents one loyalty card (instant gems, then daily gems for a number of days) with its store
/// price and a buy button.
/// </summary>
public class LoyaltyCardInfoWindow : MonoBehaviour
{
    public static LoyaltyCardInfoWindow Instance { get; private set; }

    private string titanId;
    private bool backToShop;

    public void Init()
    {
        Instance = this;
    }

    /// <summary>
    /// openNow false queues the window as an automatic popup; backToShop reopens the gem shop when
    /// the window is closed.
    /// </summary>
    public void Show(string loyaltyCardTitanId, bool openNow = true, bool returnToShop = true)
    {
        titanId = loyaltyCardTitanId;
        backToShop = returnToShop;
        GameSettings.LoyaltyCardParameter card = GameSettingsManager.Instance.GameSettings.loyaltyCardSettings[titanId];
        InAppPurchase iap = PlayerDataManager.Instance.GetIAP(titanId);

        transform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Name_" + titanId);
        transform.Find("Description").GetComponent<TextMeshProUGUI>().text = string.Format(LocalizationController.instance.Localize("LoyaltyCard_PremiumButton_Description"),
            card.dailyReward.currencyBag.gems, card.durationInDays, card.instantReward.currencyBag.gems);
        transform.Find("BuyButton/Text").GetComponent<TextMeshProUGUI>().text = iap != null ? iap.price : string.Empty;
        // Only one card runs at a time.
        transform.Find("BuyButton").GetComponent<TitanButton>().SetInteractable(iap != null && PlayerDataManager.Instance.CurrentLoyaltyCard == null);

        if (openNow)
        {
            if (!gameObject.activeSelf)
            {
                CommonUi.Instance.SwitchOverlay(gameObject);
            }
        }
        else
        {
            CommonUi.Instance.QueueAutoPopupOverlay(gameObject);
        }
    }

    public void BuyClicked()
    {
        backToShop = false;
        CommonUi.Instance.CloseAllOverlays();
        IapController.Instance.Purchase(titanId, null);
    }

    public void CloseClicked()
    {
        CommonUi.Instance.CloseAllOverlays();
        if (backToShop)
        {
            PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS, "loyalty_card");
        }
    }
}
