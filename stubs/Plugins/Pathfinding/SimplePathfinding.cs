// Stand-in for the Pathfinding library's SimplePathfinding: A* over a node grid, walls blocked.
using System;
using System.Collections.Generic;

namespace Pathfinding
{
    public class SimplePathfinding
    {
        private static readonly int[,] Straight = { { -1, 0 }, { 1, 0 }, { 0, -1 }, { 0, 1 } };
        private static readonly int[,] Diagonal = { { -1, -1 }, { 1, -1 }, { -1, 1 }, { 1, 1 } };

        // The path runs from the node after start to end; empty when start is end, null when end cannot be reached.
        public List<GraphNode> Search(GraphNode[][] nodes, GraphNode start, GraphNode end, bool diagonal, Func<GraphNode, GraphNode, float> heuristic)
        {
            heuristic ??= diagonal ? Octile : Manhattan;
            var cost = new Dictionary<GraphNode, float> { [start] = 0 };
            var parent = new Dictionary<GraphNode, GraphNode>();
            var closed = new HashSet<GraphNode>();
            var open = new PriorityQueue<GraphNode, (float, float, int)>();
            int order = 0;
            open.Enqueue(start, (heuristic(start, end), heuristic(start, end), order++));
            while (open.TryDequeue(out GraphNode node, out _))
            {
                if (node == end)
                {
                    var path = new List<GraphNode>();
                    for (; node != start; node = parent[node])
                        path.Add(node);
                    path.Reverse();
                    return path;
                }
                if (!closed.Add(node))
                    continue;
                for (int pass = 0; pass < (diagonal ? 2 : 1); pass++)
                {
                    int[,] steps = pass == 0 ? Straight : Diagonal;
                    for (int i = 0; i < 4; i++)
                    {
                        int nx = node.x + steps[i, 0], ny = node.y + steps[i, 1];
                        if (nx < 0 || nx >= nodes.Length || ny < 0 || ny >= nodes[nx].Length)
                            continue;
                        GraphNode next = nodes[nx][ny];
                        if (next.IsWall() || closed.Contains(next))
                            continue;
                        float g = cost[node] + (pass == 0 ? 1f : 1.41421f);
                        if (cost.TryGetValue(next, out float known) && known <= g)
                            continue;
                        cost[next] = g;
                        parent[next] = node;
                        float h = heuristic(next, end);
                        open.Enqueue(next, (g + h, h, order++));
                    }
                }
            }
            return null;
        }

        private static float Manhattan(GraphNode a, GraphNode b) => Math.Abs(a.x - b.x) + Math.Abs(a.y - b.y);

        private static float Octile(GraphNode a, GraphNode b)
        {
            int dx = Math.Abs(a.x - b.x), dy = Math.Abs(a.y - b.y);
            return Math.Max(dx, dy) + 0.41421f * Math.Min(dx, dy);
        }
    }
}
