using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class ArmoryTests
{
    private readonly ITestOutputHelper o;
    public ArmoryTests(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void ArmoryWindowStartsAResearchThatTheArmoryFinishesInTime()
    {
        World.Reset();
        LoadedGame.Load();
        Application.logMessageReceived += (t, s, ty) => { if (ty == LogType.Exception || ty == LogType.Error) o.WriteLine(t + s); };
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
        window.StartResearchNormalClicked();

        Assert.Equal(7800, PlayerDataManager.Instance.Coins);
        Assert.Equal(ArmoryResearchType.HULLBREAKER, PlayerDataManager.Instance.CurrentResearchType);
        World.RunUntil(() => World.Server.Requests.Contains("GET /client/research/startResearch"));
        TitanTime.SetServerTime(DateTime.UtcNow.AddSeconds(121));
        World.Frames(2, 1f);
        TitanTime.SetServerTime(DateTime.UtcNow);
        Assert.Null(PlayerDataManager.Instance.CurrentResearchType);
        Assert.Equal(1, ship.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HULLBREAKER]);
    }
}
