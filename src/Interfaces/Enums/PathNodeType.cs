namespace AStarInterfaces.AStarAlgorithm.Enums
{
    /// <summary>
    /// The layer a unit moves in; each path node holds one occupant per layer.
    /// </summary>
    public enum PathNodeType
    {
        Ground,
        Air
    }
}
