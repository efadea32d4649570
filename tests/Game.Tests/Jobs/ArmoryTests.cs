using System;
using UnityEngine;
using Xunit;

public class ArmoryTests
{
    // The loaded ship with a built armory, selected, its research window open on HULLBREAKER.
    private static ArmoryWindow OpenArmory()
    {
        World.Reset();
        LoadedGame.Load();
        Ship ship = SceneController.Instance.PlayerShip;
        RoomData data = ship.ShipController.NewRoomData(RoomType.ARMORY);
        data.upgradeLevel = 1;
        data.buildFinished = true;
        Room armory = ship.BuildNewRoom(data);
        Assert.True(ship.FitRoomInShip(armory, false));
        armory.BuildRoom.enabled = true;
        BuildUi.Instance.WorldInput.SetSelected(armory.BuildRoom, true);

        EditRoomPanel.Instance.ArmoryClicked();
        ArmoryWindow window = EditRoomPanel.Instance.ArmoryWindowInstance;
        window.transform.Find("Window/ResearchGrid/Grid").GetChild((int)ArmoryResearchType.HULLBREAKER).GetComponent<TitanButton>().OnPointerClick(null);
        return window;
    }

    [Fact]
    public void ArmoryWindowStartsAResearchThatTheArmoryFinishesInTime()
    {
        OpenArmory().StartResearchNormalClicked();

        Assert.Equal(7800, PlayerDataManager.Instance.Coins);
        Assert.Equal(ArmoryResearchType.HULLBREAKER, PlayerDataManager.Instance.CurrentResearchType);
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/research/startResearch"));
        TitanTime.SetServerTime(DateTime.UtcNow.AddSeconds(121));
        World.Frames(2, 1f);
        TitanTime.SetServerTime(DateTime.UtcNow);
        Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
        Assert.Equal(1, SceneController.Instance.PlayerShip.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HULLBREAKER]);
    }

    // Short of coins, gems pay the rest; cancelling the research gives back what was paid.
    [Theory]
    [InlineData(5000, "startResearch")]
    [InlineData(150, "startResearchRestWithPremium")]
    public void CancellingAResearchRefundsWhatWasPaid(int coins, string request)
    {
        ArmoryWindow window = OpenArmory();
        PlayerDataManager player = PlayerDataManager.Instance;
        player.CurrencyBag.coins = coins;
        CurrencyBag before = new CurrencyBag(player.CurrencyBag);

        window.StartResearchNormalClicked();
        if (coins < 200) ConfirmPremiumPanel.Instance.PayPremiumClicked();
        Assert.Equal(Math.Max(coins - 200, 0), player.Coins);
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/research/" + request));
        EditRoomPanel.Instance.CancelClicked();

        Assert.Null(player.CurrentResearchType);
        Assert.Equal((before.coins, before.gems), (player.Coins, player.Premium));
    }
}
