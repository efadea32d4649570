/*
 * Builds the scout ship from LevelEditorTests and checks the corridor and crew paths over its
 * grid, plus the level editor's room validation and conversion. Build places a finished level-1
 * room through the ship, which the corridor pathfinder then has to route around. Blocked asks a
 * pathfinder whether a cell can be entered.
 */
using System.Collections.Generic;
using Pathfinding;
using Xunit;
using static LevelEditorTests;

/// <summary>
/// Paths over the grid that CorridorPathfinder and CrewPathfinder build from the scout's floor plan
/// (hull columns 6 to 24, rows 6 to 25) and the rooms, and the level editor's room validation on them.
/// </summary>
public class PathTests
{
    private static Room Build(Ship ship, RoomType type, int x, int y, int door)
    {
        return ship.BuildNewRoom(new RoomData { roomType = type, gridX = x, gridY = y, doorPlacement = door, upgradeLevel = 1, buildFinished = true });
    }

    private static bool Blocked(Pathfinder paths, int x, int y) => paths.IsBlocking(new IntVector2(x, y));

    [Fact]
    public void CorridorPathsGoAroundRoomsAndNeverLeaveTheHull()
    {
        Ship ship = Scout();
        CorridorPathfinder paths = ship.CorridorPathfinder;
        // The cell (15,15) between start and end is taken by a room and blocked, so the 8-node
        // path detours. (25,11) lies one column past the hull, so no path exists.
        List<GraphNode> around = paths.Search(new IntVector2(13, 15), new IntVector2(17, 15));
        Assert.Equal(8, around.Count);
        Assert.DoesNotContain(around, n => ship.GetRoomAtPosition(new IntVector2(n.x, n.y)) != null);
        Assert.Null(paths.Search(new IntVector2(13, 15), new IntVector2(25, 11)));
        Assert.True(Blocked(paths, 15, 15) && Blocked(paths, 25, 6) && Blocked(paths, -1, 0));
        // (6,6) is the hull's inner corner and open, while (32,0) is outside the grid altogether.
        Assert.False(Blocked(paths, 6, 6) || paths.InRange(new IntVector2(32, 0)));
    }

    [Fact]
    public void ARoomBuiltOnThePathMakesTheCorridorGoAroundIt()
    {
        Ship ship = Scout();
        // Along row 6 the path has 5 nodes. The 2 × 2 laser at (8,6) covers columns 8 to 9 and
        // rows 6 to 7, and the detour over it grows the path to 9.
        Assert.Equal(5, ship.CorridorPathfinder.Search(new IntVector2(6, 6), new IntVector2(11, 6)).Count);
        Build(ship, RoomType.LASER, 8, 6, 0);
        List<GraphNode> path = ship.CorridorPathfinder.Search(new IntVector2(6, 6), new IntVector2(11, 6));
        Assert.Equal(9, path.Count);
        Assert.DoesNotContain(path, n => n.x >= 8 && n.x <= 9 && n.y <= 7);
    }

    [Fact]
    public void CrewStaysOnTheCorridorsAndFindsTheClosestAbilityRoom()
    {
        Ship ship = Scout();
        CrewPathfinder crew = new CrewPathfinder(ship);
        Dictionary<IntVector2, GraphNode> corridors = ship.GetCorridorTiles(false);
        Assert.All(crew.Search(new IntVector2(20, 20), new IntVector2(12, 11)), n => Assert.True(corridors.ContainsKey(new IntVector2(n.x, n.y))));
        // (6,25) is open to the corridor pathfinder but not to the crew, which walks only corridor
        // tiles, so the crew finds no path there.
        Assert.True(Blocked(crew, 6, 25));
        Assert.False(Blocked(ship.CorridorPathfinder, 6, 25));
        Assert.Null(crew.Search(new IntVector2(15, 13), new IntVector2(6, 25)));
        // The scout's nearest ability room to (20,20) sits at column 19. The ship has no rocket
        // room, so that lookup returns an empty pair.
        Assert.Equal(19, crew.GetClosestAbilityRoomOfAnyType(new IntVector2(20, 20), false).Key.data.gridX);
        Assert.Null(crew.GetClosestRoomOfType(new IntVector2(15, 13), RoomType.ROCKET, false).Key);
    }

    [Theory]
    [InlineData(20, 10, 4, true)]
    [InlineData(15, 15, 4, false)]
    [InlineData(24, 10, 4, false)]
    [InlineData(23, 10, 2, false)]
    public void EditorRoomsMustSitInTheHullAloneWithADoorReachableFromTheBridge(int x, int y, int door, bool valid)
    {
        Ship ship = Scout();
        // Laser door slots run clockwise from the top-left, so slot 4 is on the south wall and
        // slot 2 on the east. At (15,15) the laser overlaps an existing room, and at (24,10) it
        // reaches column 25 outside the hull. At (23,10) its east door faces column 25, so no
        // corridor leads to it.
        Room laser = Build(ship, RoomType.LASER, x, y, door);
        Assert.Equal(valid, ship.ValidateSingleRoom(laser));
        Assert.Equal(valid, ship.ValidateAllRooms(false, true, false));
    }

    [Theory]
    [InlineData(7, LevelEditorUi.FixType.NONE)]
    [InlineData(1, LevelEditorUi.FixType.ROTATED)]
    public void ConvertMovesA3WideRoomsDoorOffTheTopAndReportsTheFix(int bridgeDoor, LevelEditorUi.FixType fix)
    {
        Ship ship = Scout(bridgeDoor);
        // A bridge door in slot 7 is on the south wall and needs no fix. Slot 1 is on the north
        // wall; Convert reports ROTATED, and afterwards the door is no longer on the north wall.
        Assert.Equal(fix, ship.GetComponent<LevelEditorShip>().Convert());
        Assert.True(ship.ValidateAllRooms(false, true, false));
        Assert.NotEqual(Direction.N, ship.Bridge.data.GetDoorWall());
    }
}
