/*
 * Tests the premium shop, special offers and in-app purchases. LoadWithShop resets, loads and
 * opens the gems tab, then lets five frames pass; other test classes use it too. An unpaid gem
 * pack purchase ends without a grant, while a paid one is sent to the server and followed by one
 * player sync. Skins and gem-priced offers spend gems locally, then call the server. The debug
 * flag fails purchases before they reach the store, and the offers tab hides offers whose time has
 * run out.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using Xunit;

public class ShopTests
{
    internal static void LoadWithShop()
    {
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
        // The billing store's price of the second product registered.
        Assert.Equal("$1.99", medium.transform.Find("Price").GetComponent<TMPro.TextMeshProUGUI>().text);

        // This first click is left unpaid, so the purchase ends within two frames with no gems and
        // no server call.
        medium.onClick.Invoke();
        Assert.True(IapController.Instance.PurchaseInProgress);
        World.Frames(2);
        Assert.False(IapController.Instance.PurchaseInProgress);
        // 500 is the balance at load, unchanged.
        Assert.Equal(500, PlayerDataManager.Instance.Premium);
        Assert.False(AllianceTests.Sent("POST /client/iapPurchase"));

        medium.onClick.Invoke();
        // This time the pending purchase is completed as paid, which must lead to an iapPurchase
        // request and exactly one more getPlayer sync.
        UnityPurchasing.TestCompletePendingPurchaseAsPaid();
        Func<int> syncs = () => World.Server.Requests.Count(r => r.StartsWith("GET /client/getPlayer?"));
        int before = syncs();
        World.RunUntil(() => !IapController.Instance.PurchaseInProgress);
        Assert.True(AllianceTests.Sent("POST /client/iapPurchase"));
        Assert.Equal(before + 1, syncs());
    }

    [Fact]
    public void BuyingASkinPaysItsGemsAndPaintsTheShip()
    {
        LoadWithShop();
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.CREW);
        // The builder's button, then the default skin's and the skins' in their order: tron_orange is the fourth.
        PremiumShopMenu.Instance.transform.Find("Content/Crew").GetChild(3).GetComponent<TitanButton>().onClick.Invoke();
        ConfirmPremiumPanel.Instance.PayPremiumClicked();

        GameObject model = SceneController.Instance.PlayerShip.model;
        // The body's material must be exactly the second material of the first skin entry.
        Assert.Same(model.GetComponent<ShipSkin>().skins[0].skinMaterials[1], model.transform.Find("Body").GetComponent<Renderer>().material);
        // The skin costs 300 gems, so 500 at load leaves 200.
        Assert.Equal(200, PlayerDataManager.Instance.Premium);
        World.RunUntil(() => AllianceTests.Sent("GET /client/purchaseSkin?skinId=tron_orange"));
    }

    [Fact]
    public void AGemPricedOfferIsPaidInGemsAndBoughtFromTheServerWhichGrantsItsHero()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.TriggerSpecialOfferEvent();
        World.RunUntil(() => SpecialOfferWindow.Instance.gameObject.activeInHierarchy);
        Assert.Equal("150", SpecialOfferWindow.Instance.transform.Find("BuyButton/Text").GetComponent<TMPro.TextMeshProUGUI>().text);

        SpecialOfferWindow.Instance.PremiumPackageClicked();

        // The 150 gems are taken at once, before the server answers.
        Assert.Equal(350, PlayerDataManager.Instance.Premium);
        // The hero arrives only after the server's reply, so the test waits for it.
        World.RunUntil(() => HeroSelectionLine.Instance.HeroInventory.Exists(h => h.GetHeroId() == "hero-offer"));
        Assert.True(AllianceTests.Sent("GET /client/buySpecialOffer"));
    }

    [Fact]
    public void WhileTheDebugMenuFailsAllPurchasesAPackEndsFailedBeforeTheStore()
    {
        LoadWithShop();
        // The static flag is reset in finally, so later tests buy normally even if an assertion
        // fails.
        DebugMenu.failAllPurchases = true;
        try
        {
            PremiumShopMenu.Instance.transform.Find("Content/Gems/gems_small").GetComponent<TitanButton>().onClick.Invoke();
            Assert.False(IapController.Instance.PurchaseInProgress);
            // Nothing is pending for the store to complete, so the purchase never reached it.
            Assert.False(UnityPurchasing.TestCompletePendingPurchaseAsPaid());
        }
        finally
        {
            DebugMenu.failAllPurchases = false;
        }
    }

    [Fact]
    public void TheOffersTabShowsEachRunningOfferWithItsDiscountAndDropsAnExpiredOne()
    {
        LoadWithShop();
        // The tab is opened only once the offers have loaded.
        World.RunUntil(() => PremiumShopMenu.Instance.specialOffers != null);
        PremiumShopMenu.Instance.OpenTab(PremiumShopMenu.ShopTab.OFFERS);
        // Rereads the active entries' discount texts on every call, so it reflects the current
        // state.
        Func<string[]> shown = () => PremiumShopMenu.Instance.transform.Find("Content/Offers").Cast<Transform>().Where(t => t.gameObject.activeSelf)
            .Select(t => t.Find("Discount/Percentage").GetComponent<TMPro.TextMeshProUGUI>().text).ToArray();
        // The starter pack is worth twice its price: 50% off.
        Assert.Equal(2, shown().Length);
        Assert.Equal("50%", shown()[0]);
        try
        {
            // A day later the chip pack (22 hours left) has run out; the starter pack has not.
            TitanTime.SetServerTime(DateTime.UtcNow.AddDays(1));
            // Seventy frames let the tab refresh and hide the expired offer.
            World.Frames(70);
            Assert.Equal(new[] { "50%" }, shown());
        }
        finally
        {
            // Server time is restored even on failure, so later tests start from the present.
            TitanTime.SetServerTime(DateTime.UtcNow);
        }
    }
}
