using System;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using ParallelTasksComponent.LocklessQueue;

namespace AStarInterfaces.AStarAlgorithm
{
    /// <summary>
    /// A route request, implemented by the game's unit: the library reads where it stands and
    /// where it goes, queues the route on SolutionFinal and calls AStarInstanceSearchComplete.
    /// </summary>
    public interface IAStarItem
    {
        /// <summary>
        /// The unit's tile, in path-node units (X and Z).
        /// </summary>
        Vector3 PathNodePosition { get; }

        /// <summary>
        /// The goal, in world units (X and Z).
        /// </summary>
        Vector3 GoalPosition { get; }

        /// <summary>
        /// The layer the unit moves in.
        /// </summary>
        PathNodeType UsePathNodeType { get; }

        /// <summary>
        /// True when the unit may cross blocked nodes.
        /// </summary>
        Boolean CanPassOverBlockedAreas { get; }

        /// <summary>
        /// Receives the route, in world units, from start to goal.
        /// </summary>
        LocklessQueue<Vector3> SolutionFinal { get; }

        /// <summary>
        /// Whether start and goal are moved to their closest free corner node.
        /// </summary>
        AdjToClosestNode SetAdjToClosestNode { get; }

        /// <summary>
        /// Whether the search ignores the units that occupy path nodes.
        /// </summary>
        IgnoreOccupiedBy IgnoreOccupiedByFlag { get; }

        /// <summary>
        /// Called when the search ends: true with the route queued, false when no route exists.
        /// </summary>
        void AStarInstanceSearchComplete(IAStarItem aStarItem, Boolean solutionFound);
    }
}
