using System;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using ParallelTasksComponent.LocklessQueue;
using Xunit;

// The library keeps its state in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AStarComponentLibrary.Tests
{
    /// <summary>
    /// A game unit asking for a route; records how the search ended.
    /// </summary>
    internal sealed class TestItem : IAStarItem
    {
        private readonly LocklessQueue<Vector3> _solutionFinal = new LocklessQueue<Vector3>();
        public Vector3 PathNodePosition { get; set; }
        public Vector3 GoalPosition { get; set; }
        public PathNodeType UsePathNodeType { get; set; }
        public Boolean CanPassOverBlockedAreas { get; set; }
        public LocklessQueue<Vector3> SolutionFinal { get { return _solutionFinal; } }
        public AdjToClosestNode SetAdjToClosestNode { get; set; }
        public IgnoreOccupiedBy IgnoreOccupiedByFlag { get; set; }
        public Boolean? SolutionFound { get; private set; }

        public TestItem()
        {
            SetAdjToClosestNode = AdjToClosestNode.On;
        }

        public void AStarInstanceSearchComplete(IAStarItem aStarItem, Boolean solutionFound)
        {
            SolutionFound = solutionFound;
        }
    }
}
