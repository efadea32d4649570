using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class ShopTests
{
    internal static void LoadWithShop()
    {
        AllianceTests.Extend("Common", AllianceTests.Messages);
        AllianceTests.Extend("PremiumShopMenu", "Navigation:ToggleGroup tGroup=Navigation");
        AllianceTests.Extend("PremiumPackageButton", ".:TitanButton,Image PackageName:TMP Visual:Image Description:TMP SaleDescription/OldDescription:TMP SaleDescription/BonusDescription:TMP Price:TMP PriceBonus BonusBanner/Text:TMP");
        AllianceTests.Extend("LoyaltyCardButton", ".:TitanButton Description:TMP PackageName:TMP Price:TMP");
        AllianceTests.Extend("GemMeterInfoPanel", ".:GemMeterInfoPopup Slider:Slider Label:TMP progressSlider=Slider amountLabel=Label");
        World.Reset();
        LoadedGame.Load();
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.GEMS);
        World.Frames(5);
    }

    [Fact]
    public void BuyingAGemPackGrantsNothingWhenUnpaidAndHasTheServerTakeAPaidOne()
    {
        LoadWithShop();
        TitanButton medium = PremiumShopMenu.Instance.transform.Find("Content/Gems/gems_medium").GetComponent<TitanButton>();

        medium.onClick.Invoke();
        Assert.True(IapController.Instance.PurchaseInProgress);
        World.Frames(2);
        Assert.False(IapController.Instance.PurchaseInProgress);
        Assert.Equal(500, PlayerDataManager.Instance.Premium);
        Assert.False(AllianceTests.Sent("POST /client/iapPurchase"));

        medium.onClick.Invoke();
        Assert.True(UnityPurchasing.TestCompletePendingPurchaseAsPaid());
        Func<int> syncs = () => { lock (World.Server.Requests) return World.Server.Requests.Count(r => r == "GET /client/getPlayer"); };
        int before = syncs();
        World.RunUntil(() => !IapController.Instance.PurchaseInProgress);
        Assert.True(AllianceTests.Sent("POST /client/iapPurchase"));
        Assert.Equal(before + 1, syncs());
    }
}
