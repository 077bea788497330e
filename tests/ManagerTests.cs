using AStarComponentLibrary.AStarAlgorithm;
using Microsoft.Xna.Framework;
using Xunit;

namespace AStarComponentLibrary.Tests
{
    public class ManagerTests
    {
        [Fact]
        public void LicenceCheckStaysInForce_RequestNeverCompletes()
        {
            var manager = new AStarManager(null, 10, 10, false);
            manager.CommonInitilization(null);
            manager.IAStarGraph.CreatePathfindingGraph();
            AStarManager.InitAStarEngines(10);
            var item = new TestItem { PathNodePosition = new Vector3(1, 0, 1), GoalPosition = new Vector3(80, 0, 20) };

            manager.FindPath_Init(item);
            for (var frame = 0; frame < 6; frame++)
            {
                manager.Update(new GameTime());
                AStarManager.PumpUpdateThreads();
                AStarManager.WaitForThreadsToFinishCurrentFrame();
            }

            Assert.Null(item.SolutionFound);
            Assert.True(item.SolutionFinal.IsEmpty);
            manager.Dispose();
        }
    }
}
