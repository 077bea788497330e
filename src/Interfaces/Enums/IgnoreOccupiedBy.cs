namespace AStarInterfaces.AStarAlgorithm.Enums
{
    /// <summary>
    /// Whether a search request ignores the units that occupy path nodes.
    /// </summary>
    public enum IgnoreOccupiedBy
    {
        Off,
        On
    }
}
