namespace AStarInterfaces.AStarAlgorithm.Enums
{
    /// <summary>
    /// The units a position is given in: PathNodeScale and Small are grid cells, Large is world
    /// units, which the graph divides by NodeStride.
    /// </summary>
    public enum NodeScale
    {
        PathNodeScale,
        Large,
        Small
    }
}
