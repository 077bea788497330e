namespace AStarInterfaces.AStarAlgorithm.Structs
{
    /// <summary>
    /// One cell of the pathfinding graph: its grid position, its cost (-1 and -2 are blocked) and
    /// the ground and air units that occupy it. A struct, so it is read and written as a copy.
    /// </summary>
    public struct PathNode
    {
        public int x;
        public int y;
        public float cost;
        public object OccupiedByGround;
        public object OccupiedByAir;
    }
}
