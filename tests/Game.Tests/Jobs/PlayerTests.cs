using TMPro;
using Xunit;

public class PlayerTests
{
    [Fact]
    public void PayingAndEarningStayWithinStorageShowOnThePanelAndASyncRestoresTheServersBalance()
    {
        World.Reset();
        LoadedGame.Load();
        PlayerDataManager player = PlayerDataManager.Instance;
        TextMeshProUGUI coinsText = ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/CoinsPanel/Text").GetComponent<TextMeshProUGUI>();

        Assert.True(player.PayLocal(new CurrencyBag { coins = 1000, titanium = 500 }, CurrencySink.BUILD_UPGRADE_ROOM));
        Assert.False(player.PayLocal(new CurrencyBag { gems = 501 }, CurrencySink.BUILD_UPGRADE_ROOM));
        player.WinResourcesLocal(new CurrencyBag { coins = 5000, gems = 20 }, CurrencySource.COLLECT_RESOURCE);
        World.Frames(60);

        Assert.Equal(7000, player.Coins);
        Assert.Equal(3500, player.Titanium);
        Assert.Equal(520, player.Premium);
        Assert.Equal("7000", coinsText.text);

        player.StartCoroutine(player.SyncWithServer());
        World.RunUntil(() => !player.IsSyncing);
        Assert.Equal(6000, player.Coins);
    }
}
