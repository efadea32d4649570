/*
 * Builds the walkable grid for corridor pathfinding. Hull tiles start open and every other cell is
 * a wall, then every cell covered by a room is set to wall, so only hull cells outside rooms stay
 * walkable. The finished grid is then pushed into a graph that is created once and reused on later
 * updates.
 */
using Pathfinding;

public class CorridorPathfinder : Pathfinder
{
    public CorridorPathfinder(Ship ship) : base(ship) { }

    protected override void UpdateInternal()
    {
        // This must run before the room loop because it rewrites every cell. Running it afterwards
        // would reopen the room cells.
        UpdateFromHull();

        var rooms = ship.Rooms;

        foreach (var room in rooms)
        {
            var positions = room.data.GetGridPositions();
            foreach (var t in positions)
            {
                graphInputGrid[t.x][t.y] = GraphNodeType.WALL;
            }
        }

        // The graph is built on the first update only. Later updates refill the same instance
        // through Set.
        if (graph == null)
        {
            graph = new Graph(graphInputGrid);
        }
        else
        {
            graph.Set(graphInputGrid);
        }
    }

    internal void UpdateFromHull()
    {
        var tiles = ship.Tiles;
        for (int x = 0; x < ship.GridWidth; ++x)
        {
            for (int y = 0; y < ship.GridHeight; ++y)
            {
                if (tiles[x, y])
                {
                    graphInputGrid[x][y] = GraphNodeType.OPEN;
                }
                else
                {
                    graphInputGrid[x][y] = GraphNodeType.WALL;
                }
            }
        }
    }
}
