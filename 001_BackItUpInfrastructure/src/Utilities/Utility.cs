namespace Utilities.Common
{
    public static partial class Utility
    {
        /// <summary>
        /// Debug mode unlocks licensed features in the licence manager; this build has none.
        /// </summary>
        public static bool IsInDebugModel()
        {
            return false;
        }
    }
}
