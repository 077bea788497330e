namespace AStarInterfaces.AStarAlgorithm.Enums
{
    /// <summary>
    /// Solid matches the blocking costs -1 and -2; any other value is the cost code a cell of that
    /// type holds, which IsPathNodeSectionBlocked compares with the cell cost.
    /// </summary>
    public enum BlockedType
    {
        Solid,
        Shrub = 1
    }
}
