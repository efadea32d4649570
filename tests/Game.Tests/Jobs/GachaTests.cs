/*
 * Exercises gacha draws. One test makes a premium single draw paid in gems through the confirm
 * panel. Another makes a free normal draw that schedules a device notice for the next free one. A
 * table checks costs by type, payment and single or multi. The first two tests switch to the gacha
 * scene and wait for loading to end before clicking, then read results from the request log, the
 * currency bag, the hero inventory and the scheduled notifications.
 */
using Area730.Notifications;
using UnityEngine;
using Xunit;

public class GachaTests
{
    [Fact]
    public void PremiumDrawPaidWithGemsAsksTheServerPaysRevealsTheWonHeroAndReopensThePreview()
    {
        World.Reset();
        LoadedGame.Load();
        SceneController.Instance.SwitchToGachaScene();
        World.RunUntil(() => !SceneController.Instance.LoadingScene);
        int gems = PlayerDataManager.Instance.CurrencyBag.gems;

        GachaUi.Instance.GachaSelectionInstance.PremiumGachaClicked();
        GachaUi.Instance.GachaPreviewInstance.SingleClicked();
        ConfirmPremiumPanel.Instance.PayPremiumClicked();
        GameObject preview = GachaUi.Instance.GachaPreviewInstance.gameObject;
        // Paying hides the preview while the reveal plays.
        Assert.False(preview.activeSelf);
        // The player taps through the reveal until the preview window is back.
        World.RunUntil(() => preview.activeSelf || Tap());

        Assert.Contains("GET /client/gacha?type=premium&multi=single&payment=gems", World.Server.Requests);
        // A single premium draw costs 100 gems.
        Assert.Equal(gems - 100, PlayerDataManager.Instance.CurrencyBag.gems);
        Assert.Contains(HeroSelectionLine.Instance.HeroInventory, h => h.GetHeroId() == "hero-won");
    }

    [Fact]
    public void AFreeNormalDrawSchedulesTheNoticeOfTheNextFreeOneAtTheCooldownsEnd()
    {
        World.Reset();
        LoadedGame.Load();
        // The start's last free normal draw was an hour ago: a day later the next is free.
        TitanTime.SetServerTime(System.DateTime.UtcNow.AddDays(1));
        SceneController.Instance.SwitchToGachaScene();
        World.RunUntil(() => !SceneController.Instance.LoadingScene);

        GachaUi.Instance.GachaSelectionInstance.NormalGachaClicked();
        GachaUi.Instance.GachaPreviewInstance.SingleClicked();
        // The notice's id is saved under this key when it is scheduled, so the key's presence
        // means the draw has been processed.
        World.RunUntil(() => PlayerPrefs.HasKey("FREE_STANDARD_GACHA_ROLL_AVAILABLE-ID"));

        Assert.Contains("GET /client/gacha?type=normal&multi=single&payment=free", World.Server.Requests);
        Notification notice = AndroidNotifications.Scheduled[PlayerPrefs.GetInt("FREE_STANDARD_GACHA_ROLL_AVAILABLE-ID")];
        // The delay is in milliseconds: one day plus 29 to 30 seconds.
        Assert.InRange(notice.delay, 86400000 + 29000, 86400000 + 30000);
        Assert.Equal(LocalizationController.instance.Localize("NOTIFICATION_FREE_STANDARD_GACHA_ROLL_AVAILABLE"), notice.body);
    }

    [Theory]
    [InlineData(GachaUi.GachaType.NORMAL, GachaUi.GachaPayment.TICKET, false, "normalGachaTicket", 1)]
    [InlineData(GachaUi.GachaType.NORMAL, GachaUi.GachaPayment.TICKET, true, "normalGachaTicket", 10)]
    [InlineData(GachaUi.GachaType.PREMIUM, GachaUi.GachaPayment.GEMS, true, "gems", 1000)]
    [InlineData(GachaUi.GachaType.EVENT, GachaUi.GachaPayment.GEMS, false, "gems", 120)]
    [InlineData(GachaUi.GachaType.EVENT, GachaUi.GachaPayment.TICKET, true, "eventGachaTicket", 10)]
    [InlineData(GachaUi.GachaType.GACHA5STAR, GachaUi.GachaPayment.SHARDS, true, "gachaShard5", 100)]
    [InlineData(GachaUi.GachaType.PREMIUM, GachaUi.GachaPayment.FREE, false, "gems", 0)]
    public void DrawCostFollowsTypePaymentAndSingleOrMulti(GachaUi.GachaType type, GachaUi.GachaPayment payment, bool multi, string currency, int amount)
    {
        World.Reset();
        LoadedGame.Load();

        // multi picks the multi-draw price; for example, a normal ticket draw costs 1 ticket
        // single and 10 multi.
        CurrencyBag cost = GachaUi.GetGachaCost(type, payment, multi);

        // Comparing ToString output requires the whole bag to match, not just one field.
        Assert.Equal(CurrencyBag.GetCurrencyBagFromField(currency, amount).ToString(), cost.ToString());
        // A free draw starts the cooldown of the next free one.
        if (payment == GachaUi.GachaPayment.FREE) Assert.InRange(PlayerDataManager.Instance.SecondsToNextFreePremiumGachaRoll(), 172790, 172800);
        // Normal draws have no gem price and event draws have no free one, so GetGachaCost throws
        // TitanException for both.
        if (type == GachaUi.GachaType.NORMAL) Assert.Throws<TitanException>(() => GachaUi.GetGachaCost(type, GachaUi.GachaPayment.GEMS));
        if (type == GachaUi.GachaType.EVENT) Assert.Throws<TitanException>(() => GachaUi.GetGachaCost(type, GachaUi.GachaPayment.FREE));
    }

    /// <summary>
    /// Forwards one click to the gacha UI and returns false, so RunUntil keeps waiting.
    /// </summary>
    private static bool Tap()
    {
        GachaUi.Instance.OnClick();
        return false;
    }
}
