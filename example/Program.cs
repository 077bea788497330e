/*
 * Exercises the library end to end as a game would: it builds a manager and its graph, writes a
 * wall, a costed cell and one occupant, and prints what the graph's queries report. It then starts
 * the search engines and hands one Unit request to the manager. The request is a Unit, whose
 * positions and flags the engine reads and whose AStarInstanceSearchComplete records the outcome.
 * Update is stepped for five frames before the result is printed and the manager disposed.
 */
using System;
using AStarComponentLibrary.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using ParallelTasksComponent.LocklessQueue;

namespace AStarExample
{
    /// <summary>
    /// Uses the library as a game would: a 10 x 10 grid, 10 world units a node.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The game's unit asking for a route.
        /// </summary>
        private sealed class Unit : IAStarItem
        {
            /// <summary>
            /// Created once per unit and returned by SolutionFinal, so any route the engine queues
            /// stays on this instance for the final printout.
            /// </summary>
            private readonly LocklessQueue<Vector3> _solutionFinal = new LocklessQueue<Vector3>();
            public Vector3 PathNodePosition { get; set; }
            public Vector3 GoalPosition { get; set; }
            public PathNodeType UsePathNodeType { get { return PathNodeType.Ground; } }
            public Boolean CanPassOverBlockedAreas { get { return false; } }
            public LocklessQueue<Vector3> SolutionFinal { get { return _solutionFinal; } }
            public AdjToClosestNode SetAdjToClosestNode { get { return AdjToClosestNode.On; } }
            public IgnoreOccupiedBy IgnoreOccupiedByFlag { get { return IgnoreOccupiedBy.Off; } }
            /// <summary>
            /// Nullable so that null can mean the completion callback never ran, as opposed to
            /// false for no route.
            /// </summary>
            public Boolean? SolutionFound { get; private set; }

            public void AStarInstanceSearchComplete(IAStarItem aStarItem, Boolean solutionFound)
            {
                SolutionFound = solutionFound;
            }
        }

        public static void Main()
        {
            var manager = new AStarManager(null, 10, 10, false);
            // Called by hand because no Game is passed to the constructor.
            manager.CommonInitilization(null);
            var graph = manager.IAStarGraph;
            graph.CreatePathfindingGraph();

            // A wall at x = 5 on rows 0 to 7, and a costly cell.
            for (var y = 0; y < 8; y++)
                graph.SetCostToPos(50, y * 10, -1, 1);
            // World (20, 20) is cell (2, 2) at 10 units a node, so GetNodeCost(2, 2) below reads
            // back 4.
            graph.SetCostToPos(20, 20, 4, 1);

            // Cell (5, 3) lies in the wall rows 0 to 7; cell (5, 9) lies past them.
            Console.WriteLine("IsNodeBlocked(Small, 5, 3): {0}", graph.IsNodeBlocked(NodeScale.Small, 5, 3));
            Console.WriteLine("IsNodeBlocked(Small, 5, 9): {0}", graph.IsNodeBlocked(NodeScale.Small, 5, 9));
            float nodeCost;
            graph.GetNodeCost(2, 2, out nodeCost);
            Console.WriteLine("GetNodeCost(2, 2): {0}", nodeCost);

            var index = new Point(7, 7);
            // The read-back below uses the same index, scale and layer as this write.
            var placed = graph.SetOccupiedByToIndex(ref index, NodeScale.Small, PathNodeType.Ground, "tank");
            object occupiedBy;
            var found = graph.GetOccupiedByAtIndex(ref index, NodeScale.Small, PathNodeType.Ground, out occupiedBy);
            Console.WriteLine("SetOccupiedByToIndex(7, 7): {0}; GetOccupiedByAtIndex: {1} {2}", placed, found, occupiedBy);

            var start = new Vector3(0, 0, 40);
            var goal = new Vector3(90, 0, 40);
            Vector3 newGoal;
            // The halfway point of these two positions lies next to the wall column at world x =
            // 50.
            var goalFound = graph.GetNewGoalNodeAtHalfDistance(ref goal, ref start, out newGoal);
            Console.WriteLine("GetNewGoalNodeAtHalfDistance((90, 0, 40), (0, 0, 40)): {0} {1}", goalFound, newGoal);
            Console.WriteLine("GetPathfindingGraph: {0} nodes", graph.GetPathfindingGraph().Count);

            AStarManager.InitAStarEngines(10);
            var unit = new Unit { PathNodePosition = new Vector3(1, 0, 1), GoalPosition = new Vector3(80, 0, 20) };
            manager.FindPath_Init(unit);
            // Several Update calls with a pause between them give the request time to be dealt out
            // and searched.
            for (var frame = 0; frame < 5; frame++)
            {
                manager.Update(new GameTime());
                System.Threading.Thread.Sleep(20);
            }

            // Null means AStarInstanceSearchComplete was never called.
            if (unit.SolutionFound == null)
                Console.WriteLine("No route came back: the licence check refused the request.");
            else
                Console.WriteLine("Route found: {0}; {1} points: {2}", unit.SolutionFound, unit.SolutionFinal.Count, string.Join(" ", unit.SolutionFinal));

            manager.Dispose();
            Console.WriteLine("Disposed.");
        }
    }
}
