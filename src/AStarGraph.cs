using System;
using System.Collections.Generic;
using System.Diagnostics;
using AStarInterfaces;
using Microsoft.Xna.Framework;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using AStarInterfaces.AStarAlgorithm.Structs;

namespace AStarComponentLibrary.AStarAlgorithm
{
    /// <summary>
    /// The A* Algorithm, which was used for Slavic Warfare.
    /// </summary>
    public class AStarGraph : IAStarGraph
    {
        /// <summary>
        /// holds nodeStride
        /// </summary>
        private static Int32 _nodeStride;
        
        /// <summary>
        /// holds the NodeArraySize
        /// </summary>
        private static Int32 _nodeArraySize;

        /// <summary>
        /// Holds the Graph reference
        /// </summary>
        private static Graph _graph;

        /// <summary>
        /// Array of possible node goals, which have similar distances
        /// </summary>
        private static readonly List<Vector2> PossibleGoals;
        
        /// <summary>
        /// Holds the random class method
        /// </summary>
        private static readonly Random RndGenerator;
        
        /// <summary>
        /// Transformate and creates a new goal node based to it's neighbours
        /// </summary>
        private static readonly List<Vector2> GoalNodeTransformations;
        
        /// <summary>
        /// Checks if Graph Array is null or empty.
        /// </summary>
        public static Boolean IsGraphNullOrEmpty
        {
            get { return _graph == null || _graph.Count == 0; }
        }

        /// <summary>
        /// Checks if Graph Array is null.
        /// </summary>
        public static Boolean IsGraphNull
        {
            get { return _graph == null; }
        }

        /// <summary>
        /// Checks if Graph Array is empty.
        /// </summary>
        public static Boolean IsGraphEmpty
        {
            // This throws NullReferenceException when no graph has been created.
            // IsGraphNullOrEmpty avoids that.
            get { return _graph.Count == 0; }
        }

        /// <summary>
        /// Gets or sets the node stride.
        /// </summary>
        /// <value>The node stride.</value>
        public static Int32 NodeStride
        {
            get { return _nodeStride; }
            set { _nodeStride = value; }
        }

        /// <summary>
        /// Gets or sets the size of the node array.
        /// </summary>
        /// <value>The size of the node array.</value>
        public static Int32 NodeArraySize
        {
            get { return _nodeArraySize; }
            set { _nodeArraySize = value; }
        }

        /// <summary>
        /// Initializes the <see cref="AStarGraph"/> class.
        /// </summary>
        static AStarGraph()
        {
            PossibleGoals = new List<Vector2>();
            RndGenerator = new Random();
            GoalNodeTransformations = new List<Vector2>(50);
            PopulateGoalNodesTransformationArray();
        }

        /// <summary>
        /// Creates Pathfinding Graph.
        /// </summary>
        public void CreatePathfindingGraph()
        {
            // The graph is sized from NodeArraySize, so that property must be set first. Calling
            // this again replaces the graph and discards all costs and occupants.
            if (_nodeArraySize <= 0)
                throw new InvalidOperationException("Graph can ONLY be created when the NodeArraySize Property is set larger than zero.");

            _graph = new Graph(_nodeArraySize);
        }

        /// <summary>
        /// Gets a List of Pathfinding Nodes.
        /// NOTE: This can NOT contain units OccupiedBy because their structures take up 6 bytes. In other words IT CANNOT BE SERIALIZED IF IT CONTAINS UNITS!
        /// </summary>
        /// <returns>
        /// System.Collections.Generic.List{PathNodeForSaving} if successful; 'null' when failure.
        /// </returns>
        /// <exception cref="System.InvalidOperationException">Internal 'Graph' array is NULL.</exception>
        /// <seealso cref="PathNodeForSaving" />
        /// <seealso cref="List{PathNodeForSaving}" />
        public static List<PathNodeForSaving> GetPathfindingGraph()
        {
            if (_graph == null)
                throw new InvalidOperationException("Internal 'Graph' array is NULL.");

            var tmpBlockingData = new List<PathNodeForSaving>();
            // PathNodeForSaving is copied into the list by value on each Add, so reusing the one
            // local variable for every entry is sound. Occupants are never copied, so units are
            // not saved.
            var tmpSavedNode = new PathNodeForSaving();
            foreach (var pair in _graph)
            {
                tmpSavedNode.X = pair.Value.x;
                tmpSavedNode.Y = pair.Value.y;
                tmpSavedNode.Cost = pair.Value.cost;
                tmpBlockingData.Add(tmpSavedNode);
            }
            return tmpBlockingData;
        }
        #region interface implementations
        int IAStarGraph.NodeArraySize
        {
            get { return NodeArraySize; }
            set { NodeArraySize = value; }
        }
        
