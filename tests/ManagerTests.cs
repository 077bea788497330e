/*
 * Tests AStarManager itself: the licence gate on route requests, how Update deals queued requests
 * to the three workers, Dispose, and a level reload. NewManager repeats the game's set-up by hand.
 * SearchRequests reads the manager's private static queues by reflection, so a test can fill the
 * intake directly.
 */
using System.Collections.Generic;
using System.Reflection;
using AStarComponentLibrary.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm;
using Microsoft.Xna.Framework;
using Xunit;

namespace AStarComponentLibrary.Tests
{
    /// <summary>
    /// The manager as a game drives it: a null Game, so CommonInitilization is called directly.
    /// </summary>
    public class ManagerTests
    {
        private static AStarManager NewManager()
        {
            var manager = new AStarManager(null, 10, 10, false);
            manager.CommonInitilization(null);
            manager.IAStarGraph.CreatePathfindingGraph();
            return manager;
        }

        private static Queue<IAStarItem> SearchRequests(string name)
        {
            // The name must match a private static field of type Queue<IAStarItem>; a wrong name
            // leaves field null, and the next line throws.
            var field = typeof(AStarManager).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
            return (Queue<IAStarItem>)field.GetValue(null);
        }

        [Fact]
        public void LicenceCheckStaysInForce_RequestNeverCompletes()
        {
            var manager = NewManager();
            AStarManager.InitAStarEngines(10);
            var item = SearchTests.Request(80, 20);

            manager.FindPath_Init(item);
            for (var frame = 0; frame < 6; frame++)
            {
                manager.Update(new GameTime());
                // The workers are pumped and awaited each frame, so any search the manager had
                // accepted would finish within the loop.
                AStarManager.PumpUpdateThreads();
                AStarManager.WaitForThreadsToFinishCurrentFrame();
            }

            // Null means the completion callback never ran, and the empty queue means no route was
            // queued.
            Assert.Null(item.SolutionFound);
            Assert.True(item.SolutionFinal.IsEmpty);
        }

        [Fact]
        public void Update_DealsRequestsToWorkers1231_SkippingNulls()
        {
            var manager = NewManager();
            var requests = new[] { new TestItem(), new TestItem(), new TestItem(), new TestItem() };
            // Just behind FindPath_Init's licence check.
            var intake = SearchRequests("_searchRequests");
            intake.Enqueue(requests[0]);
            intake.Enqueue(null);
            intake.Enqueue(requests[1]);
            intake.Enqueue(requests[2]);
            intake.Enqueue(requests[3]);

            // Requests go to workers 1, 2 and 3 in turn, and the null is dropped without taking a
            // turn: r0 goes to 1, r1 to 2, r2 to 3, and r3 back to 1.
            manager.Update(new GameTime());

            Assert.Empty(intake);
            Assert.Equal(new IAStarItem[] { requests[0], requests[3] }, SearchRequests("_searchRequests1"));
            Assert.Equal(new IAStarItem[] { requests[1] }, SearchRequests("_searchRequests2"));
            Assert.Equal(new IAStarItem[] { requests[2] }, SearchRequests("_searchRequests3"));
        }

        [Fact]
        public void Dispose_AfterCommonInitilization_AndOfLinkedTiles_Returns()
        {
            var manager = NewManager();

            Assert.Null(Record.Exception(() => manager.Dispose()));

            // The engine's Dispose disposes tiles so; each lists its neighbours, which list it back.
            var tile = new AStarNode2D();
            var neighbour = new AStarNode2D();
            tile.Neighbors.Add(neighbour);
            neighbour.Neighbors.Add(tile);

            // Both lists end empty: the disposed tile clears its own list and leaves its
            // neighbour's.
            tile.Dispose(true);

            Assert.Empty(tile.Neighbors);
            Assert.Empty(neighbour.Neighbors);
        }

        [Fact]
        public void ClearForLevelReload_EmptiesTheGraph_NextSearchGoesStraight()
        {
            var manager = NewManager();
            SearchTests.WallGraph(8);
            // With the wall on rows 0 to 7, reaching (80, 10) from (10, 10) needs a detour to row
            // 8 or above.
            Assert.Contains(SearchTests.Search(SearchTests.Request(80, 10)), point => point.Z >= 80);

            manager.ClearForLevelReload();
            var route = SearchTests.Search(SearchTests.Request(80, 10));

            Assert.True(AStarGraph.IsGraphEmpty);
            // After the reload no wall remains, so the route runs straight along z = 10: x = 10 to
            // 80 is 8 points.
            Assert.Equal(8, route.Length);
            Assert.All(route, point => Assert.Equal(10, point.Z));
        }
    }
}
