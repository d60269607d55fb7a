using System.Globalization;
using System.Threading;

namespace Utilities.Settings
{
    public static class LanguageSetting
    {
        /// <summary>The culture the program shows: the "Language" setting, else the UI culture.</summary>
        public static CultureInfo GetAppCulture()
        {
            string name = AppSettings.Instance.GetString("Language", string.Empty);
            return string.IsNullOrEmpty(name) ? Thread.CurrentThread.CurrentUICulture : new CultureInfo(name);
        }
    }
}
