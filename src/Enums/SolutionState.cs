/*
 * Public states a solve can report: ready, in progress, or no solution found.
 */
namespace AStarComponentLibrary.AStarAlgorithm.Enums
{
    public enum SolutionState
    {
        Ready,
        InProgress,
        NoSolution
    }
}
