using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Pathfinding;
using UnityEngine;
using Xunit;

/// <summary>
/// Paths over the ship grid that CorridorPathfinder and CrewPathfinder build from the hull and the
/// rooms, and the level editor's room validation on them.
/// </summary>
public class PathTests
{
    /// <summary>
    /// A ship as Ship.Load leaves it: the floor plan (rows from y = 0 up, '#' a hull tile; the art
    /// it is read from is only a placeholder here), the room container with the rooms at their
    /// cells, and the corridor pathfinder. The rooms stay inactive: only their data is needed, not
    /// the models and floaters that Room.Init would add.
    /// </summary>
    private static Ship Ship(string[] floor, params RoomData[] rooms)
    {
        Rig.Loaded();
        Ship ship = new GameObject("Ship").AddComponent<Ship>();
        World.Frames();
        bool[,] tiles = new bool[floor[0].Length, floor.Length];
        for (int x = 0; x < tiles.GetLength(0); x++)
            for (int y = 0; y < tiles.GetLength(1); y++) tiles[x, y] = floor[y][x] == '#';
        typeof(Ship).GetField("tiles", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ship, tiles);
        GameObject container = new GameObject("Room Container");
        container.transform.SetParent(ship.transform);
        container.SetActive(false);
        foreach (RoomData data in rooms) Add(ship, container, data);
        typeof(Ship).GetProperty("RoomContainer").SetValue(ship, container);
        typeof(Ship).GetProperty("CorridorPathfinder").SetValue(ship, new CorridorPathfinder(ship));
        return ship;
    }

    private static Room Add(Ship ship, GameObject container, RoomData data)
    {
        GameObject go = new GameObject(data.roomType + "Room");
        go.transform.SetParent(container.transform);
        Room room = go.AddComponent<Room>();
        room.data = data;
        room.transform.position = ship.GetWorldPosition(new IntVector2(data.gridX, data.gridY));
        ship.UpdateRoomPositions(room, null, data.GetGridPositions());
        return room;
    }

    private static RoomData Room(RoomType type, int x, int y, int door) => new RoomData { roomType = type, gridX = x, gridY = y, doorPlacement = door };

    private static string[] Floor(string row, int height) => Enumerable.Repeat(row, height).ToArray();

    [Theory]
    [InlineData("########", 7)]
    [InlineData("#####.##", -1)]
    public void CorridorPathsGoAroundRoomsAndNeverThroughWalls(string row, int length)
    {
        Ship ship = Ship(Floor(row, 5), Room(RoomType.LASER, 3, 1, 0));
        List<GraphNode> path = ship.CorridorPathfinder.Search(new IntVector2(1, 2), new IntVector2(6, 2));
        Assert.Equal(length, path == null ? -1 : path.Count);
        Assert.All(path ?? new List<GraphNode>(), n => Assert.False(ship.CorridorPathfinder.IsBlocking(new IntVector2(n.x, n.y))));
        Assert.True(ship.CorridorPathfinder.IsBlocking(new IntVector2(3, 1)));
        Assert.True(ship.CorridorPathfinder.IsBlocking(new IntVector2(-1, 0)));
        Assert.False(ship.CorridorPathfinder.InRange(new IntVector2(8, 0)));
    }

    [Fact]
    public void ARoomBuiltLaterBlocksPathsOnceTheGridMustUpdate()
    {
        Ship ship = Ship(Floor("######", 2));
        List<GraphNode> path = ship.CorridorPathfinder.Search(new IntVector2(0, 0), new IntVector2(5, 0));
        Assert.Equal(5, path.Count);
        Add(ship, ship.RoomContainer, Room(RoomType.VAULT, 2, 0, 0));
        ship.Rooms = null;
        Assert.Same(path, ship.CorridorPathfinder.Search(new IntVector2(0, 0), new IntVector2(5, 0)));
        ship.CorridorPathfinder.MustUpdate();
        Assert.Null(ship.CorridorPathfinder.Search(new IntVector2(0, 0), new IntVector2(5, 0)));
    }

    [Fact]
    public void TheClosestRoomIsTheOneWithTheShortestPathToItsDoor()
    {
        // Laser doors open south: the left one's front is (2, 2), the right one's (7, 2).
        Ship ship = Ship(Floor("##########", 6), Room(RoomType.LASER, 1, 3, 4), Room(RoomType.LASER, 7, 3, 5), Room(RoomType.VAULT, 4, 3, 4));
        KeyValuePair<Room, List<GraphNode>> closest = ship.CorridorPathfinder.GetClosestRoomOfType(new IntVector2(6, 1), RoomType.LASER, false);
        Assert.Equal(7, closest.Key.data.gridX);
        Assert.Equal((7, 2), (closest.Value.Last().x, closest.Value.Last().y));
        Assert.Equal(1, ship.CorridorPathfinder.GetClosestAbilityRoomOfAnyType(new IntVector2(3, 1), false).Key.data.gridX);
        Assert.Null(ship.CorridorPathfinder.GetClosestRoomOfType(new IntVector2(6, 1), RoomType.ROCKET, false).Key);
    }

    [Fact]
    public void CrewWalksOnlyTheCorridorsFromRoomDoorsToTheBridge()
    {
        // The bridge's door front is (1, 3), the laser's (7, 3).
        Ship ship = Ship(Floor("##########", 7), Room(RoomType.BRIDGE, 0, 4, (int)DoorPlacement.BOTTOM_MIDDLE), Room(RoomType.LASER, 7, 4, 5));
        CrewPathfinder crew = new CrewPathfinder(ship);
        List<GraphNode> path = crew.Search(new IntVector2(7, 3), new IntVector2(1, 3));
        Assert.Equal(6, path.Count);
        Assert.All(path, n => Assert.Equal(3, n.y));
        Assert.True(crew.IsBlocking(new IntVector2(4, 1)));
        Assert.False(ship.CorridorPathfinder.IsBlocking(new IntVector2(4, 1)));
        Assert.Null(crew.Search(new IntVector2(7, 3), new IntVector2(4, 1)));
    }

    // The bridge (3x3 at (0, 4)) opens south at (1, 3); hull row 6 has a gap at x = 8.
    [Theory]
    [InlineData(7, 4, 5, true)]
    [InlineData(2, 4, 5, false)]
    [InlineData(7, 5, 5, false)]
    [InlineData(7, 4, 1, false)]
    public void LevelEditorRoomsMustSitInTheHullAloneWithADoorReachableFromTheBridge(int x, int y, int door, bool valid)
    {
        string[] floor = Floor("##########", 7);
        floor[6] = "########.#";
        Ship ship = Ship(floor, Room(RoomType.BRIDGE, 0, 4, (int)DoorPlacement.BOTTOM_MIDDLE), Room(RoomType.LASER, x, y, door));
        Assert.Equal(valid, ship.ValidateSingleRoom(ship.Rooms[1]));
        Assert.Equal(valid, ship.ValidateAllRooms(false, true, false));
    }
}
