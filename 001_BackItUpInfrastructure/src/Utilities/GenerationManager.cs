namespace Utilities.Generation
{
    /// <summary>
    /// Which distribution this copy is. This build is no Windows Store install, so the licence
    /// path is always taken.
    /// </summary>
    public class GenerationManager
    {
        private static readonly GenerationManager instance = new GenerationManager();

        public static GenerationManager Instance
        {
            get { return instance; }
        }

        public bool IsWindowsStoreStrategy
        {
            get { return false; }
        }
    }
}
