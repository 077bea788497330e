// Stand-in for the licensing service behind LicenseHelper, which can't be had.
// It always refuses: Check returns false, and nothing turns it on.
namespace AStarComponentLibrary.AStarAlgorithm
{
    /// <summary>
    /// Licence check asked before an engine is built, a request is queued or a worker starts.
    /// </summary>
    public class LicenseHelper
    {
        /// <summary>
        /// Always false: no licence is held.
        /// </summary>
        public bool Check(bool option)
        {
            return false;
        }
    }
}
