/*
 * Owns the single engine COM object used during migration and exposes a few queries on it. The
 * nested-class singleton gives one instance per process. Init must run first, since the other
 * methods read the engine field, and Uninit shuts the engine down and releases it. Engine errors
 * are logged and turned into fallback results: an Unknown drive type, an empty path, or
 * installation details read through Utility instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using NBEngineLib;
using Utilities;
using Utilities.Common;
using Utilities.Settings;
using BackItUp.NLogger;

namespace NorveTor.Migration
{
    public class NBEngineInstance
    {
        #region Internal1
        private MigrationManager migrationManager = new MigrationManager();
        /// <summary>
        /// The runtime initializes the nested class's static field once, before its first use
        /// through Instance.
        /// </summary>
        private class Nested
        {
            internal static readonly NBEngineInstance instance = new NBEngineInstance();
        }
        #endregion

        #region Singleton
        public static NBEngineInstance Instance
        {
            get { return Nested.instance; }
        }
        #endregion

        #region Engine member
        private INBEngine nbEngine = null;
        #endregion

        #region Engine Object Initialize/Uninitialize
        /// <summary>
        /// The engine receives the app culture name and that culture's three-letter Windows
        /// language name. A failure is only logged. If creating the object failed, nbEngine stays
        /// unset and the query methods return their defaults.
        /// </summary>
        public void Init()
        {
            LogHelper.UILogger.Debug("NBEngineInstance Init Start");
            try
            {
                String displayCulture = LanguageSetting.GetAppCulture().Name;
                String displayLanguage = LanguageSetting.GetAppCulture().ThreeLetterWindowsLanguageName;
                nbEngine = (INBEngine)Activator.CreateInstance(NBEngineLib.ComObject.GetTypeFromCLSID(new Guid("45632D94-A8C2-474F-924E-3F643D943C38")));
                nbEngine.InitInstance(displayCulture, displayLanguage);
            }
            catch (Exception ex)
            {
                LogHelper.UILogger.Error("NBEngineInstance InitInstance", ex);
            }
            LogHelper.UILogger.Debug("NBEngineInstance Init End");
        }

        /// <summary>
        /// ExitInstance runs before the COM reference is released. The field is cleared even when
        /// either call throws, so a second Uninit does nothing.
        /// </summary>
        public void Uninit()
        {
            LogHelper.UILogger.Debug("NBEngineInstance Uninit Start");
            if (nbEngine != null)
            {
                try
                {
                    nbEngine.ExitInstance();
                    NBEngineLib.ComObject.Release(nbEngine);
                }
                catch (Exception ex)
                {
                    LogHelper.UILogger.Error("NBEngineInstance ExitInstance", ex);
                }
                nbEngine = null;
            }
            LogHelper.UILogger.Debug("NBEngineInstance Uninit End");
        }
        #endregion

        #region Function
        /// <summary>
        /// 获取指定驱动器属性-DriveType
        /// </summary>
        public DriveType GetDriverType(String rootDir)
        {
            LogHelper.UILogger.Debug("NBEngineInstance ExecuteQuery Start");
            DriveType driverType = DriveType.Unknown;

            if (null != nbEngine)
            {
                try
                {
                    // The query result is unboxed to uint and cast to DriveType. A number with no
                    // named member passes through as that raw value rather than becoming Unknown.
                    driverType = (DriveType)(uint)nbEngine.ExecuteQuery(QUERY_TYPE.QUERY_GET_DRIVE_TYPE, rootDir);
                }
                catch (Exception ex)
                {
                    LogHelper.UILogger.Error("NBEngineInstance ExecuteQuery", ex);
                }
            }
            LogHelper.UILogger.Debug("NBEngineInstance ExecuteQuery End");
            return driverType;
        }

        public string ExtractNbiFromNba(string nbaFile, string extractTo)
        {
            LogHelper.UILogger.Debug("NBEngineInstance ExtractNbiFromNba Start");
            string nbiFile = string.Empty;
            if (null != nbEngine)
            {
                try
                {
                    // A separate job-data COM object does the extraction; the engine is only
                    // checked for null here. A null or non-string result turns nbiFile into null
                    // rather than empty.
                    JobData jobData = (JobData)Activator.CreateInstance(NBEngineLib.ComObject.GetTypeFromCLSID(new Guid("28CF9047-D7B4-49EA-9FEE-FAC84801909B")));
                    nbiFile = jobData.ExtactNbiFromNba(nbaFile, extractTo) as string;
                }
                catch (Exception ex)
                {
                    LogHelper.UILogger.Error("NBEngineInstance ExtractNbiFromNba", ex);
                }
            }
            LogHelper.UILogger.Debug("NBEngineInstance ExtractNbiFromNba End");
            return nbiFile;
        }

        /// <summary>
        /// Unlike the other methods, this one does not check nbEngine first. If the engine is null
        /// or the property read throws, the error is logged and the details come from
        /// Utility.GetInstalledBIUInfo instead.
        /// </summary>
        public InstalledBIUInfo GetInstalledBIUInfo()
        {
            InstalledBIUInfo biuInstallInfo = new InstalledBIUInfo();
            _InstalledBIUInfo enginBIUInfo = new _InstalledBIUInfo();
            enginBIUInfo.isInstalled = 0;
            try
            {
                enginBIUInfo = nbEngine.InstalledBIUInfo;
                biuInstallInfo.IsInstalled = (0 != enginBIUInfo.isInstalled) ? true : false;
                biuInstallInfo.ProductCode = enginBIUInfo.bstrProductCode;
                biuInstallInfo.UpgradeCode = enginBIUInfo.bstrUpgradeCode;
                biuInstallInfo.DisplayName = enginBIUInfo.bstrDisplayName;
                biuInstallInfo.Version = enginBIUInfo.bstrVersion;
                if (!string.IsNullOrEmpty(enginBIUInfo.bstrInstallLocation))
                {
                    // The install location is the reported folder plus a fixed product subfolder.
                    // The executable path is built only when that location was set.
                    biuInstallInfo.InstallLocation = Alphaleonis.Win32.Filesystem.Path.Combine(new string[] { enginBIUInfo.bstrInstallLocation, "Ellemex BackItUp" });
                }
                if (!string.IsNullOrEmpty(biuInstallInfo.InstallLocation))
                {
                    biuInstallInfo.ExecutableFile = Alphaleonis.Win32.Filesystem.Path.Combine(new string[] { biuInstallInfo.InstallLocation, "BackItUp.exe" });
                }
            }
            catch (Exception ex)
            {
                LogHelper.UILogger.Error("NBEngineInstance GetInstalledBIUInfo", ex);
                biuInstallInfo = Utility.GetInstalledBIUInfo();
            }

            return biuInstallInfo;
        }
        #endregion
    }
}
