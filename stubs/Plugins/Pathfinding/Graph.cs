// Stand-in for the Pathfinding library's grid graph: Graph, GraphNode and GraphNodeType.
using UnityEngine;

namespace Pathfinding
{
    public enum GraphNodeType { OPEN, WALL }

    public class GraphNode
    {
        public int x;
        public int y;
        public GraphNodeType type;

        public GraphNode(int x, int y, GraphNodeType type)
        {
            this.x = x;
            this.y = y;
            this.type = type;
        }

        public Vector2 pos => new Vector2(x, y);

        public bool IsWall() => type == GraphNodeType.WALL;
    }

    public class Graph
    {
        public GraphNode[][] nodes;

        public Graph(GraphNodeType[][] grid)
        {
            Set(grid);
        }

        // Refills the nodes in place, so references to them stay valid.
        public void Set(GraphNodeType[][] grid)
        {
            if (nodes == null || nodes.Length != grid.Length)
                nodes = new GraphNode[grid.Length][];
            for (int x = 0; x < grid.Length; x++)
            {
                if (nodes[x] == null || nodes[x].Length != grid[x].Length)
                    nodes[x] = new GraphNode[grid[x].Length];
                for (int y = 0; y < grid[x].Length; y++)
                {
                    if (nodes[x][y] == null)
                        nodes[x][y] = new GraphNode(x, y, grid[x][y]);
                    else
                        nodes[x][y].type = grid[x][y];
                }
            }
        }
    }
}
