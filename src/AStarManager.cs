/*
 * Paths are found on three background worker threads, with all queues, events and counters held in
 * static fields, so every instance shares them. A request given to FindPath_Init waits in an
 * intake queue until the next Update, when ProcessSearchRequests hands the waiting requests out
 * round-robin to three per-worker queues. Each worker polls its own queue every 10 ms, takes one
 * request under the shared lock, runs its own numbered AStarAlgorithm set-nodes and cycle-once
 * pair on it, and then sets its end event. PumpUpdateThreads and
 * WaitForThreadsToFinishCurrentFrame let a caller signal the workers and then wait briefly on
 * those end events each frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using AStarInterfaces.AStarAlgorithm;
using AStarInterfaces.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using TWEngine;

namespace AStarComponentLibrary.AStarAlgorithm
{
  public sealed class AStarManager : GameComponent, IAStarManager, ICommonInitilization, IDisposable
  {
    private static IgnoreOccupiedBy _ignoreOccupiedByFlag;
    /// <summary>
    /// Intake queue filled by FindPath_Init; the three numbered queues that follow each belong to
    /// one worker thread, and CommonInitilization replaces all four.
    /// </summary>
    private static volatile Queue<IAStarItem> _searchRequests;
    private static volatile Queue<IAStarItem> _searchRequests1;
    private static volatile Queue<IAStarItem> _searchRequests2;
    private static volatile Queue<IAStarItem> _searchRequests3;
    private static AStarAlgorithm _aStarSolutionEngines;
    /// <summary>
    /// Round-robin cursor for the worker that gets the next request; _aStarThreadEngineToRun is a
    /// separate cursor used only by PumpUpdateThreads.
    /// </summary>
    private static AStarThreadEngine _aStarThreadEngineToUse = AStarThreadEngine.Engine1;
    private static AStarThreadEngine _aStarThreadEngineToRun = AStarThreadEngine.Engine1;

    private Thread _pathFindingThread1;
    private Thread _pathFindingThread2;
    private Thread _pathFindingThread3;

    /// <summary>
    /// Volatile so each worker loop sees the flag set by Dispose on its next pass.
    /// </summary>
    private static volatile bool _isStopping;
    /// <summary>
    /// Guards every enqueue and dequeue on the four queues, across all instances.
    /// </summary>
    private static readonly object SearchRequestsThreadLock = new object();

    private static AutoResetEvent _pathFindingThread1Start;
    private static AutoResetEvent _pathFindingThread2Start;
    private static AutoResetEvent _pathFindingThread3Start;

    private static AutoResetEvent _pathFindingThread1End;
    private static AutoResetEvent _pathFindingThread2End;
    private static AutoResetEvent _pathFindingThread3End;

    /// <summary>
    /// The values must stay consecutive, because both cursors step with +1 and wrap from Engine3
    /// back to Engine1.
    /// </summary>
    private enum AStarThreadEngine
    {
      Engine1 = 1,
      Engine2 = 2,
      Engine3 = 3
    }
    public static bool UseDirectionOptimization { get; set; }

    private readonly AStarGraph _aStarGraph;
    public IAStarGraph IAStarGraph
    {
      get { return (_aStarGraph); }
    }
    /// <summary>
    /// With a null game, CommonInitilization is skipped, so no queues or threads exist until it is
    /// called by hand.
    /// </summary>
    public AStarManager()
      : this(null)
    {
    }
    public AStarManager(Game game)
      : this(game, 57, 90, false)
    {
    }
    /// <summary>
    /// Graph sizes and the direction flag are set before any thread starts; the threads only start
    /// when a game is supplied.
    /// </summary>
    public AStarManager(Game game, int nodeArraySize, int nodeStride, bool useDirectionOptimization)
      : base(game)
    {
      _aStarGraph = new AStarGraph();
      IAStarGraph.NodeArraySize = nodeArraySize;
      IAStarGraph.NodeStride = nodeStride;
      UseDirectionOptimization = useDirectionOptimization;

      if (game != null)
        CommonInitilization(game);
    }
    /// <summary>
    /// Any exception thrown by the base Initialize is swallowed here.
    /// </summary>
    public override void Initialize()
    {
      try
      {
        base.Initialize();
      }
      catch (Exception)
      {
      }
    }
    /// <summary>
    /// Events start unsignalled, and the threads are background threads, so they do not keep the
    /// process alive; each call replaces the static queues and events and starts three more
    /// threads.
    /// </summary>
    public void CommonInitilization(Game game)
    {
      _searchRequests = new Queue<IAStarItem>();
      _searchRequests1 = new Queue<IAStarItem>();
      _searchRequests2 = new Queue<IAStarItem>();
      _searchRequests3 = new Queue<IAStarItem>();

      _pathFindingThread1Start = new AutoResetEvent(false);
      _pathFindingThread2Start = new AutoResetEvent(false);
      _pathFindingThread3Start = new AutoResetEvent(false);

      _pathFindingThread1End = new AutoResetEvent(false);
      _pathFindingThread2End = new AutoResetEvent(false);
      _pathFindingThread3End = new AutoResetEvent(false);

      _pathFindingThread1 = new Thread(PathFindingThreadMethod1)
      {
        Name = "AStar-PathFindingThread-1",
        IsBackground = true
      };
      _pathFindingThread1.Start();

      _pathFindingThread2 = new Thread(PathFindingThreadMethod2)
      {
        Name = "AStar-PathFindingThread-2",
        IsBackground = true
      };
      _pathFindingThread2.Start();

      _pathFindingThread3 = new Thread(PathFindingThreadMethod3)
      {
        Name = "AStar-PathFindingThread-3",
        IsBackground = true
      };
      _pathFindingThread3.Start();
    }
    /// <summary>
    /// Sets the static node size first, then builds the algorithm instance at that size.
    /// </summary>
    public static void InitAStarEngines(int nodeArraySize)
    {
      AStarGraph.NodeArraySize = nodeArraySize;
      _aStarSolutionEngines = new AStarAlgorithm(nodeArraySize);
    }
    void IAStarManager.InitAStarEngines(int nodeArraySize)
    {
      InitAStarEngines(nodeArraySize);
    }
    /// <summary>
    /// Unlike InitAStarEngines, this only resizes the tile arrays and keeps the current algorithm
    /// instance.
    /// </summary>
    public static void ReInitAStarArrays(int nodeArraySize)
    {
      AStarGraph.NodeArraySize = nodeArraySize;
      AStarAlgorithm.ReInitMapTileArrays(nodeArraySize);
    }
    void IAStarManager.ReInitAStarArrays(int nodeArraySize)
    {
      ReInitAStarArrays(nodeArraySize);
    }
    /// <summary>
    /// Queues are emptied, under the lock the workers dequeue with, before the algorithm and graph
    /// are cleared, so no worker picks up an old request for the new level; arrays are then
    /// rebuilt at the current size.
    /// </summary>
    public void ClearForLevelReload()
    {
      lock (SearchRequestsThreadLock)
      {
        _searchRequests.Clear();
        _searchRequests1.Clear();
        _searchRequests2.Clear();
        _searchRequests3.Clear(); 
      }

      AStarAlgorithm.ClearForLevelReload();
      IAStarGraph.ClearForLevelReload();

      ReInitAStarArrays(IAStarGraph.NodeArraySize);
    }
    /// <summary>
    /// Each frame, requests queued since the last Update are moved to the worker queues before the
    /// base update runs.
    /// </summary>
    public override void Update(GameTime gameTime)
    {
      ProcessSearchRequests();
      base.Update(gameTime);
    }
    /// <summary>
    /// The cursor steps before it is used, so from its start value of Engine1 the first call picks
    /// Engine2, then Engine3, then wraps to Engine1. Only the chosen worker gets its start event,
    /// and only if its queue is non-empty; each other worker gets its end event instead, so a later
    /// wait on it returns at once. This reads the queue counts directly, so it needs
    /// CommonInitilization to have run.
    /// </summary>
    public static void PumpUpdateThreads()
    {
      _aStarThreadEngineToRun = _aStarThreadEngineToRun + 1;
      if (_aStarThreadEngineToRun > AStarThreadEngine.Engine3)
        _aStarThreadEngineToRun = AStarThreadEngine.Engine1;

      if (_searchRequests1.Count > 0 && _aStarThreadEngineToRun == AStarThreadEngine.Engine1)
        _pathFindingThread1Start.Set();
      else
        _pathFindingThread1End.Set();

      if (_searchRequests2.Count > 0 && _aStarThreadEngineToRun == AStarThreadEngine.Engine2)
        _pathFindingThread2Start.Set();
      else
        _pathFindingThread2End.Set();

      if (_searchRequests3.Count > 0 && _aStarThreadEngineToRun == AStarThreadEngine.Engine3)
        _pathFindingThread3Start.Set();
      else
        _pathFindingThread3End.Set();
    }
    /// <summary>
    /// Each wait gives up after 50 ms, so a frame blocks here for at most about 150 ms; a signal
    /// consumed here resets its auto-reset event.
    /// </summary>
    public static void WaitForThreadsToFinishCurrentFrame()
    {
      _pathFindingThread1End.WaitOne(50);
      _pathFindingThread2End.WaitOne(50);
      _pathFindingThread3End.WaitOne(50);
    }
    /// <summary>
    /// Worker 1 loop: takes one request per pass from its own queue and runs one search cycle on
    /// it, then sets its end event for the frame wait; the start event is not waited on here.
    /// </summary>
    private static void PathFindingThreadMethod1()
    {
      LicenseHelper licenseHelper = new LicenseHelper();
      if (!licenseHelper.Check(true)) return;

      while (_isStopping == false)
      {
        try
        {
          // Count is read outside the lock, and the lock is taken only for the dequeue; the node
          // setup must run before the single search cycle.
          if (_searchRequests1.Count > 0)
          {
            IAStarItem item;
            lock (SearchRequestsThreadLock)
            {
              item = _searchRequests1.Dequeue();
            }
            AStarAlgorithm.FindPath_SetNodes1(item, item.SetAdjToClosestNode);
            AStarAlgorithm.FindPath_CycleOnce1(item);
            _pathFindingThread1End.Set();
          }
        }
        catch
        {
          Debug.WriteLine("AStarEngine-1 Thread Try-Catch error.");
        }
        
        Thread.Sleep(10);
      }
    }
    /// <summary>
    /// Same loop as worker 1, using queue 2, the engine-2 algorithm methods and end event 2.
    /// </summary>
    private static void PathFindingThreadMethod2()
    {
      LicenseHelper licenseHelper = new LicenseHelper();
      if (!licenseHelper.Check(true)) return;

      while (_isStopping == false)
      {
        try
        {
          if (_searchRequests2.Count > 0)
          {
            IAStarItem item;
            lock (SearchRequestsThreadLock)
            {
              item = _searchRequests2.Dequeue();
            }
            AStarAlgorithm.FindPath_SetNodes2(item, item.SetAdjToClosestNode);
            AStarAlgorithm.FindPath_CycleOnce2(item);
            _pathFindingThread2End.Set();
          } 
        }
        catch
        {
          Debug.WriteLine("AStarEngine-2 Thread Try-Catch error.");
        }

        Thread.Sleep(10);
      }
    }
    /// <summary>
    /// Same loop as worker 1, using queue 3, the engine-3 algorithm methods and end event 3.
    /// </summary>
    private static void PathFindingThreadMethod3()
    {
      LicenseHelper licenseHelper = new LicenseHelper();
      if (!licenseHelper.Check(true)) return;

      while (_isStopping == false)
      {
        try
        {
          if (_searchRequests3.Count > 0)
          {
            IAStarItem item;
            lock (SearchRequestsThreadLock)
            {
              item = _searchRequests3.Dequeue();
            }
            AStarAlgorithm.FindPath_SetNodes3(item, item.SetAdjToClosestNode);
            AStarAlgorithm.FindPath_CycleOnce3(item);
            _pathFindingThread3End.Set();
          }
        }
        catch
        {
          Debug.WriteLine("AStarEngine-3 Thread Try-Catch error.");
        }

        Thread.Sleep(10);
      }
    }
    /// <summary>
    /// Only queues the item; no search starts until the next Update dispatches it. If the license
    /// check fails, the item is dropped without notice.
    /// </summary>
    public void FindPath_Init(IAStarItem aStarItem)
    {
      LicenseHelper licenseHelper = new LicenseHelper();
      if (!licenseHelper.Check(false)) return;

      lock (SearchRequestsThreadLock)
      {
        _searchRequests.Enqueue(aStarItem);
      }
    }
    /// <summary>
    /// Example: with the cursor at Engine2 and three items waiting, they go to queues 2, 3 and 1,
    /// and the cursor ends back at Engine2 for the next call.
    /// </summary>
    private static void ProcessSearchRequests()
    {
      if (_searchRequests == null) return;
      if (_searchRequests.Count == 0) return;

      lock (SearchRequestsThreadLock)
      {
        while (_searchRequests.Count > 0)
        {
          IAStarItem aStarItem = _searchRequests.Dequeue();
          // A null item is skipped without moving the cursor.
          if (aStarItem == null)
            continue;

          _ignoreOccupiedByFlag = aStarItem.IgnoreOccupiedByFlag;

          switch (_aStarThreadEngineToUse)
          {
            case AStarThreadEngine.Engine1:
              _searchRequests1.Enqueue(aStarItem);
              break;

            case AStarThreadEngine.Engine2:
              _searchRequests2.Enqueue(aStarItem);
              break;

            case AStarThreadEngine.Engine3:
              _searchRequests3.Enqueue(aStarItem);
              break;
          }

          _aStarThreadEngineToUse = _aStarThreadEngineToUse + 1;
          if (_aStarThreadEngineToUse > AStarThreadEngine.Engine3)
            _aStarThreadEngineToUse = AStarThreadEngine.Engine1;
        }
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// The stop flag is set before anything else, so no worker starts another pass. Join blocks
    /// until each worker leaves its loop, which can take up to one 10 ms sleep. The base Dispose
    /// runs in finally, even if shutdown throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      try
      {
        _isStopping = true;

        if (disposing)
        {
          _isStopping = true;

          if (_pathFindingThread1 != null)
          {
            _pathFindingThread1Start.Set();
            _pathFindingThread1.Join();
            _pathFindingThread1 = null;
          }
          if (_pathFindingThread2 != null)
          {
            _pathFindingThread2Start.Set();
            _pathFindingThread2.Join();
            _pathFindingThread2 = null;
          }
          if (_pathFindingThread3 != null)
          {
            _pathFindingThread3Start.Set();
            _pathFindingThread3.Join();
            _pathFindingThread3 = null;
          }

          if (_searchRequests1 != null)
          {
            _searchRequests1.Clear();
            _searchRequests1 = null;
          }
          if (_aStarSolutionEngines != null)
            _aStarSolutionEngines.Dispose();
          if (_searchRequests2 != null)
          {
            _searchRequests2.Clear();
            _searchRequests2 = null;
          }
          if (_searchRequests3 != null)
          {
            _searchRequests3.Clear();
            _searchRequests3 = null;
          }
          _searchRequests1 = null;
          _searchRequests2 = null;
          _searchRequests3 = null;
          _aStarSolutionEngines = null;
        }
      }
      finally
      {
        base.Dispose(disposing);
      }
    }
  }
}
