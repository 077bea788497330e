namespace AStarInterfaces.AStarAlgorithm.Enums
{
    /// <summary>
    /// Whether the start and goal of a search are moved to their closest free corner node.
    /// </summary>
    public enum AdjToClosestNode
    {
        None,
        On
    }
}
