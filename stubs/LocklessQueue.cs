// Stand-in for the LocklessQueue<T> of the parallel tasks component, which is not to be had.
// A thread-safe FIFO: ConcurrentQueue<T> does the work.
using System.Collections.Concurrent;

namespace ParallelTasksComponent.LocklessQueue
{
    /// <summary>
    /// Thread-safe first-in, first-out queue; the search threads enqueue, the game dequeues.
    /// </summary>
    public class LocklessQueue<T> : ConcurrentQueue<T>
    {
    }
}
