/*
 * Tests ShipController's room rules against the loaded ship and room properties: storage capacity,
 * per-type room limits, the bridge level needed for one more room, upgrade requirements, hull
 * choice and new-room data. Each test builds a fresh ship through Ship, which puts the bridge
 * first and then any extra rooms.
 */
using System.Collections.Generic;
using Xunit;

/// <summary>Ship rules of ShipController on the room and ship properties loaded from the server stand-in.</summary>
public class ShipRuleTests
{
    /// <summary>
    /// Builds a ship whose only ShipData room is a bridge at the given level, then appends each
    /// extra room to RoomDatas in the order given.
    /// </summary>
    private static ShipController Ship(int bridgeLevel, params (RoomType type, int level)[] rooms)
    {
        // Runs before Init so that the Instance managers passed to it are already loaded.
        Rig.Loaded();
        ShipController ship = new ShipController();
        ship.Init(ShipPropertiesManager.Instance, RoomPropertiesManager.Instance);
        // The last test expects the bridge at index 0 of RoomDatas, so rooms added later come
        // after it.
        ship.ShipData = new ShipData { shipId = "ship", rooms = new List<RoomData> { new RoomData { roomType = RoomType.BRIDGE, upgradeLevel = bridgeLevel } } };
        foreach ((RoomType type, int level) in rooms) ship.RoomDatas.Add(new RoomData { roomType = type, upgradeLevel = level });
        return ship;
    }

    [Fact]
    public void StorageCapacitySumsTheBuiltRoomsOfTheTypeAtTheirLevels()
    {
        // The level-0 vault adds nothing to the expected sum, and the uranium storage is a
        // different type, so only vault levels 1 and 3 count.
        ShipController ship = Ship(1, (RoomType.VAULT, 1), (RoomType.VAULT, 3), (RoomType.VAULT, 0), (RoomType.URANIUM_STORAGE, 2));
        UpgradeValue.RoomUpgradeValue[] vault = RoomPropertiesManager.Instance.GetRoomProperties(RoomType.VAULT).upgradeValues;
        Assert.Equal(vault[1].capacity + vault[3].capacity, ship.GetShipStorageCapacity(RoomType.VAULT));
        // A storage type with no built rooms sums to 0, while a type that is not storage, such as
        // a laser, throws.
        Assert.Equal(0, ship.GetShipStorageCapacity(RoomType.TITANIUM_STORAGE));
        Assert.Throws<TitanException>(() => ship.GetShipStorageCapacity(RoomType.LASER));
    }

    // Bridge level 1 allows 2 lasers, level 2 allows 3; a module is allowed once.
    [Theory]
    [InlineData(1, RoomType.LASER, 2, false, 0)]
    [InlineData(2, RoomType.LASER, 2, true, 1)]
    [InlineData(1, RoomType.MODULE_SHIELD_EXTENDER, 0, true, 1)]
    [InlineData(1, RoomType.MODULE_SHIELD_EXTENDER, 1, false, 0)]
    public void TheBridgeLevelLimitsRoomsOfEachType(int bridgeLevel, RoomType type, int owned, bool canBuild, int available)
    {
        ShipController ship = Ship(bridgeLevel);
        // Owned rooms are added at level 1 so that they count toward the limit.
        for (int i = 0; i < owned; i++) ship.RoomDatas.Add(new RoomData { roomType = type, upgradeLevel = 1 });
        Assert.Equal(canBuild, ship.CanBuild(type));
        Assert.Equal(available, ship.CountAvailable(type));
    }

    // Bridge level 1 allows 2 lasers, level 2 allows 3, level 3 allows 4 (the last level).
    [Theory]
    [InlineData(1, 1, 1)]
    [InlineData(1, 2, 2)]
    [InlineData(1, 4, -1)]
    public void TheBridgeLevelForOneMoreRoomIsTheFirstThatAllowsMoreThanOwned(int bridgeLevel, int owned, int needed)
    {
        ShipController ship = Ship(bridgeLevel);
        // These rooms keep the default upgrade level, and the expected values still count them; 4
        // owned lasers is the top limit, so -1 is returned.
        for (int i = 0; i < owned; i++) ship.RoomDatas.Add(new RoomData { roomType = RoomType.LASER });
        Assert.Equal(needed, ship.GetBridgeLevelForAdditionalRoom(RoomType.LASER));
    }

    // Vault level 3 needs bridge level 2; the table ends at level 3.
    [Theory]
    [InlineData(RoomType.VAULT, 3, 1, false)]
    [InlineData(RoomType.VAULT, 3, 2, true)]
    [InlineData(RoomType.VAULT, 4, 3, false)]
    [InlineData(RoomType.MODULE_DAMAGE_AMPLIFIER, 2, 3, false)]
    public void UpgradesNeedTheBridgeLevelOfTheTargetLevel(RoomType type, int targetLevel, int bridgeLevel, bool can)
    {
        // Level 4 is past the end of the vault table, so it is refused even at bridge level 3.
        Assert.Equal(can, Ship(bridgeLevel).CanUpgrade(type, targetLevel, 99));
    }

    // Hulls need bridge levels 1 (scout) to 7 (annihilator).
    [Theory]
    [InlineData(3, ShipType.DESTROYER)]
    [InlineData(9, ShipType.ANNIHILATOR)]
    public void TheHullIsTheLargestTheBridgeLevelAllows(int bridgeLevel, ShipType hull)
    {
        ShipController ship = Ship(bridgeLevel);
        ship.UpdateShipType();
        Assert.Equal(hull, ship.ShipType);
        // Bridge level 0 is below every hull and throws, while level 9 is above the last hull and
        // still gives the annihilator.
        Assert.Throws<TitanException>(() => Ship(0).UpdateShipType());
    }

    [Fact]
    public void NewRoomsJoinTheShipWithTheirTypesDoorAndModuleData()
    {
        ShipController ship = Ship(1);
        RoomData lab = ship.NewRoomData(RoomType.TECH_LAB), module = ship.NewRoomData(RoomType.MODULE_TIME_ACCELERATOR);
        // The lab gets door placement 1 and the module gets 0, and only the module gets module
        // data.
        Assert.Equal(new[] { 1, 0 }, new[] { lab.doorPlacement, module.doorPlacement });
        Assert.Null(lab.moduleData);
        Assert.NotNull(module.moduleData);
        Assert.Equal(new[] { lab, module }, ship.RoomDatas.GetRange(1, 2));
        Assert.Equal("ship", lab.shipId);
    }
}
