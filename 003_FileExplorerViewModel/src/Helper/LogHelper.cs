namespace FileExplorer.Helper
{
    /// <summary>Hands on to the infrastructure's UI logger.</summary>
    public static class LogHelper
    {
        public static void Error(string message)
        {
            BackItUp.NLogger.LogHelper.UILogger.Error(message);
        }
    }
}
