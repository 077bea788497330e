/*
 * Checks the graph through IAStarGraph alone: each test builds a fresh 10 x 10 graph, writes costs
 * or occupants and reads them back. The cases pin down how world units map to cells at 10 a node
 * and how a size widens a write into a square. They also cover which costs block units, the cursor
 * and sections, how per-layer occupants keep or drop a node, and how saved blocking data survives
 * a clear and reload.
 */
using AStarComponentLibrary.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using Xunit;

namespace AStarComponentLibrary.Tests
{
    /// <summary>
    /// The graph as a game reaches it: a 10 x 10 grid, 10 world units a node.
    /// </summary>
    public class GraphTests
    {
        internal static IAStarGraph NewGraph()
        {
            // The graph works without CommonInitilization; CreatePathfindingGraph gives each test
            // an empty graph, which the static IsGraphEmpty check below relies on.
            var graph = new AStarManager(null, 10, 10, false).IAStarGraph;
            graph.CreatePathfindingGraph();
            return graph;
        }

        private static float CostAt(IAStarGraph graph, int x, int y)
        {
            float cost;
            graph.GetNodeCost(x, y, out cost);
            return cost;
        }

        [Fact]
        public void Costs_OneCellAndSquare_SetReadBackRemove()
        {
            var graph = NewGraph();

            graph.SetCostToPos(20, 30, 4, 1);
            // Size 2 at world (50, 50) covers cells 4 to 6 on both axes, so (4, 6) and (6, 4) read
            // 7 while (7, 5), outside it, reads 0.
            graph.SetCostToPos(50, 50, 7, 2);

            Assert.Equal(4, CostAt(graph, 2, 3));
            // ContainsKey takes world units: (25, 35) falls in cell (2, 3).
            Assert.True(graph.ContainsKey(25, 35));
            Assert.Equal(7, CostAt(graph, 4, 6));
            Assert.Equal(7, CostAt(graph, 6, 4));
            Assert.Equal(0, CostAt(graph, 7, 5));
            // Out of range: its key would alias cell (2, 3).
            Assert.Equal(-1, CostAt(graph, 12, 2));

            // Removal takes the same position and size as the write; the emptied nodes are then
            // dropped, not just zeroed.
            graph.RemoveCostAtPos(50, 50, 2);
            graph.RemoveCostAtPos(20, 30, 1);
            Assert.Equal(0, CostAt(graph, 4, 6));
            Assert.False(graph.ContainsKey(60, 40));
            Assert.False(graph.ContainsKey(20, 30));
        }

        [Fact]
        public void IsGraphEmpty_FalseOnceNodesAreAdded()
        {
            var graph = NewGraph();
            Assert.True(AStarGraph.IsGraphEmpty);

            graph.SetCostToPos(50, 50, 3, 2);

            Assert.False(AStarGraph.IsGraphEmpty);
            Assert.False(AStarGraph.IsGraphNullOrEmpty);
        }

        [Fact]
        public void Blocking_SolidCursorAndSections()
        {
            var graph = NewGraph();
            graph.SetCostToPos(30, 30, -1, 1);
            graph.SetCostToPos(60, 60, -2, 1);
            graph.SetCostToPos(80, 20, (int)BlockedType.Shrub, 1);

            Assert.True(graph.IsNodeBlocked(NodeScale.Large, 35, 35));
            // Both -1 and -2 block units, while the shrub's cost of 1 does not.
            Assert.True(graph.IsNodeBlocked(NodeScale.Small, 6, 6));
            Assert.False(graph.IsNodeBlocked(NodeScale.Small, 8, 2));
            // The cursor check differs: -1 blocks it but -2 does not.
            Assert.True(graph.IsNodeBlockedForCursor(NodeScale.Small, 3, 3));
            Assert.False(graph.IsNodeBlockedForCursor(NodeScale.Small, 6, 6));

            // A Shrub section matches cost 1; Solid looks for -1 or -2, and the size-2 square
            // around cell (8, 2) spans cells 7 to 9 and 1 to 3, which hold neither.
            Assert.True(graph.IsPathNodeSectionBlocked(80, 20, 1, BlockedType.Shrub));
            Assert.False(graph.IsPathNodeSectionBlocked(80, 20, 1, BlockedType.Solid));
            Assert.False(graph.IsPathNodeSectionBlocked(80, 20, 2, BlockedType.Solid));
            // Size 3 covers cells (3..7, 1..5) around (5, 3), the square SetCostToPos fills.
            Assert.True(graph.IsPathNodeSectionBlocked(50, 30, 3, BlockedType.Solid));
            Assert.False(graph.IsPathNodeSectionBlocked(50, 30, 3, BlockedType.Shrub));
        }

