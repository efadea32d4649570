/*
 * Loads the game both ways it can start and checks what each start brings from the server. The
 * level editor's start must have room and ship properties and send an authenticate request. The
 * normal start must show the player's ship at home with its rooms, heroes, name and coins.
 */
using UnityEngine.SceneManagement;
using Xunit;

public class StartTests
{
    [Fact]
    public void LevelEditorStartLoadsTheGameDataFromTheServer()
    {
        World.Reset();
        // Scene.LEVELEDITOR makes Load return once the leveleditor scene's container exists,
        // instead of waiting for the normal start's sync.
        LoadedGame.Load(Scene.LEVELEDITOR);

        Assert.Equal(40, RoomPropertiesManager.Instance.GetRoomUpgradeValues<UpgradeValue.LaserRoomUpgradeValue>(RoomType.LASER, 2).damage);
        Assert.Equal(7, ShipPropertiesManager.Instance.GetProperties(ShipType.ANNIHILATOR).requiredBridgeLevel);
        Assert.Contains("POST /client/authenticate", World.Server.Requests);
    }

    [Fact]
    public void NormalStartLoadsThePlayerAndHisShipAndShowsItAtHome()
    {
        World.Reset();
        LoadedGame.Load();

        // SceneFiles adds each game scene as objects rather than as a Unity scene, so the active
        // scene is still Common while CurrentScene is BUILD.
        Assert.Equal("Common", SceneManager.GetActiveScene().name);
        Assert.Equal(Scene.BUILD, SceneController.Instance.CurrentScene);
        Ship ship = SceneController.Instance.PlayerShip;
        Assert.True(ship.gameObject.activeInHierarchy);
        Assert.Equal(ShipType.GUNSHIP, ship.ShipController.ShipType);
        Assert.Equal(10, ship.Rooms.Length);
        Assert.Equal(2, ship.Bridge.data.upgradeLevel);
        Assert.Equal(3, HeroSelectionLine.Instance.HeroInventory.Count);
        Assert.Equal("Captain Vega", PlayerDataManager.Instance.PlayerName);
        Assert.Equal("6000", ResourcesPanel.Instance.transform.Find("VerticalAlignment/BasicResources/CoinsPanel/Text").GetComponent<TMPro.TextMeshProUGUI>().text);
    }
}
