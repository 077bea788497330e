/*
 * Declares the graph a game works through. Costs and blocking are written by world position and
 * square size, and occupants are kept per cell and per layer. It also declares lookups for
 * blocking, costs and a fallback goal, and saving, loading and clearing of the blocking data.
 */
using System;
using System.Collections.Generic;
using AStarInterfaces.AStarAlgorithm.Enums;
using AStarInterfaces.AStarAlgorithm.Structs;
using Microsoft.Xna.Framework;

namespace AStarInterfaces.AStarAlgorithm
{
    /// <summary>
    /// The pathfinding graph as a game reaches it through AStarManager.IAStarGraph: terrain costs,
    /// blocking and the units that occupy each node.
    /// </summary>
    public interface IAStarGraph
    {
        int NodeArraySize { get; set; }
        int NodeStride { get; set; }
        void CreatePathfindingGraph();
        List<PathNodeForSaving> GetPathfindingGraph();
        /// <summary>
        /// x and y are world units; as the tests read it back, size 1 sets one cell and size n a
        /// square of 2n - 1 cells a side centred on that cell.
        /// </summary>
        void SetCostToPos(Int32 x, Int32 y, Single cost, Int32 size);
        void RemoveCostAtPos(Int32 inX, Int32 inY, Int32 size);
        Boolean SetOccupiedByToIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, Object occupiedBy);
        Boolean GetOccupantsForRectangle(ref Rectangle searchRectangle, Int32 avoidSceneItem, PathNodeType pathNodeType, ref Object[] occupiants, out Int32 occupiantsFound);
        Boolean GetOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, out Object occupiedBy);
        Boolean RemoveOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType);
        Boolean IsNodeBlocked(NodeScale nodeScale, Int32 x, Int32 y);
        Boolean IsNodeBlockedForCursor(NodeScale nodeScale, Int32 x, Int32 y);
        Boolean IsPathNodeSectionBlocked(Int32 x, Int32 y, Int32 size, BlockedType blockedType);
        Boolean GetNewGoalNodeAtHalfDistance(ref Vector3 oldGoalPosition, ref Vector3 startPosition, out Vector3 newGoalPosition);
        /// <summary>
        /// x and y are cell indices; per the tests, a cell off the grid reads -1.
        /// </summary>
        void GetNodeCost(Int32 x, Int32 y, out Single nodeCost);
        Boolean IsOccupied(Int32 x, Int32 y, PathNodeType pathNodeType);
        Boolean ContainsKey(Int32 x, Int32 y);
        void LoadAStarGraphBlockingData(List<PathNodeForSaving> tmpBlockingData, Int32 pathNodeStride);
        void ClearForLevelReload();
    }
}
