using System;

namespace AStarInterfaces.AStarAlgorithm.Structs
{
    /// <summary>
    /// The blocking data of one cell, without its occupants, so it can be serialized.
    /// </summary>
    [Serializable]
    public struct PathNodeForSaving
    {
        public int X;
        public int Y;
        public float Cost;
    }
}
