/*
 * Checks that the loaded game's data sets combine into the ship's limits and values, and that the
 * armory, achievement and event settings come out as seeded.
 */
using Xunit;

public class GameDataTests
{
    [Fact]
    public void TheStartsDataSetsCombineIntoTheShipsLimitsAndValues()
    {
        World.Reset();
        LoadedGame.Load();
        Ship ship = SceneController.Instance.PlayerShip;

        Assert.Equal(5000 + 2000, ship.BuildShip.GetTotalStorageCapacity(RoomType.VAULT));
        Assert.Equal(3 - 1, ship.ShipController.CountAvailable(RoomType.LASER));
        // The SHOCK_SHOTS table is indexed by the ship's HARDENED_HULL upgrade level.
        Assert.Equal(1.1f, ArmoryManager.GetResearchArmoryData()[ArmoryResearchType.SHOCK_SHOTS][ship.ShipController.ShipData.ArmoryUpgrades[ArmoryResearchType.HARDENED_HULL]].values["room_damage_factor"]);
        Assert.Equal(20, AchievementsDataManager.Instance.datas.achievements["BRIDGE_LEVEL"].rewards[0]);
        Assert.Equal("loc-invasion", GameSettingsManager.Instance.GameSettings.GetCurrentOrNextEventExpeditionForGacha().locationId);
    }
}
