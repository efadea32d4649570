/*
 * Finds grid paths on a ship for a subclass that builds the node graph. The input grid starts as
 * all walls at the ship's size. MustUpdate marks the graph stale, and the next query rebuilds it
 * lazily by clearing the path cache and running UpdateInternal. Search results are cached per
 * start and end pair until that rebuild. The two GetClosest methods search from a start cell to
 * each eligible room's door front and return the room reached with the fewest path nodes.
 */
using System.Collections.Generic;
using Pathfinding;
using UnityEngine;

public abstract class Pathfinder
{
    protected Graph graph;
    protected GraphNodeType[][] graphInputGrid;
    protected Ship ship;

    private readonly SimplePathfinding pathfinder;
    private Dictionary<KeyValuePair<IntVector2, IntVector2>, List<GraphNode>> cachedPaths;
    /// <summary>
    /// Starts true, so the first query builds the graph.
    /// </summary>
    private bool mustUpdate;

    protected abstract void UpdateInternal();

    protected Pathfinder(Ship shipIn)
    {
        pathfinder = new SimplePathfinding();
        ship = shipIn;
        mustUpdate = true;

        graphInputGrid = new GraphNodeType[ship.GridWidth][];
        for (int x = 0; x < ship.GridWidth; x++)
        {
            graphInputGrid[x] = new GraphNodeType[ship.GridHeight];
            for (int y = 0; y < ship.GridHeight; y++)
            {
                graphInputGrid[x][y] = GraphNodeType.WALL;
            }
        }
    }

    internal void UpdateGrid()
    {
        ResetCache();
        UpdateInternal();

        mustUpdate = false;
    }

    public bool InRange(IntVector2 pos)
    {
        if (mustUpdate)
            UpdateGrid();

        return pos.x >= 0 && pos.x < graph.nodes.Length && pos.y >= 0 && pos.y < graph.nodes[pos.x].Length;
    }

    public bool IsBlocking(IntVector2 pos)
    {
        if (mustUpdate)
            UpdateGrid();

        // Cells outside the graph count as blocking.
        if (!InRange(pos))
            return true;

        return GetNode(pos.x, pos.y).IsWall();
    }

    public GraphNode GetNode(int x, int y)
    {
        if (mustUpdate)
            UpdateGrid();

        // Out-of-range coordinates snap to the nearest edge node, e.g. x = -3 becomes 0; y is
        // bounded by the first column's height.
        x = Mathf.Clamp(x, 0, graph.nodes.Length - 1);
        y = Mathf.Clamp(y, 0, graph.nodes[0].Length - 1);

        return graph.nodes[x][y];
    }

    public List<GraphNode> Search(IntVector2 start, IntVector2 end)
    {
        if (mustUpdate)
            UpdateGrid();

        KeyValuePair<IntVector2, IntVector2> key = new KeyValuePair<IntVector2, IntVector2>(start, end);
        if (!cachedPaths.ContainsKey(key))
        {
            // A null result is cached too, so an unreachable pair is not searched again until the
            // next rebuild.
            cachedPaths.Add(key, pathfinder.Search(graph.nodes, GetNode(start.x, start.y), GetNode(end.x, end.y), false, null));
        }
        // Callers get the cached list itself; changing it changes what later searches for the same
        // pair return.
        return cachedPaths[key];
    }

    private void ResetCache()
    {
        // Runs on every rebuild, since paths found on the old graph may not match the new one.
        cachedPaths = new Dictionary<KeyValuePair<IntVector2, IntVector2>, List<GraphNode>>();
    }

    public void MustUpdate()
    {
        mustUpdate = true;
    }

    public KeyValuePair<Room, List<GraphNode>> GetClosestRoomOfType(IntVector2 start, RoomType type, bool mustBeFree)
    {
        Room[] rooms = ship.Rooms;
        Room bestRoom = null;
        List<GraphNode> bestPath = null;
        
        for (int i = 0; i < rooms.Length; i++)
        {
            Room room = rooms[i];
            if (room.data.roomType != type)
                continue;

            if (mustBeFree && room.FightRoom.crewHero != null)
                continue;

            // During a fight, rooms whose FightRoom reports CanWork false are skipped.
            if (SceneController.Instance.CurrentScene == Scene.FIGHT && !room.FightRoom.CanWork)
                continue;
            
            List<GraphNode> path = Search(start, room.data.GetDoorFrontPositionInGrid());
            if (path == null)
                continue;

            // Strict less-than keeps the earlier room on ties; e.g. paths of 5, 3 and 3 nodes pick
            // the first 3-node room. With no match both parts of the result are null.
            if (bestPath == null || path.Count < bestPath.Count)
            {
                bestRoom = room;
                bestPath = path;
            }
        }

        return new KeyValuePair<Room, List<GraphNode>>(bestRoom, bestPath);
    }

    public KeyValuePair<Room, List<GraphNode>> GetClosestAbilityRoomOfAnyType(IntVector2 start, bool mustBeFree)
    {
        Room[] rooms = ship.Rooms;
        Room bestRoom = null;
        List<GraphNode> bestPath = null;

        for (int i = 0; i < rooms.Length; i++)
        {
            Room room = rooms[i];
            // Same selection as GetClosestRoomOfType, but any room type for which IsAbility is
            // true qualifies.
            if (!room.data.roomType.IsAbility())
                continue;

            if (mustBeFree && room.FightRoom.crewHero != null)
                continue;

            if (SceneController.Instance.CurrentScene == Scene.FIGHT && !room.FightRoom.CanWork)
                continue;

            List<GraphNode> path = Search(start, room.data.GetDoorFrontPositionInGrid());
            if (path == null)
                continue;

            if (bestPath == null || path.Count < bestPath.Count)
            {
                bestRoom = room;
                bestPath = path;
            }
        }

        return new KeyValuePair<Room, List<GraphNode>>(bestRoom, bestPath);
    }
}
