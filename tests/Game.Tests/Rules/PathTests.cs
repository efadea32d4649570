using System.Collections.Generic;
using Pathfinding;
using Xunit;
using static LevelEditorTests;

/// <summary>
/// Paths over the grid that CorridorPathfinder and CrewPathfinder build from the scout's floor plan
/// (hull columns 0 to 18) and the rooms, and the level editor's room validation on them.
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
        List<GraphNode> around = paths.Search(new IntVector2(7, 9), new IntVector2(11, 9));
        Assert.Equal(8, around.Count);
        Assert.DoesNotContain(around, n => ship.GetRoomAtPosition(new IntVector2(n.x, n.y)) != null);
        Assert.Null(paths.Search(new IntVector2(7, 9), new IntVector2(19, 5)));
        Assert.True(Blocked(paths, 9, 9) && Blocked(paths, 19, 0) && Blocked(paths, -1, 0));
        Assert.False(Blocked(paths, 0, 0) || paths.InRange(new IntVector2(20, 0)));
    }

    [Fact]
    public void ARoomBuiltOnThePathMakesTheCorridorGoAroundIt()
    {
        Ship ship = Scout();
        Assert.Equal(5, ship.CorridorPathfinder.Search(new IntVector2(0, 0), new IntVector2(5, 0)).Count);
        Build(ship, RoomType.LASER, 2, 0, 0);
        List<GraphNode> path = ship.CorridorPathfinder.Search(new IntVector2(0, 0), new IntVector2(5, 0));
        Assert.Equal(9, path.Count);
        Assert.DoesNotContain(path, n => n.x >= 2 && n.x <= 3 && n.y <= 1);
    }

    [Fact]
    public void CrewStaysOnTheCorridorsAndFindsTheClosestAbilityRoom()
    {
        Ship ship = Scout();
        CrewPathfinder crew = new CrewPathfinder(ship);
        Dictionary<IntVector2, GraphNode> corridors = ship.GetCorridorTiles(false);
        Assert.All(crew.Search(new IntVector2(14, 14), new IntVector2(6, 5)), n => Assert.True(corridors.ContainsKey(new IntVector2(n.x, n.y))));
        Assert.True(Blocked(crew, 0, 19));
        Assert.False(Blocked(ship.CorridorPathfinder, 0, 19));
        Assert.Null(crew.Search(new IntVector2(9, 7), new IntVector2(0, 19)));
        Assert.Equal(13, crew.GetClosestAbilityRoomOfAnyType(new IntVector2(14, 14), false).Key.data.gridX);
        Assert.Null(crew.GetClosestRoomOfType(new IntVector2(9, 7), RoomType.ROCKET, false).Key);
    }

    [Theory]
    [InlineData(14, 4, 4, true)]
    [InlineData(9, 9, 4, false)]
    [InlineData(18, 4, 4, false)]
    [InlineData(17, 4, 2, false)]
    public void EditorRoomsMustSitInTheHullAloneWithADoorReachableFromTheBridge(int x, int y, int door, bool valid)
    {
        Ship ship = Scout();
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
        Assert.Equal(fix, ship.GetComponent<LevelEditorShip>().Convert());
        Assert.True(ship.ValidateAllRooms(false, true, false));
        Assert.NotEqual(Direction.N, ship.Bridge.data.GetDoorWall());
    }
}
