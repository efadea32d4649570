/*
 * Checks two refusals. With no ad available, the revive panel's ad button stays disabled under its
 * watch-ad label, and ShowVideoAd calls back false before it returns. A gem refill the player
 * cannot afford leaves gems and uranium as they were.
 */
using TMPro;
using UnityEngine;
using Xunit;

public class AdTests
{
    [Fact]
    public void NoAdIsAvailableSoTheReviveAdButtonIsOffAndAnAdRequestAnswersFailedAtOnce()
    {
        FightTests.LoadGame();
        FightTests.EnterFight();
        // The revive panel, shown when the bridge falls, holds the ad panel.
        FightUi.Instance.revivePanel.Show(EndGameReason.DEFEAT);
        VideoAdPanel adPanel = FightUi.Instance.revivePanel.GetComponentInChildren<VideoAdPanel>();
        TitanButton button = adPanel.transform.Find("Container/Button").GetComponent<TitanButton>();

        adPanel.WatchAdClicked();
        bool? watched = null;
        // watched stays null unless the callback runs, and Assert.False fails on null, so the
        // assert below proves the failure is answered during this call, with no frame run.
        AdManager.Instance.ShowVideoAd(AdManager.AdType.ENERGY, success => watched = success);

        Assert.Equal(LocalizationController.instance.Localize("VideoAds_WatchAd"), button.transform.Find("CostLabel").GetComponent<TextMeshProUGUI>().text);
        Assert.False(button.interactable);
        Assert.False(watched);
        Assert.False(AdManager.Instance.AdInProgress);
    }

    [Fact]
    public void RefillingEnergyWithTooFewGemsRefillsNothingAndKeepsTheGems()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager.Instance.CurrencyBag.gems = 1;
        int uranium = PlayerDataManager.Instance.Uranium;
        // Precondition: filling uranium storage to capacity must cost more than the one gem the
        // player holds, so the refill cannot be afforded.
        Assert.True(GameSettingsManager.Instance.ConvertUraniumToPremium(SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) - uranium) > 1);

        RefillEnergyWindow.Instance.RefillWithGemsClicked();

        Assert.Equal(new[] { 1, uranium }, new[] { PlayerDataManager.Instance.CurrencyBag.gems, PlayerDataManager.Instance.Uranium });
    }
}