        [Fact]
        public void Occupants_LayersKeptApart_RemovalKeepsOrDropsTheNode()
        {
            var graph = NewGraph();
            var cell = new Point(7, 7);
            var world = new Point(75, 75);
            Assert.True(graph.SetOccupiedByToIndex(ref cell, NodeScale.Small, PathNodeType.Air, "plane"));
            // World (75, 75) at Large scale is cell (7, 7), so both writes land on one node, one
            // per layer.
            Assert.True(graph.SetOccupiedByToIndex(ref world, NodeScale.Large, PathNodeType.Ground, "tank"));

            object occupant;
            Assert.True(graph.GetOccupiedByAtIndex(ref cell, NodeScale.Small, PathNodeType.Ground, out occupant));
            Assert.Equal("tank", occupant);
            Assert.True(graph.GetOccupiedByAtIndex(ref world, NodeScale.Large, PathNodeType.Air, out occupant));
            Assert.Equal("plane", occupant);
            var rectangle = new Rectangle(60, 60, 30, 30);
            var found = new object[0];
            int count;
            // The empty array passed by ref comes back holding only the ground occupant, since the
            // query asks for the Ground layer.
            Assert.True(graph.GetOccupantsForRectangle(ref rectangle, 0, PathNodeType.Ground, ref found, out count));
            Assert.Equal(new object[] { "tank" }, found);

            // The air unit stays, so the node is kept.
            Assert.False(graph.RemoveOccupiedByAtIndex(ref cell, NodeScale.Small, PathNodeType.Ground));
            // The ground occupant is gone while the air one stays; the rectangle query then
            // reports false with a count of 0.
            Assert.False(graph.IsOccupied(7, 7, PathNodeType.Ground));
            Assert.True(graph.IsOccupied(7, 7, PathNodeType.Air));
            Assert.False(graph.GetOccupantsForRectangle(ref rectangle, 0, PathNodeType.Ground, ref found, out count));
            Assert.Equal(0, count);

            // True because removing the last occupant drops the node, as ContainsKey at world (70,
            // 70) confirms.
            Assert.True(graph.RemoveOccupiedByAtIndex(ref cell, NodeScale.Small, PathNodeType.Air));
            Assert.False(graph.ContainsKey(70, 70));
        }

        [Fact]
        public void Occupants_RemovalOnABlockedOrCostedNodeKeepsIt()
        {
            var graph = NewGraph();
            graph.SetCostToPos(20, 20, -1, 1);
            graph.SetCostToPos(40, 20, (int)BlockedType.Shrub, 1);
            var cell = new Point(2, 2);
            var shrub = new Point(4, 2);
            graph.SetOccupiedByToIndex(ref cell, NodeScale.Small, PathNodeType.Ground, "tank");
            graph.SetOccupiedByToIndex(ref shrub, NodeScale.Small, PathNodeType.Ground, "jeep");

            // A node with cost -1 or 1 is kept when its occupant leaves, so removal returns false
            // and the cost survives.
            Assert.False(graph.RemoveOccupiedByAtIndex(ref cell, NodeScale.Small, PathNodeType.Ground));
            Assert.True(graph.IsNodeBlocked(NodeScale.Small, 2, 2));
            Assert.False(graph.RemoveOccupiedByAtIndex(ref shrub, NodeScale.Small, PathNodeType.Ground));
            Assert.Equal(1, CostAt(graph, 4, 2));
        }

        [Fact]
        public void HalfDistanceGoal_FreeMidpoint_FreeNeighbour_OrNone()
        {
            var graph = NewGraph();
            var start = new Vector3(0, 0, 0);
            var goal = new Vector3(80, 0, 80);
            Vector3 newGoal;
            Assert.True(graph.GetNewGoalNodeAtHalfDistance(ref goal, ref start, out newGoal));
            // From (0, 0) to (80, 80) the halfway point is (40, 40), cell (4, 4), which is free
            // here.
            Assert.Equal(new Vector3(40, 0, 40), newGoal);

            // Cells (3..5, 3..5) solid but (5, 5): the midpoint (4, 4) is blocked.
            graph.SetCostToPos(40, 40, -1, 2);
            graph.RemoveCostAtPos(50, 50, 1);
            Assert.True(graph.GetNewGoalNodeAtHalfDistance(ref goal, ref start, out newGoal));
            // With the midpoint blocked, the free neighbour (5, 5) is returned as world (50, 50).
            Assert.Equal(new Vector3(50, 0, 50), newGoal);

            graph.SetCostToPos(50, 50, -1, 1);
            Assert.False(graph.GetNewGoalNodeAtHalfDistance(ref goal, ref start, out newGoal));
        }

        [Fact]
        public void BlockingData_SavedClearedAndLoaded()
        {
            var graph = NewGraph();
            AStarAlgorithm.AStarAlgorithm.InitAStarArrays(10);
            graph.SetCostToPos(30, 40, -1, 1);
            graph.SetCostToPos(60, 20, 5, 1);
            var cell = new Point(1, 1);
            graph.SetOccupiedByToIndex(ref cell, NodeScale.Small, PathNodeType.Ground, "tank");

            // PathNodeForSaving holds costs only, so the occupant at (1, 1) does not return after
            // the reload.
            var saved = graph.GetPathfindingGraph();
            graph.ClearForLevelReload();
            Assert.False(graph.ContainsKey(30, 40));
            // Loaded with the same 10-unit stride, so cells (3, 4) and (6, 2) come back with their
            // costs.
            graph.LoadAStarGraphBlockingData(saved, 10);

            Assert.True(graph.IsNodeBlocked(NodeScale.Small, 3, 4));
            Assert.Equal(5, CostAt(graph, 6, 2));
            Assert.False(graph.IsOccupied(1, 1, PathNodeType.Ground));
        }
    }
}
