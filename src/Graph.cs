/*
 * Stores PathNode values in a fixed-size array, with the int key used directly as the slot index,
 * and a parallel flag array that marks which slots hold a node. A key outside the array is
 * rejected by Add and the indexer and reported as absent by the other lookups. Writes and full
 * scans take a lock that is static, so all Graph instances share it, while single-key reads take
 * no lock. Count, Keys, Values, CopyTo and enumeration scan every slot on each call.
 */
using System;
using System.Collections.Generic;
using AStarInterfaces.AStarAlgorithm.Structs;

namespace AStarComponentLibrary.AStarAlgorithm
{
  internal class Graph : IDictionary<int, PathNode>
  {
    private static readonly object ThreadLock = new object();
    private readonly PathNode[] _pathNodes;
    private readonly bool[] _containsKey;

    /// <summary>
    /// Two is added to each side before squaring; for example, 57 becomes 59, which gives 3481
    /// slots.
    /// </summary>
    public Graph(int nodeArraySize)
    {
      nodeArraySize += 2;
      _pathNodes = new PathNode[nodeArraySize * nodeArraySize];
      _containsKey = new bool[nodeArraySize * nodeArraySize];
    }
    /// <summary>
    /// Builds a list of its own on each call, so two enumerations at once do not disturb each other.
    /// </summary>
    public IEnumerator<KeyValuePair<int, PathNode>> GetEnumerator()
    {
      List<KeyValuePair<int, PathNode>> items = new List<KeyValuePair<int, PathNode>>();

      lock (ThreadLock)
      {
        for (int index = 0; index < _pathNodes.Length; index++)
        {
          // skip slots that hold no node
          if (!_containsKey[index])
            continue;

          // create the key value pair
          KeyValuePair<int, PathNode> itemPair = new KeyValuePair<int, PathNode>(index, _pathNodes[index]);

          // add to the collection
          items.Add(itemPair);
        }
      }

      return items.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    public void Add(KeyValuePair<int, PathNode> item)
    {
      int key = item.Key;
      PathNode value = item.Value;
      Add(key, value);
    }
    /// <summary>
    /// Resets nodes and flags without taking the lock.
    /// </summary>
    public void Clear()
    {
      Array.Clear(_pathNodes, 0, _pathNodes.Length);
      Array.Clear(_containsKey, 0, _containsKey.Length);
    }
    public bool Contains(KeyValuePair<int, PathNode> item)
    {
      int key = item.Key;
      return ContainsKey(key);
    }
    /// <summary>
    /// Occupied entries are written packed from arrayIndex, so the array needs room for Count items
    /// after that point.
    /// </summary>
    public void CopyTo(KeyValuePair<int, PathNode>[] array, int arrayIndex)
    {
      lock (ThreadLock)
      {
        for (int index = 0; index < _pathNodes.Length; index++)
        {
          if (!_containsKey[index])
            continue;

          array[arrayIndex++] = new KeyValuePair<int, PathNode>(index, _pathNodes[index]);
        }
      }
    }
    public bool Remove(KeyValuePair<int, PathNode> item)
    {
      int key = item.Key;
      return Remove(key);
    }
    /// <summary>
    /// Builds the full Keys list to count it, so each call costs one pass over all slots.
    /// </summary>
    public int Count
    {
      get { return Keys.Count; }
    }
    public bool IsReadOnly
    {
      get { return false; }
    }
    public bool ContainsKey(int key)
    {
      if (key < 0 || key >= _pathNodes.Length)
        return (false);

      return (_containsKey[key]);
    }
    /// <summary>
    /// An existing key is overwritten without error, unlike the usual dictionary Add.
    /// </summary>
    public void Add(int key, PathNode value)
    {
      if (key < 0 || key >= _pathNodes.Length)
        throw new ArgumentOutOfRangeException("key");

      lock (ThreadLock)
      {
        _pathNodes[key] = value;
        _containsKey[key] = true;
      }
    }
    public bool Remove(int key)
    {
      if (key < 0 || key >= _pathNodes.Length)
        return (false);

      bool removed;
      lock (ThreadLock)
      {
        // Only the flag is cleared; the stale node stays in the slot, but the indexer no longer
        // returns it.
        removed = _containsKey[key];
        _containsKey[key] = false;
      }
      return (removed);
    }
    /// <summary>
    /// An out-of-range key returns false and outputs slot 0. An in-range key outputs whatever is in
    /// the slot, which may be a node left behind by Remove, so only the return value tells whether
    /// the key is present.
    /// </summary>
    public bool TryGetValue(int key, out PathNode value)
    {
      if (key < 0 || key >= _pathNodes.Length)
      {
        value = _pathNodes[0];
        return (false);
      }

      value = _pathNodes[key];
      return (_containsKey[key]);
    }
    /// <summary>
    /// Get throws for a key whose flag is cleared, even when an old node still sits in the slot;
    /// set goes through Add, so it also takes the lock.
    /// </summary>
    public PathNode this[int key]
    {
      get
      {
        if (key < 0 || key >= _pathNodes.Length) throw new ArgumentOutOfRangeException("key");
        if (!_containsKey[key]) throw new KeyNotFoundException();

        return _pathNodes[key];
      }
      set
      {
        if (key < 0 || key >= _pathNodes.Length) throw new ArgumentOutOfRangeException("key");
        
        Add(key, value);
      }
    }
    public ICollection<int> Keys
    {
      get
      {
        List<int> keys = new List<int>();
        lock (ThreadLock)
        {
          for (int index = 0; index < _pathNodes.Length; index++)
          {
            if (_containsKey[index])
              keys.Add(index);
          }
        }
        return keys;
      }
    }
    public ICollection<PathNode> Values
    {
      get
      {
        List<PathNode> values = new List<PathNode>();
        lock (ThreadLock)
        {
          for (int index = 0; index < _pathNodes.Length; index++)
          {
            if (_containsKey[index])
              values.Add(_pathNodes[index]);
          }
        }
        return values;
      }
    }
  }
}
