/*
 * Bit flags marking a node's status; clear (zero) means neither open nor closed.
 */
using System;

namespace AStarComponentLibrary.AStarAlgorithm.Enums
{
    [Flags]
    internal enum NodeStatusFlags
    {
        clear = 0,
        open = 1,
        closed = 2
    }
}
