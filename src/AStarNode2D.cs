using System.Collections.Generic;
using AStarComponentLibrary.AStarAlgorithm.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics.PackedVector;

namespace AStarComponentLibrary.AStarAlgorithm
{
  /// <summary>
  /// Represents a PF State on the map
  /// </summary>
  public sealed class AStarNode2D : System.IComparable<AStarNode2D>
  {
    internal NodeStatusFlags Status;
    private readonly List<AStarNode2D> _neighbors;
    internal bool IsNodeBlocked;

    private int _fx, _fy;
    /// <summary>
    /// Stored as 16-bit halves to save memory; values lose precision and large costs can round or
    /// overflow to infinity when packed.
    /// </summary>
    private HalfSingle _cost;
    private HalfSingle _fGoalEstimate;

    /// <summary>
    /// Node neighbor list
    /// </summary>
    public List<AStarNode2D> Neighbors
    {
      get { return (_neighbors); }
    }

    /// <summary>
    /// X position on the map
    /// </summary>
    public int X
    {
      get { return _fx; }
      set
      {
        // Range is 0 to NodeArraySize inclusive, so the bound itself is allowed; with size 57, 57
        // passes and 58 throws.
        if (value > AStarGraph.NodeArraySize || value < 0)
          throw new System.OverflowException("AStarNode2D X value is outside allowable range!");
        _fx = value;
      }
    }

    /// <summary>
    /// Y position on the map.
    /// </summary>
    public int Y
    {
      get { return _fy; }
      set
      {
        if (value > AStarGraph.NodeArraySize || value < 0)
          throw new System.OverflowException("AStarNode2D Y value is outside allowable range!");
        _fy = value;
      }
    }

    public int UnScaledX
    {
      // Converts tile index to world units; with stride 90, X = 3 gives 270.
      get { return _fx * AStarGraph.NodeStride; }
    }
    public int UnScaledY
    {
      get { return _fy * AStarGraph.NodeStride; }
    }
    public Point TilePosition
    {
      get { return new Point(_fx, _fy); }
    }

    /// <summary>
    /// The node prior to this one in the search
    /// </summary>
    public AStarNode2D Parent { get; set; }

    /// <summary>
    /// The movement cost to move from the parent to this node
    /// </summary>
    public float Cost
    {
      get { return UnPackFloat(ref _cost); }
      set { PackFloat(value, out _cost); }
    }

    /// <summary>
    /// The estimated distance to the goal
    /// </summary>
    public float GoalEstimate
    {
      get { return UnPackFloat(ref _fGoalEstimate); }
      set { PackFloat(value, out _fGoalEstimate); }
    }

    /// <summary>
    /// The sum of the cost to move and the goal distance estimate
    /// </summary>
    public float TotalCost
    {
      // Sum of the two rounded halves, so nodes close in cost can compare equal.
      get { return Cost + GoalEstimate; }
    }

    /// <summary>
    /// The goal node we are trying to reach
    /// </summary>
    public AStarNode2D GoalNode { get; set; }

    /// <summary>
    /// Constructs the node
    /// </summary>
    public AStarNode2D()
    {
      _neighbors = new List<AStarNode2D>(8);
    }
    /// <summary>
    /// Constructs a node with full parameters
    /// </summary>
    /// <param name="aParent">The node that precedes this node</param>
    /// <param name="aGoalNode">The goal node of the search</param>
    /// <param name="aCost">The cost to move to this node from the parent</param>
    /// <param name="ax">The x position of the node</param>
    /// <param name="ay">The y position of the node</param>
    public AStarNode2D(AStarNode2D aParent, AStarNode2D aGoalNode, float aCost, int ax, int ay)
    {
      _neighbors = new List<AStarNode2D>(8);
      X = ax;
      Y = ay;
      Parent = aParent;
      Cost = aCost;
      GoalNode = aGoalNode;
    }

    /// <summary>
    /// Determines if this node is the same as another
    /// </summary>
    /// <param name="aNode">The node to compare it to</param>
    /// <returns>True if they are the same</returns>
    public bool IsSameState(AStarNode2D aNode)
    {
      if (aNode == null)
        return false;
      return aNode.X == _fx && aNode.Y == _fy;
    }

    /// <summary>
    /// Determines if this node is the goal.
    /// </summary>
    /// <returns>True if it is the goal</returns>
    public bool IsGoal()
    {
      return IsSameState(GoalNode);
    }

    private static void PackFloat(float inFloat, out HalfSingle newHalfSingle)
    {
      newHalfSingle = new HalfSingle(inFloat);
    }
    private static float UnPackFloat(ref HalfSingle halfSingle)
    {
      return halfSingle.ToSingle();
    }

    /// <summary>
    /// Equality is by grid position only, while GetHashCode stays per object, so equal nodes can
    /// hash differently in a hash-based collection.
    /// </summary>
    public bool Equals(AStarNode2D astarNode)
    {
      return IsSameState(astarNode);
    }
    public override int GetHashCode()
    {
      return base.GetHashCode();
    }

    public int CompareTo(AStarNode2D astarNode)
    {
      // Orders by total cost only; a null argument throws.
      return TotalCost.CompareTo(astarNode.TotalCost);
    }
    /// <summary>
    /// Also disposes every neighbour, and they dispose their own neighbours in turn; the list is
    /// cleared before that pass, so a neighbour that links back finds it empty.
    /// </summary>
    public void Dispose(bool disposing)
    {
      if (!disposing) return;

      if (_neighbors != null)
      {
        AStarNode2D[] neighbors = _neighbors.ToArray();
        _neighbors.Clear();
        for (int i = 0; i < neighbors.Length; i++)
        {
          neighbors[i].Dispose(true);
        }
      }

      Parent = null;
      GoalNode = null;
    }
  }
}
