/*
 * Finds grid paths with A* for up to three searches kept apart in numbered slots 1, 2 and 3. Each
 * slot has its own static tile list, open heap, small cheap heap, solution list, start and goal
 * points and stopwatch. InitAStarArrays, run by the constructor, builds these; FindPath_SetNodesN
 * then resets a slot's tiles and seeds its start tile, and FindPath_CycleOnceN expands nodes until
 * it reports success or failure through IAStarItem.AStarInstanceSearchComplete. A CycleOnce call
 * that uses up its MaxRevPerRun passes returns without reporting and leaves the heaps as they are,
 * so a later call carries on. On success FinalizePath enqueues the route's unscaled points into
 * the item's SolutionFinal queue, either every node or, through OptimizePath, only where the
 * direction changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using AStarComponentLibrary.AStarAlgorithm.Enums;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using NGenerics.DataStructures.General;
using ParallelTasksComponent.LocklessQueue;

namespace AStarComponentLibrary.AStarAlgorithm
{
    /// <summary>
    /// Note: All Base Classes are going to be NotInheritable because we don't want inheritance,
    /// interfaces only.
    /// Note: I can't mark vars as readonly because i want a good indentation.
    /// </summary>
    public sealed class AStarAlgorithm : IDisposable
    {
        //This can be up to but not limited to 
        //100,000 if needed, 15,000 seems to be just right.
        private const int MaxRevPerRun = 15000;

        #region Private And Internal Members

        /// <summary>
        /// The eight grid offsets that every tile's neighbour list is built from, in this order. It
        /// is filled only in the branch of InitAStarArrays that first creates the tile lists, so
        /// repeated initialisation does not append a second set of eight.
        /// </summary>
        private static readonly List<PossibleNeighborPoint> PossibleNeighborPoints = new List<PossibleNeighborPoint>(8);
        /// <summary>
        /// Start tile of each slot in tile coordinates, written by FindPath_SetNodesN and possibly
        /// moved by GetClosestCornerNode.
        /// </summary>
        private static Point _startPoint1 = Point.Zero;
        private static Point _startPoint2 = Point.Zero;
        private static Point _startPoint3 = Point.Zero;
        /// <summary>
        /// Goal tile of each slot in tile coordinates; FindPath_CycleOnceN reads it once per call
        /// as the point its distance term is measured to.
        /// </summary>
        private static Point _goalPoint1 = Point.Zero;
        private static Point _goalPoint2 = Point.Zero;
        private static Point _goalPoint3 = Point.Zero;
        /// <summary>
        /// One node per grid cell for each slot, stored row by row so that cell (x, y) sits at
        /// index x + y * NodeArraySize. The three slots hold separate node objects, so searches in
        /// different slots never touch each other's Cost, Parent or Status.
        /// </summary>
        private static List<AStarNode2D> _aStarMapTiles1;
        private static List<AStarNode2D> _aStarMapTiles2;
        private static List<AStarNode2D> _aStarMapTiles3;
        /// <summary>
        /// Read-only views over the three tile lists. A ReadOnlyCollection wraps its list, so after
        /// Clear and refill in ReInitMapTileArrays these views show the new tiles without being
        /// recreated.
        /// </summary>
        private static ReadOnlyCollection<AStarNode2D> _aStarMapTiles1ReadOnly;
        private static ReadOnlyCollection<AStarNode2D> _aStarMapTiles2ReadOnly;
        private static ReadOnlyCollection<AStarNode2D> _aStarMapTiles3ReadOnly;
        /// <summary>
        /// Set by other code to ask for a neighbour rebuild. The next FindPath_SetNodes call of any
        /// slot resets it to false and rebuilds the neighbour lists of all three slots, not only
        /// its own.
        /// </summary>
        internal static bool UpdateNeighborsLists;

        /// <summary>
        /// Min-heaps holding the main open set of each slot, sized in InitAStarArrays to
        /// (NodeArraySize + 1) squared entries.
        /// </summary>
        private static Heap<AStarNode2D> _fOpenList1;
        private static Heap<AStarNode2D> _fOpenList2;
        private static Heap<AStarNode2D> _fOpenList3;
        /// <summary>
        /// Small min-heaps, 25 entries initially, that take a batch of up to 15 of the cheapest
        /// open nodes plus any new neighbours cheaper than their root. The search always expands
        /// from this heap.
        /// </summary>
        private static Heap<AStarNode2D> _fCheapList1;
        private static Heap<AStarNode2D> _fCheapList2;
        private static Heap<AStarNode2D> _fCheapList3;
        /// <summary>
        /// Per-slot timers that measure how long a CycleOnce call has run since its last pause.
        /// </summary>
        private static readonly Stopwatch TimerToSleep1 = new Stopwatch();
        private static readonly Stopwatch TimerToSleep2 = new Stopwatch();
        private static readonly Stopwatch TimerToSleep3 = new Stopwatch();
        /// <summary>
        /// Forty milliseconds. CycleOnce reads its Milliseconds component, which equals the whole
        /// span for this value.
        /// </summary>
        private static readonly TimeSpan TimerSleepMax = new TimeSpan(0, 0, 0, 0, 40);
        /// <summary>
        /// Kept in a field so it can be passed by ref as the lower bound of Vector3.Clamp.
        /// </summary>
        private static readonly Vector3 Vector3Zero = Vector3.Zero;
        /// <summary>
        /// Copied from AStarManager each time InitAStarArrays runs; FinalizePath is handed this
        /// value to choose between the full route and the thinned one.
        /// </summary>
        private static Boolean _useDirectionOptimization;

        /// <summary>
        /// Route found by each slot, start tile first and goal last. It is filled only when the
        /// goal is popped and is emptied again by ClearAll_AStar_AStar_ArraysN or by OptimizePath.
        /// </summary>
        private static List<AStarNode2D> Solution1 { get; set; }
        private static List<AStarNode2D> Solution2 { get; set; }
        private static List<AStarNode2D> Solution3 { get; set; }

        /// <summary>
        /// Scratch array used by OptimizePath for every slot. It is resized to the length of the
        /// route being thinned, so its length follows the last route handled.
        /// </summary>
        private static AStarNode2D[] _fSolution2 = new AStarNode2D[1];


        #endregion

        /// <summary>
        /// Runs a licence check first. When Check returns false the constructor returns at once,
        /// InitAStarArrays is skipped and the static heaps, solution lists and tile lists keep
        /// whatever values they already had, which is null if no earlier instance got through.
        /// </summary>
        public AStarAlgorithm(Int32 nodeArraySize)
        {
            var lic = new LicenseHelper();
            var licValid = lic.Check(false);

            if (!licValid)
                return;

            InitAStarArrays(nodeArraySize);
        }

        /// <summary>
        /// Builds the heaps, solution lists, neighbour table and tile arrays; the constructor runs
        /// this once its licence check has passed.
        /// </summary>
        internal static void InitAStarArrays(Int32 nodeArraySize)
        {
            // Sets the grid width used by GetTile, InitAStarMapTileNodes and
            // ConvertCordsToPathScale. The heap and list capacity is one row and column larger:
            // for 100 tiles a side it is 101 * 101 = 10201.
            AStarGraph.NodeArraySize = nodeArraySize;
            var gArraySize = (nodeArraySize + 1)*(nodeArraySize + 1);

            // One comparer instance serves all six heaps, since it holds no state.
            var c = new Comparison();

            //These lists are created inside these Initialize code to keep the 
            //access to these list private, and to not even provide for them
            //in the base classes and interfaces.
            _fOpenList1 = new Heap<AStarNode2D>(HeapType.MinHeap, gArraySize, c);
            _fOpenList2 = new Heap<AStarNode2D>(HeapType.MinHeap, gArraySize, c);
            _fOpenList3 = new Heap<AStarNode2D>(HeapType.MinHeap, gArraySize, c);
            // The cheap heaps start at 25 entries. That leaves room for a 15-node batch and new
            // neighbours before the heap needs to grow.
            _fCheapList1 = new Heap<AStarNode2D>(HeapType.MinHeap, 25, c);
            _fCheapList2 = new Heap<AStarNode2D>(HeapType.MinHeap, 25, c);
            _fCheapList3 = new Heap<AStarNode2D>(HeapType.MinHeap, 25, c);
            // Each slot's solution list has room for a route through every tile without growing.
            Solution1 = new List<AStarNode2D>(gArraySize);
            Solution2 = new List<AStarNode2D>(gArraySize);
            Solution3 = new List<AStarNode2D>(gArraySize);

            // Tiles are built only when none of the three lists exist. A later call, even with a
            // new size, keeps the existing tiles, neighbour table and read-only views;
            // ReInitMapTileArrays is the method that refills the tiles for a new size.
            var aStarMapTileListsExist = (_aStarMapTiles1 != null && _aStarMapTiles2 != null &&
                                          _aStarMapTiles3 != null);

            if (!aStarMapTileListsExist)
            {
                _aStarMapTiles1 = new List<AStarNode2D>(gArraySize);
                _aStarMapTiles2 = new List<AStarNode2D>(gArraySize);
                _aStarMapTiles3 = new List<AStarNode2D>(gArraySize);
                _aStarMapTiles1ReadOnly = new ReadOnlyCollection<AStarNode2D>(_aStarMapTiles1);
                _aStarMapTiles2ReadOnly = new ReadOnlyCollection<AStarNode2D>(_aStarMapTiles2);
                _aStarMapTiles3ReadOnly = new ReadOnlyCollection<AStarNode2D>(_aStarMapTiles3);
                // The offset table has to be filled before the tiles, because
                // InitAStarMapTileNodes goes on to UpdateNeighborTileConnections, which indexes
                // PossibleNeighborPoints from 0 to 7.
                InitPossibleNeighborsList();
                InitAStarMapTileNodes(_aStarMapTiles1);
                InitAStarMapTileNodes(_aStarMapTiles2);
                InitAStarMapTileNodes(_aStarMapTiles3);
            }

            // Only this copy is read by the search, so a change to
            // AStarManager.UseDirectionOptimization takes effect on the next InitAStarArrays call.
            _useDirectionOptimization = AStarManager.UseDirectionOptimization;
        }

        /// <summary>
        /// This method is used to clear the class fields when the graph,
        /// basically the game changes.  The graph is a game entitiy
        /// in the loaded game.
        /// </summary>
        /// <param name="nodeArraySize"></param>
        internal static void ReInitMapTileArrays(Int32 nodeArraySize)
        {
            // The lists must be emptied first because InitAStarMapTileNodes only appends.
            // NodeArraySize must be set before the refill, since that method reads it for the grid
            // size. The heaps keep the capacity they were given in InitAStarArrays.
            _aStarMapTiles1.Clear();
            _aStarMapTiles2.Clear();
            _aStarMapTiles3.Clear();
            AStarGraph.NodeArraySize = nodeArraySize;
            InitAStarMapTileNodes(_aStarMapTiles1);
            InitAStarMapTileNodes(_aStarMapTiles2);
            InitAStarMapTileNodes(_aStarMapTiles3);
        }


        /// <summary>
        /// The order of these eight offsets is the order of each tile's neighbour list: clockwise,
        /// starting at (0,-1).
        /// </summary>
        private static void InitPossibleNeighborsList()
        {
            // PossibleNeighborPoint is a struct, so each Add stores a copy. Reusing the one local
            // and changing X and Y therefore adds eight distinct offsets rather than eight
            // references to the last one.
            var possibleNeighbor = new PossibleNeighborPoint
                                       {
                                           X = 0,
                                           Y = -1,
                                       };
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = 1;
            possibleNeighbor.Y = -1;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = 1;
            possibleNeighbor.Y = 0;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = 1;
            possibleNeighbor.Y = 1;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = 0;
            possibleNeighbor.Y = 1;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = -1;
            possibleNeighbor.Y = 1;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = -1;
            possibleNeighbor.Y = 0;
            PossibleNeighborPoints.Add(possibleNeighbor);

            possibleNeighbor.X = -1;
            possibleNeighbor.Y = -1;
            PossibleNeighborPoints.Add(possibleNeighbor);
        }


        /// <summary>
        /// Appends NodeArraySize squared new nodes, row by row, so that with a size of 4 the tile
        /// (1, 2) lands at index 1 + 2 * 4 = 9, the index GetTile computes. The list must be empty
        /// beforehand or the indexes shift.
        /// </summary>
        private static void InitAStarMapTileNodes(IList<AStarNode2D> aStarMapTiles)
        {
            var newTileSize = AStarGraph.NodeArraySize;
            for (var y = 0; y < newTileSize; y++)
            {
                for (var x = 0; x < newTileSize; x++)
                {
                    var newTile = new AStarNode2D { X = x, Y = y};
                    aStarMapTiles.Add(newTile);
                }
            }

            // Wires up neighbours and blocked flags at once. While AStarGraph reports no graph the
            // tiles are left with empty neighbour lists.
            UpdateNeighborTileConnections(aStarMapTiles);
        }

        /// <summary>
        /// This method loops through all of the aStarMapTiles and 
        /// updates the PositionBlocked property of the tiles and
        /// the IsNeighborTileBlocked for each of the neighbor
        /// tiles of the node.
        /// </summary>
        private static void UpdateNeighborTileConnections()
        {
            // Rebuilds every slot so the three grids stay identical in blocked state and
            // connections.
            UpdateNeighborTileConnections(_aStarMapTiles1);
            UpdateNeighborTileConnections(_aStarMapTiles2);
            UpdateNeighborTileConnections(_aStarMapTiles3);
        }
        /// <summary>
        /// For each tile, reads its blocked state from AStarGraph and rebuilds its neighbour list
        /// from the eight offsets. Off-grid neighbours are left out, so corner tiles get 3 entries,
        /// edge tiles 5 and inner tiles 8. Blocked neighbours are still added; CycleOnce decides
        /// whether a step into them is allowed. A null list throws ArgumentNullException.
        /// </summary>
        private static void UpdateNeighborTileConnections(IList<AStarNode2D> aStarMapTiles)
        {
            if (aStarMapTiles == null)
                throw new ArgumentNullException("aStarMapTiles");

            // With no graph loaded this returns before touching any tile, leaving the old blocked
            // flags and neighbour lists in place.
            if (AStarGraph.IsGraphNull)
                return;

            // Each tile is asked about nine times, once for itself and once as a neighbour of each
            // of up to eight tiles around it. Every answer comes from the same AStarGraph call, so
            // repeated writes give the same value.
            var tileArraySize = AStarGraph.NodeArraySize;
            for (var y = 0; y < tileArraySize; y++)
            {
                for (var x = 0; x < tileArraySize; x++)
                {
                    //Retrieve the current tile to update.
                    AStarNode2D aStarMapTile;
                    // GetTile gives null if the list is shorter than the grid, so such tiles are
                    // skipped rather than throwing.
                    GetTile(aStarMapTiles, x, y, out aStarMapTile);

                    if (aStarMapTile == null)
                        continue;

                    //Call the AStarManager to find out if tile is blocked.
                    var positionBlocked = AStarGraph.IsNodeBlocked(NodeScale.PathNodeScale, x, y);

                    //Update the tile regarding the blocked status that we just retrieved.
                    aStarMapTile.IsNodeBlocked = positionBlocked;

                    //Clear the tiles Neighbors so fresh tiles can be added.  This prevents 
                    //tiles from continuously adding themselves to the Neighbor's list.
                    aStarMapTile.Neighbors.Clear();

                    //Loop through all the Neighbor Tiles - we only need to check ninty tiles
                    //around the node the diametric positions are: 0,1,2,3,4,5,6,7
                    for (var i = 0; i < 8; i++)
                    {
                        //Get the possible tile connection point
                        var possibleConnectionPts = PossibleNeighborPoints[i];

                        //Get the connection tiles position.
                        var connectionPos = new Point
                                                {
                                                    X = x + possibleConnectionPts.X,
                                                    Y = y + possibleConnectionPts.Y
                                                };

                        //Retrieve a pointer to the neighbor tile.
                        AStarNode2D aStarMapTileNeighbor;
                        // Offsets that step past any grid edge make GetTile return null, which is
                        // how edge and corner tiles end up with fewer neighbours.
                        GetTile(aStarMapTiles, connectionPos.X, connectionPos.Y, out aStarMapTileNeighbor);

                        //If the tile retrieved is null then continue the loop 
                        //to retrieve the next tile, we are finished here.
                        if (aStarMapTileNeighbor == null)
                            continue;


                        //Call the AStarManager to find out if the Neighbor is actually 
                        //blocked or not and update it appropriately.
                        aStarMapTileNeighbor.IsNodeBlocked = AStarGraph.IsNodeBlocked(NodeScale.PathNodeScale, connectionPos.X, connectionPos.Y);

                        //Since everything passed, add the neighbor to the tiles neighbor list.
                        aStarMapTile.Neighbors.Add(aStarMapTileNeighbor);
                    }
                }
            }
        }


        /// <summary>
        /// Maps (x, y) to x + y * NodeArraySize; with a width of 10, (3, 2) gives index 23. The
        /// bounds check must come first: (10, 0) would otherwise map to index 10 and return the
        /// tile at (0, 1). It returns null for a null list, an off-grid point or an index past the
        /// list's end, which is caught and logged.
        /// </summary>
        private static void GetTile(IList<AStarNode2D> aStarMapTiles, Int32 x, Int32 y, out AStarNode2D tileToRetrieve)
        {
            tileToRetrieve = null;

            if (aStarMapTiles == null)
                return;

            var aStarArraySize = AStarGraph.NodeArraySize;

            var indexesAreOutOfBounds = (x < 0 || x > aStarArraySize - 1 ||
                                                y < 0 || y > aStarArraySize - 1);

            if (indexesAreOutOfBounds)
                return;

            try
            {
                var index = x + y * aStarArraySize;
                tileToRetrieve = aStarMapTiles[index];
            }
            catch
            {
                Debug.WriteLine("Method Error: GetTile error in AStar class.");
            }
        }
        /// <summary>
        /// Same lookup for the read-only views. The FindPath_SetNodes methods pass a
        /// ReadOnlyCollection, so the compiler picks this overload for them.
        /// </summary>
        private static void GetTile(ReadOnlyCollection<AStarNode2D> aStarMapTiles, Int32 x, Int32 y, out AStarNode2D tileToRetrieve)
        {
            tileToRetrieve = null;

            if (aStarMapTiles == null)
                return;

            var aStarArraySize = AStarGraph.NodeArraySize;

            var indexesAreOutOfBounds = (x < 0 || x > aStarArraySize - 1 ||
                                                y < 0 || y > aStarArraySize - 1);

            if (indexesAreOutOfBounds)
                return;

            try
            {
                var index = x + y * aStarArraySize;
                tileToRetrieve = aStarMapTiles[index];
            }
            catch
            {
                Debug.WriteLine("Method Error: GetTile error in AStar class.");
            }
        }


        /// <summary>
        /// Prepares slot 1 for a new search. The start comes from the item's PathNodePosition X and
        /// Z, truncated to int without ConvertCordsToPathScale. The goal comes from GoalPosition
        /// after ConvertCordsToPathScale. It then resets every tile and heap of the slot and puts
        /// the start tile alone on the open heap. The search itself runs in FindPath_CycleOnce1.
        /// </summary>
        internal static void FindPath_SetNodes1(IAStarItem aStarItem,
                                                AdjToClosestNode adjForClosestNode)
        {
            var vPosition = new Vector3
            {
                X = aStarItem.PathNodePosition.X,
                Z = aStarItem.PathNodePosition.Z
            };
            Vector3 goalPos;

            //Convert the position to a path scale position and get the vector2.
            var goal = aStarItem.GoalPosition;
            ConvertCordsToPathScale(ref goal, out goalPos);
            _startPoint1.X = (Int32)vPosition.X;
            _startPoint1.Y = (Int32)vPosition.Z;
            _goalPoint1.X = (Int32)goalPos.X;
            _goalPoint1.Y = (Int32)goalPos.Z;

            Vector2 startPoint;
            Vector2 goalPoint;
            // The corner adjustment runs only when adjForClosestNode is AdjToClosestNode.None; any
            // other value keeps the truncated points as they are.
            var adjustForClosestObsNode = !(adjForClosestNode == AdjToClosestNode.None);
            if (!adjustForClosestObsNode)
            {
                // The ref arguments let GetClosestCornerNode move the point in place. The first
                // call may move the start toward the goal. The second call then moves the goal
                // toward that already moved start, so swapping these two calls can change the
                // result.
                GetClosestCornerNode(ref _startPoint1.X, ref _startPoint1.Y, ref _goalPoint1.X, ref _goalPoint1.Y, out startPoint, aStarItem.UsePathNodeType);
                GetClosestCornerNode(ref _goalPoint1.X, ref _goalPoint1.Y, ref _startPoint1.X, ref _startPoint1.Y, out goalPoint, aStarItem.UsePathNodeType);
            }
            else
            {
                startPoint.X = _startPoint1.X;
                startPoint.Y = _startPoint1.Y;
                goalPoint.X = _goalPoint1.X;
                goalPoint.Y = _goalPoint1.Y;
            }

            AStarNode2D tileToStart;
            AStarNode2D tileToGoal;
            // GetTile gives null for a point outside 0 to NodeArraySize - 1. The start tile is
            // dereferenced further down, so the start must land on the grid; a null goal tile is
            // simply stored as the start's GoalNode.
            GetTile(_aStarMapTiles1ReadOnly, _startPoint1.X, _startPoint1.Y, out tileToStart);
            GetTile(_aStarMapTiles1ReadOnly, _goalPoint1.X, _goalPoint1.Y, out tileToGoal);

            // Resets Status, Cost, GoalEstimate, Parent and GoalNode on every tile of the slot, so
            // nothing from the previous search leaks into this one.
            RestoreMapTilesToDefaultValues(_aStarMapTiles1);
            // Empties this slot's open and cheap heaps and its solution list, dropping any search
            // in progress.
            ClearAll_AStar_Arrays1();

            // The rebuild runs after the reset, because it changes only blocked flags and
            // neighbour lists and leaves the search fields alone.
            if (UpdateNeighborsLists)
            {
                UpdateNeighborsLists = false;
                UpdateNeighborTileConnections();
            }

            // These writes must follow RestoreMapTilesToDefaultValues, which sets GoalNode to null
            // and Cost and GoalEstimate to Int32.MaxValue on every tile, the start tile included.
            tileToStart.GoalNode = tileToGoal;
            tileToStart.Cost = 0f;
            // The start's estimate is the squared straight-line distance; from (0, 0) to a goal at
            // (3, 4) it is 9 + 16 = 25.
            tileToStart.GoalEstimate = Vector2.DistanceSquared(new Vector2(_startPoint1.X, _startPoint1.Y),
                                                               new Vector2(_goalPoint1.X, _goalPoint1.Y));
            tileToStart.Status = NodeStatusFlags.open;
            // The start goes onto the open heap, not the cheap one. The first pass of
            // FindPath_CycleOnce1 finds the cheap heap empty and moves it across.
            _fOpenList1.Add(tileToStart);
        }

        /// <summary>
        /// Same steps as FindPath_SetNodes1, but on slot 2's points, tile list, heaps and solution
        /// list.
        /// </summary>
        internal static void FindPath_SetNodes2(IAStarItem aStarItem,
                                                AdjToClosestNode adjForClosestNode)
        {
            var vPosition = new Vector3
            {
                X = aStarItem.PathNodePosition.X,
                Z = aStarItem.PathNodePosition.Z
            };
            Vector3 goalPos;

            //Convert the position to a path scale position and get the vector2.
            var goal = aStarItem.GoalPosition;
            ConvertCordsToPathScale(ref goal, out goalPos);
            _startPoint2.X = (Int32)vPosition.X;
            _startPoint2.Y = (Int32)vPosition.Z;
            _goalPoint2.X = (Int32)goalPos.X;
            _goalPoint2.Y = (Int32)goalPos.Z;

            Vector2 startPoint;
            Vector2 goalPoint;
            var adjustForClosestObsNode = !(adjForClosestNode == AdjToClosestNode.None);
            if (!adjustForClosestObsNode)
            {
                GetClosestCornerNode(ref _startPoint2.X, ref _startPoint2.Y, ref _goalPoint2.X, ref _goalPoint2.Y, out startPoint, aStarItem.UsePathNodeType);
                GetClosestCornerNode(ref _goalPoint2.X, ref _goalPoint2.Y, ref _startPoint2.X, ref _startPoint2.Y, out goalPoint, aStarItem.UsePathNodeType);
            }
            else
            {
                startPoint.X = _startPoint2.X;
                startPoint.Y = _startPoint2.Y;
                goalPoint.X = _goalPoint2.X;
                goalPoint.Y = _goalPoint2.Y;
            }

            AStarNode2D tileToStart;
            AStarNode2D tileToGoal;
            // The slot 2 read-only view keeps this lookup inside slot 2's own node objects.
            GetTile(_aStarMapTiles2ReadOnly, _startPoint2.X, _startPoint2.Y, out tileToStart);
            GetTile(_aStarMapTiles2ReadOnly, _goalPoint2.X, _goalPoint2.Y, out tileToGoal);

            RestoreMapTilesToDefaultValues(_aStarMapTiles2);
            ClearAll_AStar_Arrays2();

            // The same shared flag as in slot 1, so a rebuild here also refreshes slots 1 and 3.
            if (UpdateNeighborsLists)
            {
                UpdateNeighborsLists = false;
                UpdateNeighborTileConnections();
            }

            tileToStart.GoalNode = tileToGoal;
            tileToStart.Cost = 0f;
            tileToStart.GoalEstimate = Vector2.DistanceSquared(new Vector2(_startPoint2.X, _startPoint2.Y),
                                                               new Vector2(_goalPoint2.X, _goalPoint2.Y));
            tileToStart.Status = NodeStatusFlags.open;
            _fOpenList2.Add(tileToStart);
        }

        /// <summary>
        /// Same steps as FindPath_SetNodes1, but on slot 3's points, tile list, heaps and solution
        /// list.
        /// </summary>
        internal static void FindPath_SetNodes3(IAStarItem aStarItem,
                                                AdjToClosestNode adjForClosestNode)
        {
            var vPosition = new Vector3
            {
                X = aStarItem.PathNodePosition.X,
                Z = aStarItem.PathNodePosition.Z
            };
            Vector3 goalPos;

            //Convert the position to a path scale position and get the vector2.
            var goal = aStarItem.GoalPosition;
            ConvertCordsToPathScale(ref goal, out goalPos);
            _startPoint3.X = (Int32)vPosition.X;
            _startPoint3.Y = (Int32)vPosition.Z;
            _goalPoint3.X = (Int32)goalPos.X;
            _goalPoint3.Y = (Int32)goalPos.Z;

            Vector2 startPoint;
            Vector2 goalPoint;
            var adjustForClosestObsNode = !(adjForClosestNode == AdjToClosestNode.None);
            if (!adjustForClosestObsNode)
            {
                GetClosestCornerNode(ref _startPoint3.X, ref _startPoint3.Y, ref _goalPoint3.X, ref _goalPoint3.Y, out startPoint, aStarItem.UsePathNodeType);
                GetClosestCornerNode(ref _goalPoint3.X, ref _goalPoint3.Y, ref _startPoint3.X, ref _startPoint3.Y, out goalPoint, aStarItem.UsePathNodeType);
            }
            else
            {
                startPoint.X = _startPoint3.X;
                startPoint.Y = _startPoint3.Y;
                goalPoint.X = _goalPoint3.X;
                goalPoint.Y = _goalPoint3.Y;
            }

            AStarNode2D tileToStart;
            AStarNode2D tileToGoal;
            GetTile(_aStarMapTiles3ReadOnly, _startPoint3.X, _startPoint3.Y, out tileToStart);
            GetTile(_aStarMapTiles3ReadOnly, _goalPoint3.X, _goalPoint3.Y, out tileToGoal);

            RestoreMapTilesToDefaultValues(_aStarMapTiles3);
            ClearAll_AStar_Arrays3();

            if (UpdateNeighborsLists)
            {
                UpdateNeighborsLists = false;
                UpdateNeighborTileConnections();
            }

            tileToStart.GoalNode = tileToGoal;
            tileToStart.Cost = 0f;
            tileToStart.GoalEstimate = Vector2.DistanceSquared(new Vector2(_startPoint3.X, _startPoint3.Y),
                                                               new Vector2(_goalPoint3.X, _goalPoint3.Y));
            tileToStart.Status = NodeStatusFlags.open;
            _fOpenList3.Add(tileToStart);
        }


        /// <summary>
        /// Marks every tile as clear, with Cost and GoalEstimate at Int32.MaxValue (stored as about
        /// 2.147e9) and no Parent or GoalNode. The null Parent on the start tile is what stops the
        /// route walk in CycleOnce. Blocked flags and neighbour lists are left untouched.
        /// </summary>
        private static void RestoreMapTilesToDefaultValues(IList<AStarNode2D> aStarMapTiles)
        {
            var iListCount = aStarMapTiles.Count;
            for (var i = 0; i < iListCount; i++)
            {
                aStarMapTiles[i].Status = NodeStatusFlags.clear;
                aStarMapTiles[i].Cost = aStarMapTiles[i].GoalEstimate = Int32.MaxValue;
                aStarMapTiles[i].GoalNode = aStarMapTiles[i].Parent = null;
            }
        }


        /// <summary>
        /// Divides a world position by AStarGraph.NodeStride and clamps the result to the grid. X
        /// and Z are clamped to 0 through NodeArraySize - 1, and Y to 0. With a stride of 2 and 50
        /// tiles, (130, 5, 20) becomes (65, 2.5, 10) and then (49, 0, 10). Callers truncate X and Z
        /// to int afterwards.
        /// </summary>
        private static void ConvertCordsToPathScale(ref Vector3 position, out Vector3 scaledPosition)
        {
            scaledPosition = new Vector3();

            var minVector = Vector3Zero;
            var maxVector = new Vector3(AStarGraph.NodeArraySize - 1, 0f, AStarGraph.NodeArraySize - 1);

            //Divide the path by the node stride to get the correct path node position.
            Vector3.Divide(ref position, AStarGraph.NodeStride, out scaledPosition);

            //Clamp the value so that we don't go outside of the bounds of the array.
            Vector3.Clamp(ref scaledPosition, ref minVector, ref maxVector, out scaledPosition);
        }



        /// <summary>
        /// Checks the four tile corners at (x,y), (x+1,y), (x,y+1) and (x+1,y+1) against the other
        /// point. All comparisons are strict, so on a tie between corners none of the branches runs
        /// and minPos keeps (posX, posY). The chosen corner is handed back through posX and posY.
        /// </summary>
        private static void GetClosestCornerNode(ref Int32 posX, ref Int32 posY,
                                                 ref Int32 golX, ref Int32 golY,
                                                 out Vector2 minPos, PathNodeType pathNodeType)
        {
            // The corners are nW (x, y), nE (x + 1, y), sW (x, y + 1) and sE (x + 1, y + 1), each
            // measured by straight-line distance to the other point. From (2, 2) toward (5, 5) the
            // distances are about 4.24, 3.61, 3.61 and 2.83. sE is strictly smallest, so (3, 3) is
            // taken if it is not occupied.
            var nW = new Corner(0, 0);
            var nE = new Corner(0, 0);
            var sW = new Corner(0, 0);
            var sE = new Corner(0, 0);

            nW.Node.X = posX;
            nW.Node.Y = posY;

            nE.Node.X = posX + 1;
            nE.Node.Y = posY;

            sW.Node.X = posX;
            sW.Node.Y = posY + 1;

            sE.Node.X = posX + 1;
            sE.Node.Y = posY + 1;

            object occupiedBy;

            float distA;
            nW.Distance(ref golX, ref golY, out distA);
            float distB;
            nE.Distance(ref golX, ref golY, out distB);
            float distC;
            sW.Distance(ref golX, ref golY, out distC);
            float distD;
            sE.Distance(ref golX, ref golY, out distD);

            // The default equals the nW corner, so taking nW and keeping the default give the same
            // point.
            minPos = new Vector2(posX, posY);

            if (distA < distB && distA < distC && distA < distD)
            {
                var pt = new Point
                             {
                                 X = (Int32)nW.Node.X,
                                 Y = (Int32)nW.Node.Y
                             };
                // When GetOccupiedByAtIndex returns true for the winning corner, that corner is
                // skipped and minPos stays at the original point; no second-best corner is tried.
                var isOccupiedRet = AStarGraph.GetOccupiedByAtIndex(ref pt, NodeScale.PathNodeScale,
                                                                            pathNodeType, out occupiedBy);
                if (!isOccupiedRet)
                {
                    minPos.X = nW.Node.X;
                    minPos.Y = nW.Node.Y;
                }
            }
            // Strict comparisons mean at most one of the four branches can run. In the example
            // above nE and sW tie at about 3.61, but neither is strictly below sE, so only sE is
            // considered.
            if (distB < distA && distB < distC && distB < distD)
            {
                var pt = new Point
                             {
                                 X = (Int32)nE.Node.X,
                                 Y = (Int32)nE.Node.Y
                             };
                var isOccupiedRet = AStarGraph.GetOccupiedByAtIndex(ref pt, NodeScale.PathNodeScale,
                                                                            pathNodeType, out occupiedBy);
                if (!isOccupiedRet)
                {
                    minPos.X = nE.Node.X;
                    minPos.Y = nE.Node.Y;
                }
            }
            if (distC < distA && distC < distB && distC < distD)
            {
                var pt = new Point
                {
                    X = (Int32)sW.Node.X,
                    Y = (Int32)sW.Node.Y
                };
                var isOccupiedRet = AStarGraph.GetOccupiedByAtIndex(ref pt, NodeScale.PathNodeScale,
                                                                           pathNodeType, out occupiedBy);
                if (!isOccupiedRet)
                {
                    minPos.X = sW.Node.X;
                    minPos.Y = sW.Node.Y;
                }
            }
            if (distD < distA && distD < distB && distD < distC)
            {
                var pt = new Point
                             {
                                 X = (Int32)sE.Node.X,
                                 Y = (Int32)sE.Node.Y
                             };
                var isOccupiedRet = AStarGraph.GetOccupiedByAtIndex(ref pt, NodeScale.PathNodeScale,
                                                                            pathNodeType, out occupiedBy);
                if (!isOccupiedRet)
                {
                    minPos.X = sE.Node.X;
                    minPos.Y = sE.Node.Y;
                }
            }

            // The chosen corner goes back to the caller through the ref parameters. The goal
            // coordinates are only read, never written.
            posX = (Int32)minPos.X;
            posY = (Int32)minPos.Y;
        }

        /// <summary>
        /// Runs A* for slot 1 for up to MaxRevPerRun passes. Each pass refills the cheap heap from
        /// the open heap when it is empty, pops the cheapest node, stops if it is the goal, and
        /// otherwise scores and routes its neighbours. It reports true after the route is handed to
        /// FinalizePath and false when no open node is left. If the passes run out first it returns
        /// silently with the heaps intact.
        /// </summary>
        public static void FindPath_CycleOnce1(IAStarItem aStarItemCaller)
        {
            //Reset and start the timer to finish in MaxRevPerRun.
            TimerToSleep1.Reset();
            // The timer runs across the whole call and is restarted after each pause.
            TimerToSleep1.Start();

            //Get the assigned goal.  Note that this reference changes
            //as the goal changes.
            var goalPoint = new Vector2(_goalPoint1.X, _goalPoint1.Y);

            // One pass expands at most one node, so one call looks at no more than 15,000 nodes
            // before returning.
            for (var revCount = 0; revCount < MaxRevPerRun; revCount++)
            {
                //If the timer has exceeded the maximum elapsed amount,
                //reset it and Thread.Sleep so we don't explode frame rate.
                if (TimerToSleep1.Elapsed.TotalMilliseconds >= TimerSleepMax.Milliseconds)
                {
                    Thread.Sleep(1);

                    TimerToSleep1.Reset();
                    TimerToSleep1.Start();
                }

                //Checker fo performance of cheaplist insertions.
                if (_fCheapList1.Count == 0)
                {
                    // A min-heap's Root is its smallest entry by AStarNode2D.CompareTo, so this
                    // moves the 15 cheapest open nodes into the cheap heap as one batch.
                    if (_fOpenList1.Count >= 15)
                    {
                        for (var i = 0; i < 15; i++)
                        {
                            var tmp = _fOpenList1.Root;
                            _fOpenList1.RemoveRoot();

                            if (tmp == null)
                                continue;
                            // Nodes in the cheap heap stay marked open, so a neighbour found again
                            // is updated in place rather than added twice.
                            tmp.Status = NodeStatusFlags.open;
                            _fCheapList1.Add(tmp);
                        }
                    }
                    else
                    {
                        if (_fOpenList1.Count > 0)
                        {
                            // The count is read once when the loop starts, which moves every
                            // remaining node when fewer than 15 are left.
                            for (var i = _fOpenList1.Count; i > 0; i--)
                            {
                                var tmp = _fOpenList1.Root;
                                _fOpenList1.RemoveRoot();

                                if (tmp == null)
                                    continue;
                                tmp.Status = NodeStatusFlags.open;
                                _fCheapList1.Add(tmp);
                            }
                        }
                        else
                        {
                            // Both heaps are empty, so nothing is left to expand and the search
                            // fails. This path returns without calling ClearAll_AStar_Arrays1.
                            aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                            return;
                        }
                    }
                }

                // The cheap heap can still be empty here if every root moved was null; the pass
                // then ends and still counts toward MaxRevPerRun.
                if (_fCheapList1.Count == 0)
                    continue;

                var nodeCurrent = _fCheapList1.Root;
                _fCheapList1.RemoveRoot();

                if (nodeCurrent == null)
                {
                    Debug.WriteLine("NodeCurrent is Null in FindPath_CycleOnce1 method.");
                    continue;
                }

                // Inserting each node at index 0 reverses the parent chain from the goal back to
                // the start. A chain goal to B to A gives the list [A, B, goal], and the walk ends
                // at the start, whose Parent was set to null by RestoreMapTilesToDefaultValues.
                if (nodeCurrent.IsGoal())
                {
                    while(nodeCurrent != null) 
                    {
                        Solution1.Insert(0, nodeCurrent);
                        nodeCurrent = nodeCurrent.Parent;
                    }

                    // The route is handed on before the heaps and solution list are cleared, and
                    // the caller is told only after both steps, so by then its queue is already
                    // filled.
                    FinalizePath(Solution1, aStarItemCaller, _useDirectionOptimization);
                    ClearAll_AStar_Arrays1();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, true);
                    return;
                }

                // The count is read once; an index that is no longer valid is caught inside the
                // loop, logged and skipped instead of ending the pass.
                var nodeCount = nodeCurrent.Neighbors.Count;

                for (var i = 0; i < nodeCount; i++)
                {
                    AStarNode2D nodeNeighbor;

                    try
                    {
                        nodeNeighbor = nodeCurrent.Neighbors[i];
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Debug.WriteLine("ArgOutRange error in FindPath_CycleOnce1 method.");
                        continue;
                    }

                    if (nodeNeighbor == null)
                    {
                        Debug.WriteLine("Null Neighbor detected in FindPath_CycleOnce1 method.");
                        continue;
                    }

                    // Unless the item may cross blocked areas, a step from an open tile into a
                    // blocked one is refused. A step that starts on a blocked tile is allowed, so
                    // a unit standing inside a blocked area can still move out through blocked
                    // neighbours.
                    if (!aStarItemCaller.CanPassOverBlockedAreas &&
                        (nodeNeighbor.IsNodeBlocked && !nodeCurrent.IsNodeBlocked))
                        continue;

                    // flag marks a neighbour that was already open or closed. The step adds to the
                    // current tile's Cost; from a Cost of 2.0 a diagonal step gives 3.4.
                    var flag = false;
                    //The cost for this node: 1.4 for a diagonal step, 1.0 for a straight one. Tiles
                    //on the map edge omit neighbours, so the list index does not give the direction.
                    var cost = nodeCurrent.Cost + ((nodeNeighbor.X != nodeCurrent.X && nodeNeighbor.Y != nodeCurrent.Y) ? 1.4f : 1.0f);

                    // The tile position feeds both the per-tile cost lookup and the distance to
                    // the goal.
                    var neighborPosition = nodeNeighbor.TilePosition;

                    //Retrieve the cost from the tile.
                    float tileCost;
                    // The graph's cost for the tile is added to the estimate only, not to Cost, so
                    // it does not build up along the route.
                    AStarGraph.GetNodeCost(neighborPosition.X, neighborPosition.Y, out tileCost);

                    //Get the distance from the goal node.
                    var posNeighbor = new Vector2(neighborPosition.X, neighborPosition.Y);
                    float goalSquaredDelta;
                    // The distance term is squared. From a Cost of 3.4 at (2, 2) toward a goal at
                    // (5, 6) it adds 9 + 16 = 25, for an estimate of 28.4 plus the tile cost. At
                    // 10 tiles out it adds 100 against a step cost of 1 or 1.4, so nearness to the
                    // goal outweighs path length.
                    Vector2.DistanceSquared(ref posNeighbor, ref goalPoint, out goalSquaredDelta);

                    //The estimate value to get to goal node.
                    var goalEstimate = cost + goalSquaredDelta + tileCost;

                    // A node already open or closed is given the new parent and costs only if the
                    // new estimate is lower. It is not added to a heap again, and a closed node
                    // keeps its closed status.
                    if ((nodeNeighbor.Status & (NodeStatusFlags.open | NodeStatusFlags.closed)) != 0)
                    {
                        if (goalEstimate < nodeNeighbor.GoalEstimate)
                        {
                            nodeNeighbor.Cost = cost;
                            nodeNeighbor.GoalEstimate = goalEstimate;
                            nodeNeighbor.Parent = nodeCurrent;
                            nodeNeighbor.GoalNode = nodeCurrent.GoalNode;
                        }
                        flag = true;
                    }

                    if (flag)
                        continue;

                    // First visit: the neighbour takes its costs and parent from the current tile
                    // and is marked open before it joins a heap.
                    nodeNeighbor.GoalEstimate = goalEstimate;
                    nodeNeighbor.Cost = cost;
                    nodeNeighbor.Parent = nodeCurrent;
                    nodeNeighbor.GoalNode = nodeCurrent.GoalNode;

                    nodeNeighbor.Status = NodeStatusFlags.open;

                    // A new node joins the cheap heap only when it beats that heap's root on
                    // TotalCost, so it is expanded within the current batch. If the root's
                    // TotalCost is 30, a neighbour at 28.4 joins the cheap heap and one at 31 goes
                    // to the open heap.
                    if (_fCheapList1.Count > 0)
                    {
                        var cheapListRoot = _fCheapList1.Root;

                        if (cheapListRoot == null)
                        {
                            _fOpenList1.Add(nodeNeighbor);
                        }
                        else if (nodeNeighbor.TotalCost < cheapListRoot.TotalCost)
                        {
                            _fCheapList1.Add(nodeNeighbor);
                        }
                        else
                        {
                            _fOpenList1.Add(nodeNeighbor);
                        }
                    }
                    else
                    {
                        _fOpenList1.Add(nodeNeighbor);
                    }
                }

                // The expanded node is closed, so reaching it again goes through the update branch
                // above.
                if (nodeCurrent.Status != NodeStatusFlags.closed)
                    nodeCurrent.Status = NodeStatusFlags.closed;

                // Checked after expansion as well as at the refill, so a search that runs out of
                // nodes in the middle of a pass ends on that pass and also clears the slot's
                // lists.
                if (_fOpenList1.Count <= 0 && _fCheapList1.Count <= 0)
                {
                    ClearAll_AStar_Arrays1();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Same search as FindPath_CycleOnce1, run on slot 2's heaps, goal point, solution list and
        /// stopwatch.
        /// </summary>
        public static void FindPath_CycleOnce2(IAStarItem aStarItemCaller)
        {
            //Reset and start the timer to finish in MaxRevPerRun.
            TimerToSleep2.Reset();
            TimerToSleep2.Start();

            //Get the assigned goal.  Note that this reference changes
            //as the goal changes.
            var goalPoint = new Vector2(_goalPoint2.X, _goalPoint2.Y);

            for (var revCount = 0; revCount < MaxRevPerRun; revCount++)
            {
                //If the timer has exceeded the maximum elapsed amount,
                //reset it and Thread.Sleep so we don't explode frame rate.
                if (TimerToSleep2.Elapsed.TotalMilliseconds >= TimerSleepMax.Milliseconds)
                {
                    Thread.Sleep(1);

                    TimerToSleep2.Reset();
                    TimerToSleep2.Start();
                }

                //Checker fo performance of cheaplist insertions.
                if (_fCheapList2.Count == 0)
                {
                    // Refills slot 2's cheap heap with a batch of 15, or all that is left, as in
                    // slot 1.
                    if (_fOpenList2.Count >= 15)
                    {
                        for (var i = 0; i < 15; i++)
                        {
                            var tmp = _fOpenList2.Root;
                            _fOpenList2.RemoveRoot();

                            if (tmp == null)
                                continue;
                            tmp.Status = NodeStatusFlags.open;
                            _fCheapList2.Add(tmp);
                        }
                    }
                    else
                    {
                        if (_fOpenList2.Count > 0)
                        {
                            for (var i = _fOpenList2.Count; i > 0; i--)
                            {
                                var tmp = _fOpenList2.Root;
                                _fOpenList2.RemoveRoot();

                                if (tmp == null)
                                    continue;
                                tmp.Status = NodeStatusFlags.open;
                                _fCheapList2.Add(tmp);
                            }
                        }
                        else
                        {
                            aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                            return;
                        }
                    }
                }

                if (_fCheapList2.Count == 0)
                    continue;

                var nodeCurrent = _fCheapList2.Root;
                _fCheapList2.RemoveRoot();

                if (nodeCurrent == null)
                {
                    Debug.WriteLine("NodeCurrent is Null in FindPath_CycleOnce2.");
                    continue;
                }

                // On reaching the goal, slot 2's route is built in Solution2 and cleared again
                // after FinalizePath has read it.
                if (nodeCurrent.IsGoal())
                {
                    while (nodeCurrent != null)
                    {
                        Solution2.Insert(0, nodeCurrent);
                        nodeCurrent = nodeCurrent.Parent;
                    }

                    FinalizePath(Solution2, aStarItemCaller, _useDirectionOptimization);
                    ClearAll_AStar_Arrays2();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, true);
                    return;
                }

                var nodeCount = nodeCurrent.Neighbors.Count;

                for (var i = 0; i < nodeCount; i++)
                {
                    AStarNode2D nodeNeighbor;

                    try
                    {
                        nodeNeighbor = nodeCurrent.Neighbors[i];
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Debug.WriteLine("ArgOutRange error in FindPath_CycleOnce2 method.");
                        continue;
                    }

                    if (nodeNeighbor == null)
                    {
                        Debug.WriteLine("Null Neighbor detected in FindPath_CycleOnce2 method.");
                        continue;
                    }

                    // Same blocked-step rule as in slot 1, using the calling item's
                    // CanPassOverBlockedAreas.
                    if (!aStarItemCaller.CanPassOverBlockedAreas &&
                        (nodeNeighbor.IsNodeBlocked && !nodeCurrent.IsNodeBlocked))
                        continue;

                    var flag = false;
                    //The cost for this node: 1.4 for a diagonal step, 1.0 for a straight one. Tiles
                    //on the map edge omit neighbours, so the list index does not give the direction.
                    var cost = nodeCurrent.Cost + ((nodeNeighbor.X != nodeCurrent.X && nodeNeighbor.Y != nodeCurrent.Y) ? 1.4f : 1.0f);

                    var neighborPosition = nodeNeighbor.TilePosition;

                    //Retrieve the cost from the tile.
                    float tileCost;
                    AStarGraph.GetNodeCost(neighborPosition.X, neighborPosition.Y, out tileCost);

                    //Get the distance from the goal node.
                    var posNeighbor = new Vector2(neighborPosition.X, neighborPosition.Y);
                    float goalSquaredDelta;
                    Vector2.DistanceSquared(ref posNeighbor, ref goalPoint, out goalSquaredDelta);

                    //The estimate value to get to goal node.
                    var goalEstimate = cost + goalSquaredDelta + tileCost;

                    if ((nodeNeighbor.Status & (NodeStatusFlags.open | NodeStatusFlags.closed)) != 0)
                    {
                        if (goalEstimate < nodeNeighbor.GoalEstimate)
                        {
                            nodeNeighbor.Cost = cost;
                            nodeNeighbor.GoalEstimate = goalEstimate;
                            nodeNeighbor.Parent = nodeCurrent;
                            nodeNeighbor.GoalNode = nodeCurrent.GoalNode;
                        }
                        flag = true;
                    }

                    if (flag)
                        continue;

                    nodeNeighbor.GoalEstimate = goalEstimate;
                    nodeNeighbor.Cost = cost;
                    nodeNeighbor.Parent = nodeCurrent;
                    nodeNeighbor.GoalNode = nodeCurrent.GoalNode;

                    nodeNeighbor.Status = NodeStatusFlags.open;

                    if (_fCheapList2.Count > 0)
                    {
                        var cheapListRoot = _fCheapList2.Root;

                        if (cheapListRoot == null)
                        {
                            _fOpenList2.Add(nodeNeighbor);
                        }
                        else if (nodeNeighbor.TotalCost < cheapListRoot.TotalCost)
                        {
                            _fCheapList2.Add(nodeNeighbor);
                        }
                        else
                        {
                            _fOpenList2.Add(nodeNeighbor);
                        }
                    }
                    else
                    {
                        _fOpenList2.Add(nodeNeighbor);
                    }
                }

                if (nodeCurrent.Status != NodeStatusFlags.closed)
                    nodeCurrent.Status = NodeStatusFlags.closed;

                // Reports failure for slot 2 once both of its heaps are empty after an expansion.
                if (_fOpenList2.Count <= 0 && _fCheapList2.Count <= 0)
                {
                    ClearAll_AStar_Arrays2();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                    return;
                }
            }
        }

        /// <summary>
        /// Same search as FindPath_CycleOnce1, run on slot 3's heaps, goal point, solution list and
        /// stopwatch.
        /// </summary>
        public static void FindPath_CycleOnce3(IAStarItem aStarItemCaller)
        {
            //Reset and start the timer to finish in MaxRevPerRun.
            TimerToSleep3.Reset();
            TimerToSleep3.Start();

            //Get the assigned goal.  Note that this reference changes
            //as the goal changes.
            var goalPoint = new Vector2(_goalPoint3.X, _goalPoint3.Y);

            for (var revCount = 0; revCount < MaxRevPerRun; revCount++)
            {
                //If the timer has exceeded the maximum elapsed amount,
                //reset it and Thread.Sleep so we don't explode frame rate.
                if (TimerToSleep3.Elapsed.TotalMilliseconds >= TimerSleepMax.Milliseconds)
                {
                    Thread.Sleep(1);

                    TimerToSleep3.Reset();
                    TimerToSleep3.Start();
                }

                //Checker fo performance of cheaplist insertions.
                if (_fCheapList3.Count == 0)
                {
                    // Refills slot 3's cheap heap with a batch of 15, or all that is left, as in
                    // slot 1.
                    if (_fOpenList3.Count >= 15)
                    {
                        for (var i = 0; i < 15; i++)
                        {
                            var tmp = _fOpenList3.Root;
                            _fOpenList3.RemoveRoot();

                            if (tmp == null)
                                continue;

                            tmp.Status = NodeStatusFlags.open;
                            _fCheapList3.Add(tmp);
                        }
                    }
                    else
                    {
                        if (_fOpenList3.Count > 0)
                        {
                            for (var i = _fOpenList3.Count; i > 0; i--)
                            {
                                var tmp = _fOpenList3.Root;
                                _fOpenList3.RemoveRoot();

                                if (tmp == null)
                                    continue;

                                tmp.Status = NodeStatusFlags.open;
                                _fCheapList3.Add(tmp);
                            }
                        }
                        else
                        {
                            aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                            return;
                        }
                    }
                }

                if (_fCheapList3.Count == 0)
                    continue;

                var nodeCurrent = _fCheapList3.Root;
                _fCheapList3.RemoveRoot();

                if (nodeCurrent == null)
                {
                    Debug.WriteLine("NodeCurrent is Null in FindPath_CycleOnce3 method.");
                    continue;
                }

                // On reaching the goal, slot 3's route is built in Solution3 and cleared again
                // after FinalizePath has read it.
                if (nodeCurrent.IsGoal())
                {
                    while (nodeCurrent != null)
                    {
                        Solution3.Insert(0, nodeCurrent);
                        nodeCurrent = nodeCurrent.Parent;
                    }

                    FinalizePath(Solution3, aStarItemCaller, _useDirectionOptimization);
                    ClearAll_AStar_Arrays3();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, true);
                    return;
                }

                var nodeCount = nodeCurrent.Neighbors.Count;

                for (var i = 0; i < nodeCount; i++)
                {
                    AStarNode2D nodeNeighbor;

                    try
                    {
                        nodeNeighbor = nodeCurrent.Neighbors[i];
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        Debug.WriteLine("ArgOutRange error in FindPath_CycleOnce3 method.");
                        continue;
                    }

                    if (nodeNeighbor == null)
                    {
                        Debug.WriteLine("Null Neighbor detected in FindPath_CycleOnce3 method.");
                        continue;
                    }

                    // Same blocked-step rule as in slot 1, using the calling item's
                    // CanPassOverBlockedAreas.
                    if (!aStarItemCaller.CanPassOverBlockedAreas &&
                        (nodeNeighbor.IsNodeBlocked && !nodeCurrent.IsNodeBlocked))
                        continue;

                    var flag = false;
                    //The cost for this node: 1.4 for a diagonal step, 1.0 for a straight one. Tiles
                    //on the map edge omit neighbours, so the list index does not give the direction.
                    var cost = nodeCurrent.Cost + ((nodeNeighbor.X != nodeCurrent.X && nodeNeighbor.Y != nodeCurrent.Y) ? 1.4f : 1.0f);

                    var neighborPosition = nodeNeighbor.TilePosition;

                    //Retrieve the cost from the tile.
                    float tileCost;
                    AStarGraph.GetNodeCost(neighborPosition.X, neighborPosition.Y, out tileCost);

                    //Get the distance from the goal node.
                    var posNeighbor = new Vector2(neighborPosition.X, neighborPosition.Y);
                    float goalSquaredDelta;
                    Vector2.DistanceSquared(ref posNeighbor, ref goalPoint, out goalSquaredDelta);

                    //The estimate value to get to goal node.
                    var goalEstimate = cost + goalSquaredDelta + tileCost;

                    if ((nodeNeighbor.Status & (NodeStatusFlags.open | NodeStatusFlags.closed)) != 0)
                    {
                        if (goalEstimate < nodeNeighbor.GoalEstimate)
                        {
                            nodeNeighbor.Cost = cost;
                            nodeNeighbor.GoalEstimate = goalEstimate;
                            nodeNeighbor.Parent = nodeCurrent;
                            nodeNeighbor.GoalNode = nodeCurrent.GoalNode;
                        }
                        flag = true;
                    }

                    if (flag)
                        continue;

                    nodeNeighbor.GoalEstimate = goalEstimate;
                    nodeNeighbor.Cost = cost;
                    nodeNeighbor.Parent = nodeCurrent;
                    nodeNeighbor.GoalNode = nodeCurrent.GoalNode;

                    nodeNeighbor.Status = NodeStatusFlags.open;

                    if (_fCheapList3.Count > 0)
                    {
                        var cheapListRoot = _fCheapList3.Root;

                        if (cheapListRoot == null)
                        {
                            _fOpenList3.Add(nodeNeighbor);
                        }
                        else if (nodeNeighbor.TotalCost < cheapListRoot.TotalCost)
                        {
                            _fCheapList3.Add(nodeNeighbor);
                        }
                        else
                        {
                            _fOpenList3.Add(nodeNeighbor);
                        }
                    }
                    else
                    {
                        _fOpenList3.Add(nodeNeighbor);
                    }
                }

                if (nodeCurrent.Status != NodeStatusFlags.closed)
                    nodeCurrent.Status = NodeStatusFlags.closed;

                // Reports failure for slot 3 once both of its heaps are empty after an expansion.
                if (_fOpenList3.Count <= 0 && _fCheapList3.Count <= 0)
                {
                    ClearAll_AStar_Arrays3();
                    aStarItemCaller.AStarInstanceSearchComplete(aStarItemCaller, false);
                    return;
                }
            }
        }

        #region Heuristic Testing Methods

        /// <summary>
        /// Sum of the axis distances scaled by 10; from (0, 0) to (3, 4) it returns 30 + 40 = 70.
        /// </summary>
        private static Single ManhattanDistance(ref Point a, ref Point b)
        {
            var num1 = a.X - b.X;
            var num2 = a.Y - b.Y;

            //Diagonal and straight cost is multiplied by 10.
            return Math.Abs(num1 * 10f) + Math.Abs(num2 * 10f);
        }

        /// <summary>
        /// Straight-line distance; from (0, 0) to (3, 4) it returns 5.
        /// </summary>
        private static Single EuclideanDistance(ref Point a, ref Point b)
        {
            var num1 = a.X - b.X;
            var num2 = a.Y - b.Y;

            return (Single)(Math.Sqrt(num1 * num1 + num2 * num2));
        }

        /// <summary>
        /// Larger of the two axis distances; from (0, 0) to (3, 4) it returns 4. The int result is
        /// widened to Single on return.
        /// </summary>
        private static Single DiagonalDistance(ref Point a, ref Point b)
        {
            var num1 = a.X - b.X;
            var num2 = a.Y - b.Y;

            return Math.Max(Math.Abs(num1), Math.Abs(num2));
        }

        #endregion

        #region FinalizePath

        /// <summary>
        /// Converts the goal position to tile indices, as the search does. When direction
        /// thinning is off, every node of the route is queued from start to goal, using the
        /// unscaled coordinates.
        /// </summary>
        private static void FinalizePath(List<AStarNode2D> fSolution, IAStarItem aStarItemCaller, Boolean useDirectionOptimization)
        {
            // The goal is scaled and clamped by ConvertCordsToPathScale and truncated to tile
            // indexes. Only OptimizePath uses the result, to place the final point.
            var goal = aStarItemCaller.GoalPosition;
            Vector3 goalPos;
            ConvertCordsToPathScale(ref goal, out goalPos);
            var mDestX = (int)goalPos.X;
            var mDestY = (int)goalPos.Z;
            //If UseDirectionOptimization is set to true then "OptimizePath" will be called
            //to try and optimize the path, otherwise, a solution will be provided to 
            //the IAstarItem objects solution queue.

            #region UseDirectionOptimization

            if (useDirectionOptimization)
            {
                // OptimizePath empties fSolution once it is done, and ClearAll_AStar_ArraysN in
                // the caller clears it again afterwards.
                OptimizePath(fSolution, aStarItemCaller.SolutionFinal, mDestX, mDestY);
                return;
            }

            #endregion

            // Every node is queued from start to goal at its unscaled position, with Y fixed at 0.
            var solutionCount = fSolution.Count;

            for (var i = 0; i < solutionCount; i++)
            {
                var tmpVec3 = new Vector3
                                  {
                                      X = fSolution[i].UnScaledX,
                                      Y = 0,
                                      Z = fSolution[i].UnScaledY,
                                  };

                // Enqueue appends; the queue is not emptied here, so any points the item has not
                // yet taken stay ahead of this route.
                aStarItemCaller.SolutionFinal.Enqueue(tmpVec3);
            }
        }

        /// <summary>
        /// This method will at present time cycle through all of the nodes in the fSolution
        /// and depending on the direction they are going in will add them to a new optimized
        /// queue.
        /// </summary>
        /// <param name="fSolution"></param>
        /// <param name="solutionFinal"></param>
        /// <param name="mDestX"></param>
        /// <param name="mDestY"></param>
        private static void OptimizePath(List<AStarNode2D> fSolution,
            LocklessQueue<Vector3> solutionFinal, Int32 mDestX, Int32 mDestY)
        {
            //Get the initial, current solutions count.
            var fSolutionCount = fSolution.Count; 

            //If the fSolutionCount doesn't equal the array size resize the array.
            if (_fSolution2.Length != fSolutionCount)
                Array.Resize(ref _fSolution2, fSolutionCount);

            //Copy the fSolution into an array.
            fSolution.CopyTo(_fSolution2, 0);

            //Since we can't loop backwards through a list.
            var tmpFSolutionEnumerator = fSolution.GetEnumerator();

            //Since we can't loop backwards with NGeneric Tree node.
            var tmpArrayEnumerator = _fSolution2.GetEnumerator();

            // Walks the list and the copied array together, with the array enumerator one step
            // ahead, so tmpNode is node i and curNode2D node i + 1. A node is queued only when its
            // step to the next node differs from the previous step. For (0,0), (1,0), (2,0),
            // (3,1), (4,2) the steps are East, East, NorthEast, NorthEast; (0,0) and (2,0) are
            // queued, then the goal for the last node.
            var currDirection = "None";
            // Starting from "None" means the first node always differs and is always queued.
            var lastDirection = "None";

            // This extra MoveNext puts the array enumerator on element 0, so inside the loop it
            // always points one element past the list enumerator.
            tmpArrayEnumerator.MoveNext();
            AStarNode2D curNode2D = null;
            var reachedArrayEnd = false;
            // The array was resized and copied to match fSolution, so both hold the same nodes in
            // the same order.
            while (tmpFSolutionEnumerator.MoveNext())
            {
                var tmpNode = tmpFSolutionEnumerator.Current;

                // Only the last list element finds no next array element. It then takes the goal
                // branch below, and reachedArrayEnd stays true from then on.
                if (tmpArrayEnumerator.MoveNext())
                    curNode2D = (AStarNode2D)tmpArrayEnumerator.Current;
                else
                    reachedArrayEnd = true;

                if (!reachedArrayEnd)
                {

                    //This will get the direction that the node is heading to.
                    if (tmpNode.X < curNode2D.X && tmpNode.Y == curNode2D.Y)
                        currDirection = "East";
                    // The labels follow the sign of the step; a step to a larger X is labelled
                    // East. When two consecutive nodes share a position no test matches,
                    // currDirection keeps its last value and that node is not queued.
                    if (tmpNode.X > curNode2D.X && tmpNode.Y == curNode2D.Y)
                        currDirection = "West";
                    if (tmpNode.X == curNode2D.X && tmpNode.Y < curNode2D.Y)
                        currDirection = "North";
                    if (tmpNode.X == curNode2D.X && tmpNode.Y > curNode2D.Y)
                        currDirection = "South";
                    if (tmpNode.X < curNode2D.X && tmpNode.Y < curNode2D.Y)
                        currDirection = "NorthEast";
                    if (tmpNode.X > curNode2D.X && tmpNode.Y < curNode2D.Y)
                        currDirection = "NorthWest";
                    if (tmpNode.X < curNode2D.X && tmpNode.Y > curNode2D.Y)
                        currDirection = "SouthEast";
                    if (tmpNode.X > curNode2D.X && tmpNode.Y > curNode2D.Y)
                        currDirection = "SouthWest";

                    //If the two directions are the same then don't add this node.
                    if (currDirection != lastDirection)
                    {
                        // Queued points use the node's unscaled position with Y set to 0, as in
                        // FinalizePath.
                        var tmpVec3 = new Vector3
                                          {
                                              X = tmpNode.UnScaledX,
                                              Y = 0,
                                              Z = tmpNode.UnScaledY,
                                          };

                        //This will optimize the path, i.e., remove unnecessary nodes.
                        solutionFinal.Enqueue(tmpVec3);
                    }

                    //Update the last direction.
                    lastDirection = currDirection;
                }
                else
                {
                    //The last node doesn't have a grand parent, including this
                    //tedious piece of code will cause the AStar algorithm to 
                    //path find to here for some reason!
                    //Since we have just finished the path, add the goal node 
                    //here to give it a smooth finish.
                    var goalNode = new AStarNode2D(null, null, 0, mDestX, mDestY);

                    // The last node is replaced by a temporary node at the goal tile from mDestX
                    // and mDestY, built only to read its unscaled coordinates.
                    var tmpVec3 = new Vector3
                    {
                        X = goalNode.UnScaledX,
                        Y = 0,
                        Z = goalNode.UnScaledY,
                    };

                    solutionFinal.Enqueue(tmpVec3);
                }
            }

            // Empties the caller's solution list; the scratch array keeps its copy until the next
            // call resizes or overwrites it.
            fSolution.Clear();
        }

        #endregion

        #region ReSetMethods

        /// <summary>
        /// Empties slot 1's heaps and solution list and leaves the tiles alone. The null checks let
        /// it run after Dispose; any exception is only logged.
        /// </summary>
        private static void ClearAll_AStar_Arrays1()
        {
            try
            {
                if (_fOpenList1 != null)
                    _fOpenList1.Clear();

                if (_fCheapList1 != null)
                    _fCheapList1.Clear();
                
                if (Solution1 != null)
                    Solution1.Clear();
            }
            catch (Exception ex)
            {
                // Logs the inner exception's message when there is one, otherwise a fixed text.
                if (ex.InnerException != null)
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays: {0}", ex.InnerException.Message);
                else
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays.");
            }
        }

        /// <summary>
        /// Same clearing for slot 2.
        /// </summary>
        private static void ClearAll_AStar_Arrays2()
        {
            try
            {
                if (_fOpenList2 != null)
                    _fOpenList2.Clear();

                if (_fCheapList2 != null)
                    _fCheapList2.Clear();

                if (Solution2 != null)
                    Solution2.Clear();
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays: {0}", ex.InnerException.Message);
                else
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays.");
            }
        }

        /// <summary>
        /// Same clearing for slot 3.
        /// </summary>
        private static void ClearAll_AStar_Arrays3()
        {
            try
            {
                if (_fOpenList3 != null)
                    _fOpenList3.Clear();

                if (_fCheapList3 != null)
                    _fCheapList3.Clear();

                if (Solution3 != null)
                    Solution3.Clear();
            }
            catch (Exception ex)
            {
                if (ex.InnerException != null)
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays: {0}", ex.InnerException.Message);
                else
                    Debug.WriteLine("Method Error: ClearAll_AStar_Arrays.");
            }
        }

        /// <summary>
        /// Empties all three slots and all three tile lists. The lists still exist, so
        /// InitAStarArrays will not rebuild them; ReInitMapTileArrays must refill the tiles before
        /// the next FindPath_SetNodes call.
        /// </summary>
        public static void ClearForLevelReload()
        {
            ClearAll_AStar_Arrays1();
            ClearAll_AStar_Arrays2();
            ClearAll_AStar_Arrays3();
            _aStarMapTiles1.Clear();
            _aStarMapTiles2.Clear();
            _aStarMapTiles3.Clear();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Nulls all six heaps and three solution lists, which InitAStarArrays creates again on its
        /// next run. Tile lists, read-only views and the offset table are kept. Because the fields
        /// are static, disposing any one instance removes them for every instance.
        /// </summary>
        private static void Dispose(Boolean disposing)
        {
            try
            {
                if (!disposing)
                    return;

                // Nodes left in the open heaps are cleared without being disposed.
                if (_fOpenList1 != null)
                {
                    _fOpenList1.Clear();
                    _fOpenList1 = null;
                }

                if (_fOpenList2 != null)
                {
                    _fOpenList2.Clear();
                    _fOpenList2 = null;
                }

                if (_fOpenList3 != null)
                {
                    _fOpenList3.Clear();
                    _fOpenList3 = null;
                }

                if (_fCheapList1 != null)
                {
                    // Nodes still in a cheap heap are disposed before the heap is cleared. These
                    // nodes are the same objects held in the slot's tile list.
                    foreach (var t in _fCheapList1)
                    {
                        if (t != null)
                            t.Dispose(true);
                    }

                    _fCheapList1.Clear();
                    _fCheapList1 = null;
                }

                if (_fCheapList2 != null)
                {
                    foreach (var t in _fCheapList2)
                    {
                        if (t != null)
                            t.Dispose(true);
                    }

                    _fCheapList2.Clear();
                    _fCheapList2 = null;
                }

                if (_fCheapList3 != null)
                {
                    foreach (var t in _fCheapList3)
                    {
                        if (t != null)
                            t.Dispose(true);
                    }

                    _fCheapList3.Clear();
                    _fCheapList3 = null;
                }

                if (Solution1 != null)
                {
                    Solution1.Clear();
                    Solution1 = null;
                }

                if (Solution2 != null)
                {
                    Solution2.Clear();
                    Solution2 = null;
                }

                if (Solution3 != null)
                {
                    Solution3.Clear();
                    Solution3 = null;
                }
            }
            catch
            {
                Debug.WriteLine("Method Error: In Astar classes Dispose method.");
            }
        }

        /// <summary>
        /// Runs the static clean-up, so it acts on state shared by all instances, not just this
        /// one.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion      

        #region Comparison

        //Our Comparison class so that the heap knows how to compare.
        private class Comparison : IComparer<AStarNode2D>
        {
            /// <summary>
            /// Orders nodes by AStarNode2D.CompareTo. Two nulls compare equal, and a null sorts
            /// before any node, so in these min-heaps a null would come out as Root first; the
            /// search loops skip null roots.
            /// </summary>
            public Int32 Compare(AStarNode2D object1, AStarNode2D object2)
            {
                if (object1 == null)
                {
                    if (object2 == null)
                        return 0;
                    return -1;
                }

                if (object2 == null)
                    return 1;

                return object1.CompareTo(object2);
            }
        }

        #endregion

        #region Structs

        /// <summary>
        /// Mutable struct used only as a local in GetClosestCornerNode, so the writes to Node and
        /// to the goal field made there change the locals themselves.
        /// </summary>
        private struct Corner
        {
            private Vector2 _goalNode;
            public Vector2 Node;

            public Corner(Int32 mX, Int32 mY)
            {
                Node = new Vector2 {X = mX, Y = mY};

                // Both fields are set here because a struct constructor has to assign every field
                // before it returns.
                _goalNode = new Vector2();
            }

            /// <summary>
            /// Stores the other point and returns the straight-line distance to Node; from (3, 3)
            /// to (5, 5) it gives about 2.83.
            /// </summary>
            public void Distance(ref Int32 mX, ref Int32 mY, out Single result)
            {
                _goalNode.X = mX;
                _goalNode.Y = mY;

                Vector2.Distance(ref _goalNode, ref Node, out result);
            }
        }

        /// <summary>
        /// Value type holding one x and y offset from a tile to a neighbour.
        /// </summary>
        private struct PossibleNeighborPoint
        {
            public int X;
            public int Y;
        }

        #endregion
    }
}
