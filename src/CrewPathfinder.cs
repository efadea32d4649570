/*
 * Rebuilds the crew walk grid for a ship. Every cell first becomes a wall, then each corridor tile
 * takes its own node type, so only corridor tiles can be anything other than wall. The graph is
 * created on the first update and refreshed in place afterwards.
 */
using System.Collections.Generic;

public class CrewPathfinder : Pathfinder
{
    public CrewPathfinder(Ship ship) : base(ship)
    {
    }

    protected override void UpdateInternal()
    {
        for (int i = 0; i < ship.GridWidth; i++)
        {
            for (int j = 0; j < ship.GridHeight; j++)
            {
                graphInputGrid[i][j] = Pathfinding.GraphNodeType.WALL;
            }
        }
        Dictionary<IntVector2, Pathfinding.GraphNode> corridorTiles = ship.GetCorridorTiles(false);
        foreach (IntVector2 intVector in corridorTiles.Keys)
        {
            graphInputGrid[intVector.x][intVector.y] = corridorTiles[intVector].type;
        }
        if (graph == null)
        {
            graph = new Pathfinding.Graph(graphInputGrid);
            return;
        }
        graph.Set(graphInputGrid);
    }
}
