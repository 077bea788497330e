// Stand-in for the game engine's ICommonInitilization (TWEngine), which is not to be had.
using Microsoft.Xna.Framework;

namespace TWEngine
{
    /// <summary>
    /// A component that the engine sets up with its Game once the game exists.
    /// </summary>
    public interface ICommonInitilization
    {
        void CommonInitilization(Game game);
    }
}
