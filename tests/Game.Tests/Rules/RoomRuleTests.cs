/*
 * Checks room geometry and type rules without a ship: door slots and grid cells on RoomData, room
 * type categories and sizes, and how RoomUpgradeValue turns its dictionary of room-specific values
 * into typed values. The tests that call Rig.Loaded read the shipped room properties and check the
 * stats text built from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UpgradeValue;
using Xunit;

/// <summary>Room rules: grid and door cells, the per-type rules, upgrade values and their stats.</summary>
public class RoomRuleTests
{
    [Theory]
    [InlineData(RoomType.LASER, 1, Direction.N, 5, 8, 5, 7)]
    [InlineData(RoomType.LASER, 2, Direction.E, 6, 7, 5, 7)]
    [InlineData(RoomType.LASER, 3, Direction.E, 6, 6, 5, 6)]
    [InlineData(RoomType.LASER, 4, Direction.S, 5, 5, 5, 6)]
    [InlineData(RoomType.LASER, 5, Direction.S, 4, 5, 4, 6)]
    [InlineData(RoomType.LASER, 6, Direction.W, 3, 6, 4, 6)]
    [InlineData(RoomType.BRIDGE, 1, Direction.N, 5, 9, 5, 8)]
    [InlineData(RoomType.BRIDGE, 4, Direction.E, 7, 7, 6, 7)]
    [InlineData(RoomType.BRIDGE, (int)DoorPlacement.BOTTOM_RIGHT, Direction.S, 6, 5, 6, 6)]
    [InlineData(RoomType.BRIDGE, (int)DoorPlacement.BOTTOM_LEFT, Direction.S, 4, 5, 4, 6)]
    [InlineData(RoomType.BRIDGE, 10, Direction.W, 3, 7, 4, 7)]
    public void DoorSlotsRunClockwiseFromTheTopLeft(RoomType type, int placement, Direction wall, int frontX, int frontY, int doorX, int doorY)
    {
        // Both rooms sit at (4,6): the 2 × 2 laser covers x 4 to 5 and y 6 to 7, the 3 × 3 bridge
        // x 4 to 6 and y 6 to 8. Laser slots 0 to 1 are on the north wall left to right, 2 to 3
        // east top to bottom, 4 to 5 south right to left, and 6 to 7 west. The bridge has three
        // slots per wall, so slot 4 is the east middle door (6,7) and slot 10 the west middle door
        // (4,7).
        RoomData room = new RoomData { roomType = type, gridX = 4, gridY = 6, doorPlacement = placement };
        Assert.Equal(wall, room.GetDoorWall());
        Assert.Equal(new IntVector2(frontX, frontY), room.GetDoorFrontPositionInGrid());
        Assert.Equal(new IntVector2(doorX, doorY), room.GetDoorPositionInGrid());
    }

    [Theory]
    [InlineData(RoomType.VAULT)]
    [InlineData(RoomType.TECH_LAB)]
    public void EverySlotHasItsOwnFrontCellNextToADoorCellOfTheRoom(RoomType type)
    {
        RoomData room = new RoomData { roomType = type, gridX = 2, gridY = 3 };
        IntVector2 size = type.Size();
        IntVector2[] cells = room.GetGridPositions();
        // The cells form the size.x × size.y rectangle starting at (2,3), each cell listed once.
        Assert.Equal(size.x * size.y, cells.Distinct().Count());
        Assert.All(cells, c => Assert.InRange(c.x - 2, 0, size.x - 1));
        Assert.All(cells, c => Assert.InRange(c.y - 3, 0, size.y - 1));
        HashSet<IntVector2> fronts = new HashSet<IntVector2>();
        // A room has 2 × (width + height) slots, one per outer edge of its border cells. A corner
        // cell carries two of them, so only the fronts must all differ.
        for (room.doorPlacement = 0; room.doorPlacement < 2 * (size.x + size.y); room.doorPlacement++)
        {
            IntVector2 front = room.GetDoorFrontPositionInGrid(), door = room.GetDoorPositionInGrid();
            Assert.Contains(door, cells);
            Assert.DoesNotContain(front, cells);
            Assert.Equal(1, Math.Abs(front.x - door.x) + Math.Abs(front.y - door.y));
            Assert.True(fronts.Add(front));
        }
    }

    [Fact]
    public void GridPositionsAreEqualByValueAsKeys()
    {
        // Lookups must match by value: a new (0,1) finds the entry, and (1,0), the same
        // coordinates swapped, must not.
        Dictionary<IntVector2, int> keys = new Dictionary<IntVector2, int> { { new IntVector2(10000, 0), 1 }, { new IntVector2(0, 1), 2 } };
        Assert.Equal(2, keys[new IntVector2(0, 1)]);
        Assert.False(keys.ContainsKey(new IntVector2(1, 0)));
    }

    [Fact]
    public void EveryRoomTypeHasOneCategoryMatchingItsOtherRules()
    {
        foreach (RoomType type in Enum.GetValues(typeof(RoomType)))
        {
            RoomCategory category = type.GetCategory();
            Assert.Equal(category == RoomCategory.ABILITY, type.IsAbility());
            Assert.Equal(category == RoomCategory.MODULE, type.IsModule());
            if (type.IsStorage() || type.IsResourceProduction()) Assert.Equal(RoomCategory.RESOURCES, category);
            if (type.UsesProjectiles()) Assert.Contains(category, new[] { RoomCategory.ABILITY, RoomCategory.TURRET });
            // Every room is square, and its side equals GetDoors.
            Assert.Equal(new IntVector2(type.GetDoors(), type.GetDoors()), type.Size());
            // Every ability room except REPAIR_STATION maps to the trait of the same name; any
            // other type throws.
            if (type.IsAbility() && type != RoomType.REPAIR_STATION) Assert.Equal(type.ToString(), type.ConvertToTraitType().ToString());
            else Assert.Throws<TitanException>(() => type.ConvertToTraitType());
        }
    }

    [Theory]
    [InlineData(RoomType.VAULT, RoomCategory.RESOURCES, 2, true, false, false)]
    [InlineData(RoomType.URANIUM_REACTOR, RoomCategory.RESOURCES, 3, false, true, false)]
    [InlineData(RoomType.LASER, RoomCategory.ABILITY, 2, false, false, true)]
    [InlineData(RoomType.TURRET, RoomCategory.TURRET, 2, false, false, true)]
    [InlineData(RoomType.ALLIANCE_CENTER, RoomCategory.OPERATIONS, 3, false, false, false)]
    [InlineData(RoomType.MODULE_TIME_ACCELERATOR, RoomCategory.MODULE, 2, false, false, false)]
    public void RoomTypeRules(RoomType type, RoomCategory category, int size, bool storage, bool production, bool projectiles)
    {
        Assert.Equal(category, type.GetCategory());
        Assert.Equal(size, type.Size().x);
        Assert.Equal(storage, type.IsStorage());
        Assert.Equal(production, type.IsResourceProduction());
        Assert.Equal(projectiles, type.UsesProjectiles());
    }

    [Fact]
    public void UpgradeValuesTakeSharedFieldsAndTheRoomSpecificOnes()
    {
        RoomUpgradeValue value = new RoomUpgradeValue { maxHp = 200, roomSpecificValues = new Dictionary<string, object> { { "damage", 10 }, { "duration", 3.0 }, { "commander_damage_factor", 0.1 } } };
        // The EMP values need a radius, and its absence throws a TitanException whose message
        // names it.
        TitanException missing = Assert.Throws<TitanException>(() => value.GetSpecificRoomUpgradeValue<EmpRoomUpgradeValue>());
        Assert.Contains("radius", missing.Message);
        value.roomSpecificValues["radius"] = 1.5;
        // Selecting by RoomType.EMP yields the EMP class. maxHp comes from the shared field, and
        // damage, duration and radius come from the dictionary.
        EmpRoomUpgradeValue emp = (EmpRoomUpgradeValue)value.GetSpecificRoomUpgradeValue(RoomType.EMP);
        Assert.Equal(new[] { 200, 10, 3, 1.5 }, new[] { emp.maxHp, emp.damage, emp.duration, emp.radius });
        // An empty value lacks the laser's specific fields and throws as well.
        Assert.Throws<TitanException>(() => new RoomUpgradeValue().GetSpecificRoomUpgradeValue<LaserRoomUpgradeValue>());
    }

    [Theory]
    [InlineData(RoomType.REPAIR_STATION, "RepairRoomUpgradeValue")]
    [InlineData(RoomType.BRIDGE, "BridgeUpgradeValue")]
    [InlineData(RoomType.TECH_LAB, "TechLabRoomUpgradeValue")]
    public void LoadedUpgradeValuesAreOfTheRoomsOwnClass(RoomType type, string className)
    {
        Rig.Loaded();
        // Every upgrade level of these types must be loaded as the room's own class.
        RoomUpgradeValue[] values = RoomPropertiesManager.Instance.GetRoomProperties(type).upgradeValues;
        Assert.All(values, v => Assert.Equal(className, v.GetType().Name));
    }

    [Theory]
    [InlineData(RoomType.LASER, 1, "200|1|20", "+200|+1|+20")]
    [InlineData(RoomType.LASER, 0, "200|1|20", "+200|+1|+20")]
    [InlineData(RoomType.LASER, 3, "600|3|60", "||")]
    [InlineData(RoomType.EMP, 1, "200|5|3|1.5|1", "+200|+5|||+1")]
    [InlineData(RoomType.PLASMA, 2, "400|2|3x20|1", "+200|+1|3x30|")]
    [InlineData(RoomType.RADAR, 2, "400|2", "+200|+1")]
    [InlineData(RoomType.VAULT, 1, "200|1000", "+200|+1000")]
    public void UpgradeStatsShowTheLevelAndWhatTheNextAdds(RoomType type, int level, string current, string bonus)
    {
        Rig.Loaded();
        // Values show the given level and bonuses what the next level adds; level 0 reads like
        // level 1. At the laser's level 3 every bonus is empty, and its values 600|3|60 are three
        // times those of level 1. EMP's 3 and 1.5 get no bonus, and plasma shows its next value as
        // a whole "3x30" rather than a plus.
        type.FormatStatsForUpgrade(level, out List<string> names, out List<string> values, out List<string> bonuses, out List<string> icons);
        Assert.Equal(current, string.Join("|", values));
        Assert.Equal(bonus, string.Join("|", bonuses));
        Assert.Equal(values.Count, names.Count);
        Assert.Equal(values.Count, icons.Count);
    }

    // Research levels: room walls 1, bridge hull 2, energy weapons 3, shells 0, shields 2; every
    // research level adds a tenth. Level 2 rooms have 400 HP; a laser deals 40, plasma 3 x 20, a
    // shield holds 100.
    [Theory]
    [InlineData(RoomType.LASER, "+40||+12")]
    [InlineData(RoomType.EMP, "+40||||")]
    [InlineData(RoomType.PLASMA, "+40||3x26|")]
    [InlineData(RoomType.SHIELD, "+40||+20")]
    [InlineData(RoomType.BRIDGE, "+80")]
    public void InfoStatsShowWhatTheArmoryResearchAddsToTheRoom(RoomType type, string bonus)
    {
        Rig.Loaded();
        Dictionary<ArmoryResearchType, int> research = new Dictionary<ArmoryResearchType, int>
        {
            { ArmoryResearchType.REINFORCED_WALLS, 1 }, { ArmoryResearchType.HARDENED_HULL, 2 }, { ArmoryResearchType.SUPERCHARGE, 3 },
            { ArmoryResearchType.EXPLOSIVE_SHELLS, 0 }, { ArmoryResearchType.MEGASHIELDS, 2 }
        };
        // At room level 2 with the research above, HP 400 plus one tenth from the walls gives +40.
        // The bridge instead takes two tenths from its hull research, +80. Laser damage 40 plus
        // three tenths gives +12, plasma's 3 x 20 becomes 3 x 26, and the shield's 100 plus two
        // tenths gives +20. EMP shows only the HP bonus.
        type.FormatStatsForInfo(2, out List<string> names, out List<string> values, out List<string> bonuses, out List<string> icons, research);
        Assert.Equal(bonus, string.Join("|", bonuses));
    }

    [Fact]
    public void ModuleStatsTakeTheTechLabsHitPointsForTheModuleLevel()
    {
        Rig.Loaded();
        // Module level 2 shows 150 hit points. The given "+5%" text is passed through as the
        // second value with a Percent icon, and module level 4 throws.
        RoomType.MODULE_CHANCE_ENFORCER.FormatStatsForModule(2, "+5%", 1, out List<string> names, out List<string> values, out List<string> icons);
        Assert.Equal("150|+5%", string.Join("|", values));
        Assert.Equal("Hitpoints|Percent", string.Join("|", icons));
        Assert.Throws<TitanException>(() => RoomType.MODULE_CHANCE_ENFORCER.FormatStatsForModule(4, "", 1, out names, out values, out icons));
    }
}
