/*
 * Runs the route search directly on the static engine, without the manager or its licence checks.
 * WallGraph builds a fresh graph with blocked cells at x = 5 and sets up the engine's arrays.
 * Request makes a unit at path node (1, 1). Search runs one worker slot's set-nodes and cycle
 * steps and returns the queued route. The cases cover each slot, no route, passing over blocked
 * cells, the direction optimization, the start adjustment and a changed wall.
 */
using System.Linq;
using AStarComponentLibrary.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using Xunit;
using Engine = AStarComponentLibrary.AStarAlgorithm.AStarAlgorithm;

namespace AStarComponentLibrary.Tests
{
    /// <summary>
    /// The route search, from just behind the licence checks: the engine is set up through
    /// InitAStarArrays and each request runs as worker N runs it.
    /// </summary>
    public class SearchTests
    {
        /// <summary>
        /// A 10 x 10 graph with a wall at x = 5 on rows 0 to rows - 1.
        /// </summary>
        internal static IAStarGraph WallGraph(int rows)
        {
            var graph = GraphTests.NewGraph();
            // Sets up the engine's arrays for the 10-wide grid once the new graph exists.
            Engine.InitAStarArrays(10);
            for (var y = 0; y < rows; y++)
                graph.SetCostToPos(50, y * 10, -1, 1);
            return graph;
        }

        internal static Vector3[] Search(TestItem item, int slot = 1)
        {
            // Slot n uses worker n's SetNodes and CycleOnce pair; any number other than 1 or 2
            // takes slot 3.
            switch (slot)
            {
                case 1:
                    Engine.FindPath_SetNodes1(item, item.SetAdjToClosestNode);
                    Engine.FindPath_CycleOnce1(item);
                    break;
                case 2:
                    Engine.FindPath_SetNodes2(item, item.SetAdjToClosestNode);
                    Engine.FindPath_CycleOnce2(item);
                    break;
                default:
                    Engine.FindPath_SetNodes3(item, item.SetAdjToClosestNode);
                    Engine.FindPath_CycleOnce3(item);
                    break;
            }
            return item.SolutionFinal.ToArray();
        }

        internal static TestItem Request(float goalX, float goalZ)
        {
            // Path node (1, 1) is world (10, 10), the first point of a route.
            return new TestItem { PathNodePosition = new Vector3(1, 0, 1), GoalPosition = new Vector3(goalX, 0, goalZ) };
        }

        [Fact]
        public void EachSlot_FindsTheRouteAroundTheWall()
        {
            var graph = WallGraph(8);
            for (var slot = 1; slot <= 3; slot++)
            {
                var item = Request(80, 20);
                var route = Search(item, slot);

                Assert.True(item.SolutionFound);
                Assert.Equal(new Vector3(10, 0, 10), route.First());
                Assert.Equal(new Vector3(80, 0, 20), route.Last());
                // The wall spans rows 0 to 7, so the route must cross x = 50 at row 8 or above.
                Assert.Contains(route, point => point.X == 50 && point.Z >= 80);
                for (var i = 0; i < route.Length; i++)
                {
                    Assert.False(graph.IsNodeBlocked(NodeScale.Large, (int)route[i].X, (int)route[i].Z));
                    if (i > 0)
                        Assert.True(Vector3.Distance(route[i - 1], route[i]) < 15);
                }
            }
        }

        [Fact]
        public void NoRoute_ReportsFalse_UnlessItMayPassOverBlockedAreas()
        {
            // A wall on all 10 rows leaves no way round: the queue stays empty and the callback
            // reports false.
            WallGraph(10);
            var item = Request(80, 20);
            Assert.Empty(Search(item));
            Assert.False(item.SolutionFound);

            var flyer = Request(80, 20);
            flyer.CanPassOverBlockedAreas = true;
            var route = Search(flyer);
            Assert.True(flyer.SolutionFound);
            // A unit that may pass over blocked cells goes through the wall column.
            Assert.Contains(route, point => point.X == 50);
            Assert.Equal(new Vector3(80, 0, 20), route.Last());
        }

        [Fact]
        public void DirectionOptimization_KeepsTurningPoints_EndsAtGoal()
        {
            WallGraph(8);
            var full = Search(Request(80, 20));

            AStarManager.UseDirectionOptimization = true;
            Engine.InitAStarArrays(10);
            var item = Request(80, 20);
            var route = Search(item);

            Assert.True(item.SolutionFound);
            // The optimized route is shorter, yet every point it keeps lies on the full route.
            Assert.True(route.Length < full.Length);
            Assert.Equal(full.First(), route.First());
            Assert.Equal(new Vector3(80, 0, 20), route.Last());
            Assert.All(route, point => Assert.Contains(point, full));
        }

        [Fact]
        public void AdjToClosestNodeNone_MovesTheStartToTheClosestCorner()
        {
            WallGraph(8);
            var item = Request(80, 20);
            item.SetAdjToClosestNode = AdjToClosestNode.None;

            var route = Search(item);

            Assert.True(item.SolutionFound);
            // With None, the route starts at world (20, 20) rather than (10, 10).
            Assert.Equal(new Vector3(20, 0, 20), route.First());
        }

        [Fact]
        public void RemovedWall_IsUsedByTheNextSearch()
        {
            var graph = WallGraph(9);
            // Nine wall rows send the route up to row 9 to get round.
            Assert.Contains(new Vector3(50, 0, 90), Search(Request(80, 10)));

            // Frees cell (5, 1), so the next search passes through it and no longer climbs to row
            // 9.
            graph.RemoveCostAtPos(50, 10, 1);
            var route = Search(Request(80, 10));

            Assert.Contains(new Vector3(50, 0, 10), route);
            Assert.DoesNotContain(route, point => point.Z >= 90);
        }
    }
}
