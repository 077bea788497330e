namespace AStarInterfaces.AStarAlgorithm
{
    /// <summary>
    /// The pathfinding manager as a game calls it: the graph, route requests, and the engine's
    /// set-up and level reloads.
    /// </summary>
    public interface IAStarManager
    {
        IAStarGraph IAStarGraph { get; }
        void InitAStarEngines(int nodeArraySize);
        void ReInitAStarArrays(int nodeArraySize);
        void FindPath_Init(IAStarItem aStarItem);
        void ClearForLevelReload();
    }
}
