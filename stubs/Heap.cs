// Stand-in for NGenerics' Heap<T> (NGenerics.DataStructures.General), which no registry here serves.
// A working binary heap over System.Collections.Generic.PriorityQueue, with the members the library calls.
using System.Collections;
using System.Collections.Generic;

namespace NGenerics.DataStructures.General
{
    /// <summary>
    /// The order a heap keeps: MinHeap puts the smallest item, by its comparer, at the root.
    /// </summary>
    public enum HeapType
    {
        MinHeap
    }

    /// <summary>
    /// A min-heap of items ordered by the comparer given at construction.
    /// </summary>
    public class Heap<T> : IEnumerable<T>
    {
        private readonly PriorityQueue<T, T> _items;

        public Heap(HeapType heapType, int capacity, IComparer<T> comparer)
        {
            _items = new PriorityQueue<T, T>(capacity, comparer);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>
        /// The smallest item; throws InvalidOperationException when the heap is empty.
        /// </summary>
        public T Root
        {
            get { return _items.Peek(); }
        }

        public void Add(T item)
        {
            _items.Enqueue(item, item);
        }

        public void RemoveRoot()
        {
            _items.Dequeue();
        }

        public void Clear()
        {
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (var entry in _items.UnorderedItems)
                yield return entry.Element;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
