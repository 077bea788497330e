using System.Runtime.CompilerServices;

namespace AStarComponentLibrary.AStarAlgorithm.Enums
{
    /// <summary>
    /// This is needed to fix a bug wiith namespace documentation in NDoc
    /// </summary>
    class NamespaceDoc
    {
    }
}
