using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LevelEditorStartLoadsTheGameDataFromTheServer()
    {
        World.Reset();
        World.Common(Scene.LEVELEDITOR);
        World.RunUntil(() => SceneController.Instance.Loaded || ErrorWindow.Opened);

        Assert.True(SceneController.Instance.Loaded);
        Assert.Equal(40, RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.LaserRoomUpgradeValue>(RoomType.LASER, 2).damage);
        Assert.Equal(7, ShipPropertiesManager.Instance.GetProperties(ShipType.ANNIHILATOR).requiredBridgeLevel);
        Assert.Contains("POST /client/authenticate", World.Server.Requests);
    }
}

public class StartProbe
{
    [Fact]
    public void Probe()
    {
        World.Reset();
        LoadedGame.Load();
    }
}
