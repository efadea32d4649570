using TMPro;
using UnityEngine;
using Xunit;

public class AdTests
{
    [Fact]
    public void NoAdIsAvailableSoTheReviveAdButtonIsOffAndAnAdRequestAnswersFailedAtOnce()
    {
        World.Reset();
        LoadedGame.Load();
        new GameObject("Fight").AddComponent<FightController>();
        GameObject panel = new GameObject("VideoAdPanel");
        panel.SetActive(false);
        World.Child<TextMeshProUGUI>(panel, "Container/Text");
        TitanButton button = World.Child<TitanButton>(panel, "Container/Button");
        TextMeshProUGUI label = World.Child<TextMeshProUGUI>(panel, "Container/Button/CostLabel");
        VideoAdPanel adPanel = panel.AddComponent<VideoAdPanel>();
        panel.SetActive(true);

        adPanel.Init(AdManager.AdType.REVIVE);
        adPanel.WatchAdClicked();
        bool? watched = null;
        AdManager.Instance.ShowVideoAd(AdManager.AdType.ENERGY, success => watched = success);

        Assert.Equal(LocalizationController.instance.Localize("VideoAds_WatchAd"), label.text);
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
        Assert.True(GameSettingsManager.Instance.ConvertUraniumToPremium(SceneController.Instance.PlayerShip.BuildShip.GetTotalStorageCapacity(RoomType.URANIUM_STORAGE) - uranium) > 1);

        RefillEnergyWindow.Instance.RefillWithGemsClicked();

        Assert.Equal(new[] { 1, uranium }, new[] { PlayerDataManager.Instance.CurrencyBag.gems, PlayerDataManager.Instance.Uranium });
    }
}