        int IAStarGraph.NodeStride
        {
            get { return NodeStride; }
            set { NodeStride = value; }
        }
        
        List<PathNodeForSaving> IAStarGraph.GetPathfindingGraph()
        {
            return AStarGraph.GetPathfindingGraph();
        }

        void IAStarGraph.SetCostToPos(Int32 x, Int32 y, Single cost, Int32 size)
        {
            AStarGraph.SetCostToPos(x, y, cost, size);
        }

        void IAStarGraph.RemoveCostAtPos(Int32 inX, Int32 inY, Int32 size)
        {
            AStarGraph.RemoveCostAtPos(inX, inY, size);
        }

        Boolean IAStarGraph.SetOccupiedByToIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, Object occupiedBy)
        {
            return AStarGraph.SetOccupiedByToIndex(ref index, nodeScale, pathNodeType, occupiedBy);
        }

        Boolean IAStarGraph.GetOccupantsForRectangle(ref Rectangle searchRectangle, Int32 avoidSceneItem, PathNodeType pathNodeType, ref Object[] occupiants, out Int32 occupiantsFound)
        {
            return AStarGraph.GetOccupantsForRectangle(ref searchRectangle, avoidSceneItem, pathNodeType, ref occupiants, out occupiantsFound);
        }

        Boolean IAStarGraph.GetOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, out Object occupiedBy)
        {
            return AStarGraph.GetOccupiedByAtIndex(ref index, nodeScale, pathNodeType, out occupiedBy);
        }

        Boolean IAStarGraph.RemoveOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType)
        {
            return AStarGraph.RemoveOccupiedByAtIndex(ref index, nodeScale, pathNodeType);
        }

        Boolean IAStarGraph.IsNodeBlocked(NodeScale nodeScale, Int32 x, Int32 y)
        {
            return AStarGraph.IsNodeBlocked(nodeScale, x, y);
        }

        Boolean IAStarGraph.IsNodeBlockedForCursor(NodeScale nodeScale, Int32 x, Int32 y)
        {
            return AStarGraph.IsNodeBlockedForCursor(nodeScale, x, y);
        }

        Boolean IAStarGraph.IsPathNodeSectionBlocked(Int32 x, Int32 y, Int32 size, BlockedType blockedType)
        {
            return AStarGraph.IsPathNodeSectionBlocked(x, y, size, blockedType);
        }

        Boolean IAStarGraph.GetNewGoalNodeAtHalfDistance(ref Vector3 oldGoalPosition, ref Vector3 startPosition, out Vector3 newGoalPosition)
        {
            return AStarGraph.GetNewGoalNodeAtHalfDistance(ref oldGoalPosition, ref startPosition, out newGoalPosition);
        }

        void IAStarGraph.GetNodeCost(Int32 x, Int32 y, out Single nodeCost)
        {
            AStarGraph.GetNodeCost(x, y, out nodeCost);
        }

        Boolean IAStarGraph.IsOccupied(Int32 x, Int32 y, PathNodeType pathNodeType)
        {
            return AStarGraph.IsOccupied(x, y, pathNodeType);
        }

        Boolean IAStarGraph.ContainsKey(Int32 x, Int32 y)
        {
            return AStarGraph.ContainsKey(x, y);
        }

        void IAStarGraph.LoadAStarGraphBlockingData(List<PathNodeForSaving> tmpBlockingData, Int32 pathNodeStride)
        {
            AStarGraph.LoadAStarGraphBlockingData(tmpBlockingData, pathNodeStride);
        }

        void IAStarGraph.ClearForLevelReload()
        {
            AStarGraph.ClearForLevelReload();
        }
        #endregion

        #region Graph Accessors

        #region Values set by Map Editor or by a scenario

        /// <summary>
        /// Sets the cost to position. This method requires that you at least add an node at the index (x,y) in the graph, which has NO cost.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="cost">The cost.</param>
        /// <param name="size">The size.</param>
        public static void SetCostToPos(Int32 x, Int32 y, Single cost, Int32 size)
        {
            if (_graph == null) return;

            // Incoming coordinates are world units. Dividing by NodeStride turns them into grid
            // cells, so with stride 16 a world x of 40 becomes cell 2. A NodeStride of zero throws
            // DivideByZeroException.
            x /= NodeStride;
            y /= NodeStride;

            if (size < 1)
                size = 1;

            if (size > 1)
            {
                // we have a sample size so calculate those aswell
                for (var i = -1 * (size - 1); i != size; i++)
                {
                    for (var j = -1 * (size - 1); j != size; j++)
                    {
                        // Cells are keyed row-major as x + y * NodeArraySize, so with
                        // NodeArraySize 100 the cell (3,2) has key 203. With size 2 the loop runs
                        // i and j from -1 to 1, covering a 3x3 block centred on the cell.
                        var key = (x + i) + ((y + j) * NodeArraySize);
                        AddOrUpdatePathNode(x + i, y + j, cost, key);
                    }
                }
            }
            else
            {
                var key = x + (y * NodeArraySize);
                AddOrUpdatePathNode(x, y, cost, key);
            }
            // Any cost change, here or in RemoveCostAtPos, raises this flag on AStarAlgorithm, so
            // the neighbour lists are flagged for a rebuild. Occupants do not raise it.
            AStarAlgorithm.UpdateNeighborsLists = true;
        }

        /// <summary>
        /// Removes the cost at position.
        /// </summary>
        /// <param name="inX">The in x.</param>
        /// <param name="inY">The in y.</param>
        /// <param name="size">The size.</param>
        public static void RemoveCostAtPos(Int32 inX, Int32 inY, Int32 size)
        {
            if (_graph == null) return;

            // Unlike SetCostToPos, a size below 1 is not clamped here. Any size of 1 or less takes
            // the single-cell branch.
            var x = inX / NodeStride;
            var y = inY / NodeStride;

            if (size > 1)
            {
                // This covers the same (2*size-1) square that SetCostToPos fills, so one call with
                // the same size removes what the other added.
                for (var i = -1 * (size - 1); i != size; i++)
                {
                    for (var j = -1 * (size - 1); j != size; j++)
                    {
                        var key = (x + i) + ((y + j) * NodeArraySize);
                        if (_graph.ContainsKey(key))
                            _graph.Remove(key);
                    }
                }
            }
            else
            {
                var key = x + (y * NodeArraySize);
                if (_graph.ContainsKey(key))
                    _graph.Remove(key);
            }
            AStarAlgorithm.UpdateNeighborsLists = true;
        }

        #endregion

        #region Real-Time commands (like stopping a Unit on a blocked square).

        /// <summary>
        /// Sets the occupied by node index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="nodeScale">The NodeScale.</param>
        /// <param name="pathNodeType">The type of path node, which related to blocktype.</param>
        /// <param name="occupiedBy">The unit which is occupied by pointer.</param>
        public static Boolean SetOccupiedByToIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, Object occupiedBy)
        {
            if (_graph == null) return false;
            try
            {
                var x = index.X;
                var y = index.Y;

                // if we are using large scale then divide the incoming x and y by the nodeStride, 
                // which is basically the same as placing a unit on the map. 
                if (nodeScale == NodeScale.Large)
                {
                    x /= NodeStride;
                    y /= NodeStride;
                }
                else// Small scale, just check if we are within the ranges
                {
                    // x or y equal to NodeArraySize is refused, since its key would land on the
                    // next row or beyond the grid.
                    if (x < 0 || x > NodeArraySize - 1 || y < 0 || y > NodeArraySize - 1)
                        return false;
                }

                // The occupant is stored on a grid node even if that node has no cost. A node
                // created this way gets cost 0, so it is not blocked.
                var key = (x) + ((y) * NodeArraySize);

                // test if we already have it in the array
                var success = _graph.ContainsKey(key);
                if (success)
                {
                    // we are successful so adjust it
                    PathNode tmpNode;
                    // PathNode is read as a value copy. Without writing it back through
                    // _graph[key], the new occupant would be lost.
                    _graph.TryGetValue(key, out tmpNode);
                    
                    // fast assignment check
                    tmpNode.x = x;
                    tmpNode.y = y;
                    
                    // if we have a ground type then
                    if (pathNodeType == PathNodeType.Ground)
                        tmpNode.OccupiedByGround = occupiedBy;
                    else
                        tmpNode.OccupiedByAir = occupiedBy;

                    // Only the occupant for the given layer is overwritten. Ground and air are
                    // held separately, so one ground unit and one air unit can share a cell.
                    _graph[key] = tmpNode;// Replace the old PathNode entry with the new node info
                    
                    return true;
                }
                   
                // not successful, the point doesn't exists yet so add it to the array
                var newNode = new PathNode { x = x, y = y, cost = 0 };
                
                // if we have a ground type then
                if (pathNodeType == PathNodeType.Ground)
                    newNode.OccupiedByGround = occupiedBy;
                else
                    newNode.OccupiedByAir = occupiedBy;

                _graph.Add(key, newNode);// Add the new PathNode entry to the graph
                
                return true;
            }
            catch
            {
                // Any exception, such as a zero NodeStride, becomes a false return rather than
                // reaching the caller.
                return false;
            }
        }

        /// <summary>
        /// Returns occupants for a specific rectangle.
        /// </summary>
        /// <param name="searchRectangle">The search rectangle.</param>
        /// <param name="avoidSceneItem">The scene item to avoid.</param>
        /// <param name="pathNodeType">The type of path node, which related to blocktype.</param>
        /// <param name="occupiants">The occupants found.</param>
        /// <param name="occupiantsFound">The number of occupants found.</param>
        public static Boolean GetOccupantsForRectangle(ref Rectangle searchRectangle, Int32 avoidSceneItem, 
                                PathNodeType pathNodeType, ref Object[] occupiants, out Int32 occupiantsFound)
        {
            if (_graph == null)
            {
                occupiantsFound = 0;
                return false;
            }
            // The rectangle is in world units. Its edges are divided by NodeStride, so a rectangle
            // at X 32, width 48, with stride 16 scans cells 2 to 4, with the end cell excluded.
            var topLeft = new Point(searchRectangle.X, searchRectangle.Y);// Not sure why, but the X axis is not inline

            var startX = topLeft.X / NodeStride;
            var endX = (topLeft.X + searchRectangle.Width) / NodeStride;
            
            var startY = topLeft.Y / NodeStride;
            var endY = (topLeft.Y + searchRectangle.Height) / NodeStride;

            occupiantsFound = 0;
            
            // The end cell is excluded by the < test, so any part of the rectangle that falls in a
            // partial cell at the far edge is not scanned.
            for (var i = startX; i < endX; i++)
            {
                for (var j = startY; j < endY; j++)
                {
                    // Negative cells are skipped, but cells past NodeArraySize are not. Those
                    // produce keys that wrap to other rows.
                    if (i < 0 || j < 0) continue;//index is outside the boundaries
                    var key = i + (j * NodeArraySize);
                    object occu = null;
                    PathNode tmpNode;
                    // there is a node, so check if occupied
                    if (!_graph.TryGetValue(key, out tmpNode)) continue;

                    if (pathNodeType == PathNodeType.Ground)
                        occu = tmpNode.OccupiedByGround;
                    else
                    {
                        if (tmpNode.OccupiedByAir != null)
                            occu = tmpNode.OccupiedByAir;
                    }
                    if (occu == null) continue;

                    occupiantsFound++;

                    // we can resize ONLY when we are below the set array size
                    if (occupiants.Length < occupiantsFound)
                        Array.Resize(ref occupiants, occupiantsFound);
                    occupiants[occupiantsFound - 1] = occu;
                }
            }
            // The result is true only when at least one occupant was found. A missing graph, an
            // empty rectangle or a zero size all give false with a count of 0.
            return (occupiantsFound != 0);
        }

        /// <summary>
        /// Gets the occupant of a location in the graph.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="nodeScale">The NodeScale.</param>
        /// <param name="pathNodeType">The type of path node, which related to blocktype.</param>
        /// <param name="occupiedBy">The occupied by.</param>
        /// <returns></returns>
        public static Boolean GetOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType, out Object occupiedBy)
        {
            if (_graph == null)
            {
                occupiedBy = null;
                return false;
            }
            try
            {
                occupiedBy = null;
                
                var x = index.X;
                var y = index.Y;

                // if we are using large scale then divide the incoming x and y by the nodeStride, 
                // which is basically the same as placing a unit on the map. 
                if (nodeScale == NodeScale.Large)
                {
                    x /= NodeStride;
                    y /= NodeStride;
                }
                else// Small scale, just check if we are within the ranges
                {
                    if (x < 0 || x > NodeArraySize - 1 || y < 0 || y > NodeArraySize - 1)
                        return false;
                }

                var key = x + (y * NodeArraySize);
                var success = false;

                // test if we already have it in the array
                PathNode tmpNode;
                var keyExists = _graph.TryGetValue(key, out tmpNode);
                if (keyExists)
                {
                    // A true return means an occupant is present on the requested layer. A node
                    // that exists with no occupant on that layer returns false.
                    occupiedBy = pathNodeType == PathNodeType.Ground ? tmpNode.OccupiedByGround : tmpNode.OccupiedByAir;
                    success = (occupiedBy != null);
                }
                return success;
            }
            catch (Exception e)
            {
                // The inner exception's message is preferred when there is one.
                Debug.WriteLine("Method Error in GetOccupiedByAtIndex: {0}", e.InnerException != null ? e.InnerException.Message : e.Message);
                occupiedBy = null;
                return false;
            }
        }

        /// <summary>
        /// Removes the OccupiedBy value, but subsequently clears InUseBy overwriting it's cost to the defualt non-placable and removes the entry.
        /// But will only do it when no other unit is in the path node, meaning the cost is set as unblocked or is greater than zero.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="nodeScale">The NodeScale.</param>
        /// <param name="pathNodeType">Type of the path node, which related to blocktype.</param>
        public static Boolean RemoveOccupiedByAtIndex(ref Point index, NodeScale nodeScale, PathNodeType pathNodeType)
        {
            if (_graph == null) return false;

            var x = index.X;
            var y = index.Y;

            // if we are using large scale then divide the incoming x and y by the nodeStride, 
            // which is basically the same as placing a unit on the map. 
            if (nodeScale == NodeScale.Large)
            {
                x /= NodeStride;
                y /= NodeStride;
            }
            else// Small scale, just check if we are within the ranges
            {
                if (x < 0 || x > NodeArraySize - 1 || y < 0 || y > NodeArraySize - 1)
                    return false;
            }

            var key = x + (y * NodeArraySize);

            // test if we already have it in the array
            PathNode tmpNode;
            var keyExists = _graph.TryGetValue(key, out tmpNode);
            if (keyExists)
            {
                // If the key exists then  remove any units found in in the specified PathNodeType
                if (pathNodeType == PathNodeType.Ground)
                    tmpNode.OccupiedByGround = null;// remove the ground
                else
                    tmpNode.OccupiedByAir = null;// remove the air
                
                // We don't reset the cost if we have occupied water or something

                // is there any cost somewhere, if so, leave the cost node
                var keepNode = ((tmpNode.OccupiedByAir != null) || (tmpNode.OccupiedByGround != null) || IsNodeBlocked(NodeScale.Small, x, y) || (tmpNode.cost > 0));

                if (!keepNode)
                {
                    // remove the node from the array
                    _graph.Remove(key);
                    // True is returned only when the node itself was removed. Clearing an occupant
                    // while the node is kept returns false, as does a missing node.
                    return true;
                }
                // keep the node, but assign it back
                _graph[key] = tmpNode;
            }
            return false;
        }

        /// <summary>
        /// Determines whether the node is blocked at the specified x and y coordinates.
        /// </summary>
        /// <param name="nodeScale">The NodeScale.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns></returns>
        public static Boolean IsNodeBlocked(NodeScale nodeScale, Int32 x, Int32 y)
        {
            if (_graph == null) return false;

            if (nodeScale == NodeScale.Large)
            {
                x /= NodeStride;
                y /= NodeStride;
            }

            // Unlike the Small path in the occupant methods, no range check is made. Out-of-range
            // cells may alias other rows, and absent keys count as unblocked.
            var key = x + (y * NodeArraySize);
            var success = _graph.ContainsKey(key);
            if (!success) return false;

            var cost = _graph[key].cost;
            // test if the returned cost is -1 or -2
            return ((cost == -1) ||(cost == -2));
        }

        /// <summary>
        /// Similar to IsNodeBlocked in that it also checks if the node is blocked, but it only returns true if the cost is -1.
        /// This is to allow unit placement on shallow water, mountain tops etc
        /// </summary>
        /// <param name="nodeScale">The NodeScale.</param>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <returns>True when the cursor is blocked, false when allowed to placed the unit there.</returns>
        public static Boolean IsNodeBlockedForCursor(NodeScale nodeScale, Int32 x, Int32 y)
        {
            if (_graph == null) return false;

            if (nodeScale == NodeScale.Large)
            {
                x /= NodeStride;
                y /= NodeStride;
            }

            var key = x + (y * NodeArraySize);
            var success = _graph.ContainsKey(key);
            // test if the returned cost if it is -1
            // this allows us to place units, 
            // but will block the cursor on square which is unpathable, but we can place on, like the top of a mountain.
            return (success && ((_graph[key].cost == -1)));
        }

        /// <summary>
        /// Determines whether [is path node section blocked] [the specified y or x direction].
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="size">The size.</param>
        /// <param name="blockedType">Type of the blocked used to determine if a node is marked as shrub or solid</param>
        /// <returns>
        /// 	<c>true</c> if [is path node section blocked] [the specified X]; otherwise, <c>false</c>.
        /// </returns>
        public static Boolean IsPathNodeSectionBlocked(Int32 x, Int32 y, Int32 size, BlockedType blockedType)
        {
            if (_graph == null) return false;
           
            x /= AStarGraph.NodeStride;
            y /= AStarGraph.NodeStride;

            float nodeCost;
            if (size > 1)
            {
                // This scans the same (2*size-1) square that SetCostToPos fills. With size 3 that
                // is offsets -2..2, a 5x5 block centred on the cell.
                for (var i = -1 * (size - 1); i != size; i++)
                {
                    for (var j = -1 * (size - 1); j != size; j++)
                    {
                        var key = (x + i) + ((y + j) * NodeArraySize);
                        if (!_graph.ContainsKey(key)) continue;
                        nodeCost = _graph[key].cost;
                        if (blockedType == BlockedType.Solid)
                        {
                            // Check if the node is solid blocked is any way
                            if ((nodeCost == -2) || (nodeCost == -1))
                                return true;
                        }
                        else// ok this is shrub, so check if the node is shrub
                        {
                            // For non-solid types, the enum's integer value is compared directly
                            // with the cell cost. The BlockedType values must match the cost codes
                            // stored in the graph.
                            if (nodeCost == (Int32)blockedType)
                                return true;
                        }
                    }
                }
            }
            else
            {
                var key = x + (y * NodeArraySize);
                if (_graph.ContainsKey(key))
                {
                    nodeCost = _graph[key].cost;
                    if (blockedType == BlockedType.Solid)
                    {
                        // Check if the node is solid blocked is any way
                        if ((nodeCost == -2) || (nodeCost == -1))
                            return true;
                    }
                    else// this is a shrub blocktype
                    {
                        // ok this is shrub, so check if the node is shrub
                        if (nodeCost == (Int32)blockedType)
                            return true;
                    }
                }                
            }
            

            return false;
        }

        /// <summary>
        /// Gets the new goal node at half distance.
        /// </summary>
        /// <param name="oldGoalPosition">The oldGoalPosition position.</param>
        /// <param name="startPosition">The start position.</param>
        /// <param name="newGoalPosition">New goal position.</param>
        public static Boolean GetNewGoalNodeAtHalfDistance(ref Vector3 oldGoalPosition, ref Vector3 startPosition, out Vector3 newGoalPosition)
        {
            // Find new midpoint for blocked new goal, 
            // do this on the axis x-z only as we don't want to be climbing mountains
            Vector3.Subtract(ref oldGoalPosition, ref startPosition, out newGoalPosition);

            // Normalization is not needed when we divide by a non zero float,
            // we can just use the Vector3.Divide function.
            Vector3.Divide(ref newGoalPosition, 2, out newGoalPosition);

            // Add the vector components to the start position,
            // to retrieve the actual new world position.
            Vector3.Add(ref newGoalPosition, ref startPosition, out newGoalPosition);

            // if the node is already unblocked then exit
            if (!IsNodeBlocked(NodeScale.Large, (int)newGoalPosition.X, (int)newGoalPosition.Z))
                return true;

            // The node was blocked, so let's get a list of all the unblocked neighbors
            // the next command is an overload method-call, which will get a random priority node
            // from from a select group
            return FindPossibleNeighborNode(ref newGoalPosition, out newGoalPosition);
        }

        /// <summary>
        /// Finds the unblocked neighbor nodes.
        /// </summary>
        /// <param name="blockedPosition">The blocked position.</param>
        /// <param name="neighborNode">The neighbor node.</param>
        /// <returns></returns>
        private static Boolean FindPossibleNeighborNode(ref Vector3 blockedPosition, out Vector3 neighborNode)
        {
            // Temporarily assign the publicly accessible array to a local value, 
            // so operations here can carry on faster.
            var goalNodeTransformations = GoalNodeTransformations;

            // Clear any possible neighbors still listed in our array.
            PossibleGoals.Clear();
            // The output is preassigned because C# requires an out value on every path, including
            // the false return.
            neighborNode = blockedPosition;

            // Now remember to divide any values used to acces the Graph millions will be wasted.
            var tmpBlockedPos = new Vector2 { X = (int)blockedPosition.X / NodeStride, Y = (int)blockedPosition.Z / NodeStride };

            
            //  We exclude the 0,0 index, because it's already tested early on, 
            // as we are just after a similar path from the returned node the function is called with.
            // Only the direct neighbors are tested.
            Vector2 tmpNewPos;
            // Indices 1 through 8 of the table are the ring at distance one. Index 0 is the
            // blocked cell itself, and indices 9 and up are the outer rings, which are never read
            // here.
            for (var i = 1; i < 9; i++)
            {
                var goalTransformations = goalNodeTransformations[i];
                Vector2.Add(ref tmpBlockedPos, ref goalTransformations, out tmpNewPos);
                var nodeBlocked = IsNodeBlocked(NodeScale.Small, (int)tmpNewPos.X, (int)tmpNewPos.Y);
                if (!nodeBlocked)
                {
                    PossibleGoals.Add(tmpNewPos);
                }
            }

            // if we didn't find any possible goals then quit
            if (PossibleGoals.Count <= 0) return false;

            // what we are doing is just randomly selecting a neighbor node, 
            // it serves no other purpose, just to expand the number of possible locations
            var rndNum = RndGenerator.Next(PossibleGoals.Count);

            // this is the new neighbornode, which will be different from the node we were assigned
            tmpNewPos = PossibleGoals[rndNum];

            // multiply by the node stride to restore the correct unit size sample
            neighborNode.X = tmpNewPos.X * AStarGraph.NodeStride;
            neighborNode.Y = 0;
            neighborNode.Z = tmpNewPos.Y * AStarGraph.NodeStride;
            return true;
        }

        /// <summary>
        /// Gets the node cost.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="nodeCost">The node cost.</param>
        /// <returns></returns>
        public static void GetNodeCost(Int32 x, Int32 y, out Single nodeCost)
        {
            if (_graph == null)
            {
                nodeCost = 0;
                return;
            }

            nodeCost = 0;
            // Out-of-range coordinates report -1 without a lookup, since their key would alias a
            // cell of another row.
            if (x < 0 || x > NodeArraySize - 1)
                nodeCost = -1;

            if (y < 0 || y > NodeArraySize - 1)
                nodeCost = -1;

            if (nodeCost < 0) return;

            var key = x + (y * NodeArraySize);
            var success = _graph.ContainsKey(key);
            // Absent cells report cost 0, or -1 when out of range, so an empty grid treats every
            // in-range cell as free.
            if (!success) return;
            
            nodeCost = _graph[key].cost;
        }

        /// <summary>
        /// Determines whether [path node section is occupied] [the specified gridX].
        /// </summary>
        /// <param name="x">The gridX.</param>
        /// <param name="y">The gridY.</param>
        /// <param name="pathNodeType">The type of path node, which related to blocktype.</param>
        /// <returns></returns>
        public static Boolean IsOccupied(Int32 x, Int32 y, PathNodeType pathNodeType)
        {
            if (_graph == null) return false;

            // Unlike most accessors, x and y are used as grid cells here with no NodeStride
            // division.
            var key = x + (y * NodeArraySize);
            Object occupiedBy = null;
            var success = _graph.ContainsKey(key);
            if (success)
                occupiedBy = pathNodeType == PathNodeType.Ground ? _graph[key].OccupiedByGround : _graph[key].OccupiedByAir;

            return (occupiedBy != null);
        }
        #endregion

        #endregion

        /// <summary>
        /// Contains the specified grid X.
        /// </summary>
        /// <param name="x">The gridX.</param>
        /// <param name="y">The gridY.</param>
        /// <returns></returns>
        public static Boolean ContainsKey(Int32 x, Int32 y)
        {
            if (_graph == null) return false;

            // Now remember to divide any values used to acces the Graph millions will be wasted.
            x /= NodeStride;
            y /= NodeStride;

            var key = x + (y * NodeArraySize);
            return _graph.ContainsKey(key);
        }

        /// <summary>
        /// Adds the or update path node to the list of nodes.
        /// </summary>
        /// <param name="x">The x.</param>
        /// <param name="y">The y.</param>
        /// <param name="cost">The cost.</param>
        /// <param name="key">The key.</param>
        private static void AddOrUpdatePathNode(Int32 x, Int32 y, Single cost, Int32 key)
        {
            if (_graph == null) return;

            // test if we already have it in the array
            var success = _graph.ContainsKey(key);
            if (success)
            {
                PathNode tmpNode;
                _graph.TryGetValue(key, out tmpNode);
                // just assign the data
                tmpNode.x = x;
                tmpNode.y = y;
                tmpNode.cost = cost;
                _graph[key] = tmpNode;
                return;
            }

            // not successful, the point doesn't exists yet so add it to the array
            var newNode = new PathNode {x = x, y = y, cost = cost};
            _graph.Add(key, newNode);
        }

        /// <summary>
        /// Populates the goal nodes transformation array, so as to easily 
        /// transform units positions in the pathfinding grid
        /// </summary>
        private static void PopulateGoalNodesTransformationArray()
        {
            // The order matters: index 0 is the origin, 1 to 8 are the eight neighbours, 9 to 24
            // the ring at distance two, and 25 to 48 the ring at distance three.
            // FindPossibleNeighborNode relies on entries 1 to 8 being the direct ring.
            var transNums = new[]{
                new Vector2(0, 0),
                new Vector2(-1,0), new Vector2(1,0),
                new Vector2(-1,-1), new Vector2(0,-1), new Vector2(1,-1),
                new Vector2(-1,1), new Vector2(0,1), new Vector2(1,1),
                new Vector2(-2,-2), new Vector2(-1,-2), new Vector2(0,-2), new Vector2(1,-2), new Vector2(2,-2),
                new Vector2(-2,-1), new Vector2(2,-1),
                new Vector2(-2,0), new Vector2(2,0),
                new Vector2(-2,1), new Vector2(2,1),
                new Vector2(-2,2),  new Vector2(-1,2), new Vector2(0,2), new Vector2(1,2), new Vector2(2,2),
                new Vector2(-3,-3), new Vector2(-2,-3), new Vector2(-1,-3), new Vector2(0,-3), new Vector2(1,-3), new Vector2(2,-3), new Vector2(3,-3),
                new Vector2(-3,-2), new Vector2(3,-2),
                new Vector2(-3,-1), new Vector2(3,-1),
                new Vector2(-3,0), new Vector2(3,0),
                new Vector2(-3,1), new Vector2(3,1),
                new Vector2(-3,2), new Vector2(3,2),
                new Vector2(-3,3), new Vector2(-2,3), new Vector2(-1,3), new Vector2(0,3), new Vector2(1,3), new Vector2(2,3), new Vector2(3,3)                
            };
            GoalNodeTransformations.AddRange(transNums);
        }

        /// <summary>
        /// Loads the AStar graph blocking data.
        /// </summary>
        /// <param name="tmpBlockingData">The TMP blocking data.</param>
        /// <param name="pathNodeStride">The path node stride.</param>
        public static void LoadAStarGraphBlockingData(List<PathNodeForSaving> tmpBlockingData, Int32 pathNodeStride)
        {
            if (tmpBlockingData == null) return;
            
            for (var i = 0; i < tmpBlockingData.Count; i++)
            {
                var tmpSavedNode = tmpBlockingData[i];
                // Saved X and Y are grid cells. They are multiplied back by the stride so that
                // SetCostToPos's division returns the same cells. This only holds when
                // pathNodeStride equals the current NodeStride.
                SetCostToPos(tmpSavedNode.X * pathNodeStride, tmpSavedNode.Y * pathNodeStride, tmpSavedNode.Cost, 1);
            }

            // re-init the arrays so they can be cleared properly for another initialization
            AStarManager.ReInitAStarArrays(NodeArraySize);
        }

        /// <summary>
        /// For Level reloads.
        /// </summary>
        public static void ClearForLevelReload()
        {
            if (_graph == null) return;
            // Only the nodes are cleared. NodeStride and NodeArraySize stay set, so a reload can
            // refill the same graph without calling CreatePathfindingGraph again.
            _graph.Clear();
            PossibleGoals.Clear();
        }
    }
}
