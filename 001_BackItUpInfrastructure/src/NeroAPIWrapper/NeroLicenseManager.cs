/*
 * Wraps the license library for the whole application through one lazily created shared instance.
 * Init must run first: it obtains the application license, checks that the license reports the
 * expected application id, copies the product data it reports and, outside the Windows Store
 * strategy, creates the application object and asks it whether the app may start; Uninit disposes
 * both. Later calls use the license to check expiry, read feature limitations that decide what the
 * UI shows, and activate limitations, possibly through license dialogs. The popup flag, the
 * running-check counter and the expiry flag are shared state written under lock(this) while those
 * dialogs run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using BackItUp.NLogger;
using Microsoft.Practices.Prism.ViewModel;
using Nero.Framework.Toolkit;
using Nero.License;
using Utilities;
using Utilities.Common;
using Utilities.Generation;

namespace BackItUp.Infrastructure.NeroAPIWrapper
{
    public class NeroLicenseManager : NotificationObject
    {
        /// <summary>
        /// Cast to WebLinkId when NeroKnowhowUrl builds its web link.
        /// </summary>
        private const int TOPICID = 161998015;
        /// <summary>
        /// Product ids listed here make IsAppVersionNotGenerationDependent true; the list holds one
        /// id.
        /// </summary>
        private readonly IList<NeroProductId> generationIndepentIDs = new List<NeroProductId>() { NeroProductId.NeroProduct_Content_App_Content_Pack_DEMO_ID };

        #region Singleton

        /// <summary>
        /// The static constructor stops the runtime from marking Nested beforefieldinit, so
        /// instance is created on the first read of Instance. The runtime runs a type initializer
        /// once, so every caller gets the same object.
        /// </summary>
        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly NeroLicenseManager instance = new NeroLicenseManager();
        }

        public static NeroLicenseManager Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Private so that Instance stays the only way to reach the object.
        /// </summary>
        private NeroLicenseManager()
        {
            
        }

        #endregion

        #region Properity

        /// <summary>
        /// Set by Init and cleared by Uninit or a failed Init; most methods below dereference it
        /// without a null check, so they need a successful Init first.
        /// </summary>
        private IApplicationLicense applicationLicense = null;
        public IApplicationLicense ApplicationLicense
        {
            get
            {
                return applicationLicense;
            }
            private set
            {
                applicationLicense = value;
            }
        } 
        /// <summary>
        /// Created only outside the Windows Store strategy; under that strategy it stays null, and
        /// the window methods return before using it.
        /// </summary>
        private INeroApplication neroApplication = null;
        public INeroApplication NeroApplication
        {
            get
            {
                return neroApplication;
            }
            private set
            {
                neroApplication = value;
            }
        }
        //Unique for every application
        public NeroApplicationId ApplicationId { get; private set; } = NeroApplicationId.NeroApplication_BackItUp_ID;
        public NeroApplicationVariant ApplicationVariant { get; private set; } = NeroApplicationVariant.NeroVariant_365;

        //The name of the application which is delivered by
        //IApplicationLicense::GetApplicationName
        public String ApplicationName { get; private set; }
        /// <summary>
        /// ProductId, ProductType, GroupId and ApplicationVariant keep these defaults until Init
        /// overwrites them with what the license reports; IsAppVersionNotGenerationDependent tests
        /// the value held here.
        /// </summary>
        public NeroProductId ProductId { get; private set; } = NeroProductId.NeroProduct_BackItUp_ID;
        public String ProductType { get; private set; } = String.Empty;
        public NeroProductGroupId GroupId { get; private set; } = NeroProductGroupId.NeroProductGroup_BackItUp_ID;
        public int OemID {
            get { return oemID; }
            private set { this.oemID = value; }
        }
        private int oemID;
        public CultureInfo Language { get; private set; } = new CultureInfo((Int32)CultureInfoId.ENGLISH_UNITED_STATES);

        /// <summary>
        /// Resource keys read in this order by GetTrademarkDisclaimer under the Windows Store
        /// strategy; a key whose string is null or empty adds nothing.
        /// </summary>
        private List<String> applicationDefinitions = new List<String>() 
        {
        "Nero.Framework.Wpf.UI.LicenseAboutNero",
        "Nero.Framework.Wpf.UI.LicenseAboutMedia",
        "Nero.Framework.Wpf.UI.LicenseAboutGracenote",
        "Nero.Framework.Wpf.UI.LicenseAboutAVCHD",
        "Nero.Framework.Wpf.UI.LicenseAboutFacebook",
        "Nero.Framework.Wpf.UI.LicenseAboutYahoo",
        "Nero.Framework.Wpf.UI.LicenseAboutMySpace",
        "Nero.Framework.Wpf.UI.LicenseAboutGoogle",
        "Nero.Framework.Wpf.UI.LicenseAboutApple",
        "Nero.Framework.Wpf.UI.LicenseAboutBluray",
        "Nero.Framework.Wpf.UI.LicenseAboutDVD",
        "Nero.Framework.Wpf.UI.LicenseAboutBluetooth",
        "Nero.Framework.Wpf.UI.LicenseAboutBlueUSB",
        "Nero.Framework.Wpf.UI.LicenseAboutMicrosoft",
        "Nero.Framework.Wpf.UI.LicenseAboutPegasus",
        "Nero.Framework.Wpf.UI.LicenseAboutFacevacs",
        "Nero.Framework.Wpf.UI.LicenseAboutDivx",
        "Nero.Framework.Wpf.UI.LicenseAboutDVB",
        "Nero.Framework.Wpf.UI.LicenseAboutNVIDIA",
        "Nero.Framework.Wpf.UI.LicenseAboutSony",
        "Nero.Framework.Wpf.UI.LicenseAboutHDV",
        "Nero.Framework.Wpf.UI.LicenseAbout3GPP",
        "Nero.Framework.Wpf.UI.LicenseAboutAdobe",
        "Nero.Framework.Wpf.UI.LicenseAboutAMD",
        "Nero.Framework.Wpf.UI.LicenseAboutLinux",
        "Nero.Framework.Wpf.UI.LicenseAboutCompactFlash",
        "Nero.Framework.Wpf.UI.LicenseAboutUPnP",
        "Nero.Framework.Wpf.UI.LicenseAboutIEEE",
        "Nero.Framework.Wpf.UI.LicenseAboutPhilips",
        "Nero.Framework.Wpf.UI.LicenseAboutInstallShield",
        "Nero.Framework.Wpf.UI.LicenseAboutUnicode",
        "Nero.Framework.Wpf.UI.LicenseAboutCheckPoint",
        "Nero.Framework.Wpf.UI.LicenseAboutLabelflash",
        "Nero.Framework.Wpf.UI.LicenseAboutLightScribe",
        "Nero.Framework.Wpf.UI.LicenseAboutIntel",
        "Nero.Framework.Wpf.UI.LicenseAboutMP3",
        "Nero.Framework.Wpf.UI.LicenseAboutATT",
        "Nero.Framework.Wpf.UI.LicenseAboutOther",
        };

        private bool isLicenseWindowPopup = false;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so bound views re-read it; code in this class writes it through SetIsLicenseWindowPopup
        /// to take the lock.
        /// </summary>
        public bool IsLicenseWindowPopup
        {
            get
            {
                return isLicenseWindowPopup;
            }
            set
            {
                isLicenseWindowPopup = value;
                RaisePropertyChanged("IsLicenseWindowPopup");
            }
        }

        /// <summary>
        /// Set by IsApplicationLicenseValid and ShowLicenseWindow to record whether the last check
        /// ended with the license refusing the application.
        /// </summary>
        private bool isClosedByLicense = false;
        public bool IsClosedByLicense
        {
            get
            {
                return isClosedByLicense;
            }
            private set
            {
                isClosedByLicense = value;
            }
        }

        /// <summary>
        /// Number of IsApplicationLicenseValid calls in progress, changed under lock(this);
        /// IsNero365StatusDialogExist treats any non-zero value as an open check.
        /// </summary>
        private int checkLicenseCount = 0;
        public int CheckLicenseCount
        {
            get
            {
                return checkLicenseCount;
            }
        }

        public bool IsAppVersionNotGenerationDependent
        {
            get { return generationIndepentIDs.Contains(ProductId); }
        }

        /// <summary>
        /// Builds the link on every read from the current UI culture; if the web link adapter
        /// throws, the exception is logged and the default string is returned.
        /// </summary>
        public string NeroKnowhowUrl
        {
            get
            {
                string url = "https://www.product-vendor.example";
                try
                {
                    CWebLinkAdapter webLinkAdapter = new CWebLinkAdapter((WebLinkId)TOPICID, Thread.CurrentThread.CurrentUICulture);
                    url = webLinkAdapter.GetURL();
                }
                catch (Exception e)
                {
                    LogHelper.UILogger.Debug("NeroKnowhowUrl exception:", e);
                }
                return url;
            }
        }

        /// <summary>
        /// Keeps when the last Nero365 state query ran and how many days remained, to decide
        /// whether the next query may show a dialog.
        /// </summary>
        private Nero365ExpiredExecuter nero365ExpiredExecuter = new Nero365ExpiredExecuter();

        public bool IsProductNero365
        {
            get
            {
                return true;
            }
        }

        #endregion 

        #region Init and Uninit

        /// <summary>
        /// Returns true on success and false only when the license reports a different application
        /// id. Every exception, including the ImmediateExitException for a forbidden start, is
        /// rethrown wrapped in a FrameworkException after both library objects are disposed and
        /// cleared.
        /// </summary>
        public bool Init()
        {
            try
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
                ApplicationLicense = Global.CheckAndInitLicense(ApplicationId);
                NeroApplicationId appId = ApplicationId;
                NeroApplicationVariant variant = NeroApplicationVariant.NeroVariant_365;
                // appId and variant are seeded with the expected values and overwritten by the
                // license; only the id is compared, and the variant is stored as reported.
                ApplicationLicense.GetApplicationId(ref appId, ref variant);
                if (appId != ApplicationId)
                {
                    LogHelper.UILogger.Debug("ApplicationId is not equal to License app id");
                    return false;
                }
                ApplicationName = ApplicationLicense.GetApplicationName();
                ProductId = ApplicationLicense.GetProductId();
                ProductType = ApplicationLicense.GetProductName();
                GroupId = ApplicationLicense.GetProductGroupId();
                ApplicationVariant = variant;

                // Under the Windows Store strategy no application object exists, so the start
                // check below is skipped and only the license is used.
                if (!GenerationManager.Instance.IsWindowsStoreStrategy)
                {
                    NeroApplication = new CNeroApplicationAdapter();
                }
                
                if (NeroApplication != null && ApplicationLicense != null)
                {
                    // Only LicenseApplicationAllowed lets Init continue; every other status, known
                    // or not, throws and ends in the catch block below.
                    OnAppStart_Status startStatus = NeroApplication.OnAppStart(ApplicationId, NeroApplicationFlags.ApplicationFlag_UseNeroWebLink, LicenseInitFlags.Default, IntPtr.Zero, culture);
                    switch (startStatus)
                    {
                        case OnAppStart_Status.LicenseApplicationAllowed:
                            {
                                break;
                            }
                        case OnAppStart_Status.LicenseApplicationForbidden:
                            throw new ImmediateExitException("License doesn't allow application to start");
                        case OnAppStart_Status.LicenseLanguageForbidden:
                            {
                                LogHelper.UILogger.DebugFormat("License doesn't allow the language, uiCultureInfo: {0}", culture);
                                LogHelper.UILogger.Debug("This cannot happen (switched off in the license)");
                                throw new FrameworkException("Unsupported license response");
                            }
                        default:
                            throw new FrameworkException("Unknown license response");
                    }

                }

            }
            catch (Exception e)
            {
                // Disposing both objects before rethrowing leaves the manager in the same state as
                // after Uninit.
                if (applicationLicense != null)
                {
                    ((IDisposable)applicationLicense).Dispose();
                    applicationLicense = null;
                }
                if (neroApplication != null)
                {
                    ((IDisposable)neroApplication).Dispose();
                    neroApplication = null;
                }

                throw new FrameworkException("License initialization failed", e);

            }
            // Reached only when the try block finished; these checks turn a missing object into an
            // exception rather than a false result.
            if (applicationLicense == null)
            {
                throw new FrameworkException("ApplicationLicense == NULL, return false");
            }
            if (!GenerationManager.Instance.IsWindowsStoreStrategy)
            {
                if (neroApplication == null)
                {
                    throw new FrameworkException("NeroApplication == NULL, return false");
                }
            }
            return true;
        }
        /// <summary>
        /// A second call does nothing, because each reference is set to null after it is disposed.
        /// </summary>
        public void Uninit()
        {
            if (applicationLicense != null)
            {
                ((IDisposable)applicationLicense).Dispose();
                applicationLicense = null;
            }
            if (neroApplication != null)
            {
                ((IDisposable)neroApplication).Dispose();
                neroApplication = null;
            }
        }

        #endregion
        

        #region Nero365 API(new platform framework)

        /// <summary>
        /// Takes lock(this) so the flag does not change while ShowLicenseWindow tests it inside its
        /// own lock.
        /// </summary>
        private void SetIsLicenseWindowPopup(bool isPopup)
        {
            lock (this)
            {
                IsLicenseWindowPopup = isPopup;
            }
        }

        /// <summary>
        /// Returns Nero365State_Unknown if anything throws; remainingdays then keeps the value it
        /// had on entry, which IsNero365Expired sets to -1.
        /// </summary>
        private EnumNero365State GetNero365State(Window owner, ref Int32 remainingdays)
        {
            EnumNero365State nero365State = EnumNero365State.Nero365State_Unknown;
            try
            {
                // The advertising session stays open for the license call and is disposed when the
                // using block ends, even on an exception.
                using (new AdvertisingSessionWrapper(NeroAdverSessionMode.AdverSessionMode_DialogButtons))
                {
                    IntPtr ownerHandle = IntPtr.Zero;
                    // A dialog owner is passed only when a window is given and the executer allows
                    // a popup; otherwise a zero handle goes to the license.
                    if (owner != null)
                    {
                        if (nero365ExpiredExecuter.IsNeedPopupDialog())
                        {
                            ownerHandle = new WindowInteropHelper(owner).Handle;
                            // Marked before the license call, so a throw from that call still
                            // counts as a shown dialog.
                            nero365ExpiredExecuter.IsDialogPopedUp = true;
                        }
                    }
                    nero365State = ApplicationLicense.GetNero365State(ownerHandle, ref remainingdays);

                    // Recorded after every successful query, whether or not an owner was passed,
                    // so the popup interval restarts from now.
                    nero365ExpiredExecuter.LastCheckDate = DateTime.Now;
                    nero365ExpiredExecuter.RemainingDays = remainingdays;

                    LogHelper.UILogger.DebugFormat("GetNero365State, EnumNero365State is {0}", nero365State.ToString());
                }
            }
            catch (System.Exception e)
            {
                LogHelper.UILogger.Debug("GetNero365State excetpion:", e);
            }
           
            return nero365State;
        }

        /// <summary>
        /// True when the full variant's trial has expired, or when the license is complete and
        /// still reports a positive remaining limit; a complete license with a remaining limit of 0
        /// or -1 gives false. The trial-expired test does not depend on the call's return value.
        /// </summary>
        public bool IsTrail()
        {
            bool result = false;

            int maximum = -1;
            long remainingLimit = -1L;
            EnumLicenseLimitationState limitationState = EnumLicenseLimitationState.LicenseLimitationState_Unknown;
            bool rvb = ApplicationLicense.GetApplicationState(ApplicationId, NeroApplicationVariant.NeroVariant_0_Full, ref limitationState, ref maximum, ref remainingLimit);
            LogHelper.UILogger.DebugFormat("EnumLicenseLimitationState  state:{0}", limitationState);
            if (limitationState == EnumLicenseLimitationState.LicenseLimitationState_TrialExpired)
            {
                result = true;
            }
            if (rvb && limitationState == EnumLicenseLimitationState.LicenseLimitationState_CompleteLicense && remainingLimit > 0L)
            {
                result = true;
            }

            return result;
        }

        private bool IsNero365Expired(Window owner)
        {
            bool result = false;
            try
            {
                // The tick count is used only to log how long the query took.
                int tickCountStart = Environment.TickCount;

                int remainingDays = -1;
                EnumNero365State nero365State = GetNero365State(owner, ref remainingDays);

                tickCountStart = Environment.TickCount - tickCountStart;
                LogHelper.UILogger.DebugFormat("GetNero365State, remainingDays: {0}, it costs {1} milliseconds, return value :{2}", remainingDays, tickCountStart, nero365State);
                // Expiry depends only on the remaining days, not on the returned state: 0 or less
                // counts as expired. If GetNero365State caught an exception before the days were
                // set, the initial -1 stays and the license is treated as expired.
                if (remainingDays <= 0)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                LogHelper.UILogger.Error("IsNero365Expired exception", e);
                // An unexpected exception here is also treated as expired.
                result = true;
            }
            return result;
        }

        private bool IsApplicationExpired()
        {
            // Only TrialExpired counts as expired; if the license leaves the state untouched, the
            // initial Fulfilled value is tested and gives false.
            EnumLicenseLimitationState limitationState = EnumLicenseLimitationState.LicenseLimitationState_Fulfilled;
            Int64 remainingLimit = 0;
            ApplicationLicense.GetApplicationState(ApplicationId, NeroApplicationVariant.NeroVariant_0_Full, ref limitationState, ref remainingLimit);
            LogHelper.UILogger.DebugFormat("IsApplicationExpired, limitationState is {0}", limitationState.ToString());
            if (limitationState != EnumLicenseLimitationState.LicenseLimitationState_TrialExpired)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check whether Nero License is expired.
        /// </summary>
        /// <param name="owner"></param>
        /// <returns></returns>
        public bool IsApplicationLicenseExpired(Window owner)
        {
            // Windows Store builds never report expiry here. IsProductNero365 returns true, so
            // IsNero365Expired decides the result.
            if (GenerationManager.Instance.IsWindowsStoreStrategy)
            {
                return false;
            }

            if (IsProductNero365)
            {
                return IsNero365Expired(owner);
            }

            return IsApplicationExpired();
        }

        private bool isLicenseExpired = false;
        public bool IsLicenseExpired
        {
            get
            {
                return isLicenseExpired;
            }
            // Written under lock(this), like the other shared flags.
            private set
            {
                lock (this)
                {
                    isLicenseExpired = value;
                }
            }
        }

        public bool CheckingApplicationLicenseValidation(Window owner)
        {
            return IsApplicationLicenseValid(owner);
        }

        /// <summary>
        /// True while any IsApplicationLicenseValid call is running, because that method raises the
        /// counter for the length of its check.
        /// </summary>
        public bool IsNero365StatusDialogExist()
        {
            return CheckLicenseCount != 0;
        }

        /// <summary>
        /// Sets the popup flag and the counter for the length of the check. If the expiry check
        /// throws, the exception is logged and the result comes from the IsLicenseExpired value
        /// left by the previous check, or false if none ran.
        /// </summary>
        private bool IsApplicationLicenseValid(Window owner)
        {
            LogHelper.UILogger.DebugFormat("IsApplicationLicenseValid start" + Thread.CurrentThread.ManagedThreadId.ToString() + "Name: " + Thread.CurrentThread.Name);
            SetIsLicenseWindowPopup(true);
            lock (this)
            {
                checkLicenseCount++;
            }
            
            bool result = true;
            try
            {
                IsLicenseExpired = IsApplicationLicenseExpired(owner);
            }
            catch (Exception e)
            {
                LogHelper.UILogger.Debug("IsApplicationLicenseValid exception", e);
            }
            finally
            {
                // Runs even after an exception, so IsClosedByLicense matches the stored expiry and
                // the counter returns to its value before this call.
                result = !IsLicenseExpired;
                IsClosedByLicense = IsLicenseExpired;
                lock (this)
                {
                    checkLicenseCount--;
                }
            }
                       
            SetIsLicenseWindowPopup(false);

            LogHelper.UILogger.DebugFormat("IsApplicationLicenseValid end" + Thread.CurrentThread.ManagedThreadId.ToString() + "Name: " + Thread.CurrentThread.Name);

            return result;
        }

        /// <summary>
        /// Returns true when the main window may stay open. A null owner skips the library call and
        /// returns true; if a license window is already marked as shown, it returns false without
        /// changing IsClosedByLicense.
        /// </summary>
        public bool ShowLicenseWindow(Window owner)
        {
            bool result = true;
            if (GenerationManager.Instance.IsWindowsStoreStrategy)
            {
                return result;
            }

            if (owner != null)
            {
                IntPtr ownerHandle = new WindowInteropHelper(owner).Handle;
                lock (this)
                {
                    // Prevents a second license window while one from another call is still marked
                    // as shown.
                    if (IsLicenseWindowPopup)
                    {
                        LogHelper.UILogger.Debug("Has License window popped up, do nothing");
                        return false;
                    }
                }
                IsClosedByLicense = false;
                SetIsLicenseWindowPopup(true);
                try
                {
                    // The window is accepted only if the library allows it and a fresh expiry
                    // check, which may show its own dialog, does not report expiry; any exception
                    // counts as a refusal.
                    result = NeroApplication.OnShowMainWindow(ownerHandle);
                    if (result)
                    {
                        result = !IsApplicationLicenseExpired(owner);
                    }
                }
                catch (Exception e)
                {
                    result = false;
                    LogHelper.UILogger.Debug("OnShowMainWindow exception", e);
                }

                SetIsLicenseWindowPopup(false);
            }
            // Example: OnShowMainWindow returns true but the license reports 0 remaining days, so
            // result becomes false and IsClosedByLicense becomes true.
            IsClosedByLicense = !result;
            LogHelper.UILogger.Debug("ShowLicenseWindow rel: " + result);
            return result;
        }

        public bool CloseLicenseWindow(Window owner)
        {
            // Clears the popup flag even when owner is null and no library call is made.
            bool result = true;
            if (GenerationManager.Instance.IsWindowsStoreStrategy)
            {
                return result;
            }

            if (owner != null)
            {
                IntPtr ownerHandle = new WindowInteropHelper(owner).Handle;
                result = NeroApplication.OnCloseMainWindow(ownerHandle);
            }
            SetIsLicenseWindowPopup(false);
            return result;
        }

        #endregion

        #region GetLimitation and GetLimitationState

        /// <summary>
        /// If exception throws, this method doesn't catch it. The caller may figure out the reason and then handle it.
        /// </summary>
        /// <returns></returns>
        public EnumLicenseLimitationState GetBurningLimitationState()
        {
            int maximum_red = -1;
            long remainingLimit_red = -1L;
            int maximum_blue = -1;
            long remainingLimit_blue= -1L;

            EnumLicenseLimitationState state_red = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_RedLaser_burning, ref maximum_red, ref remainingLimit_red);
            EnumLicenseLimitationState state_blue = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_BlueLaser_burning, ref maximum_blue, ref remainingLimit_blue);
            LogHelper.UILogger.DebugFormat("LicenseLim_RedLaser_burning state:{0}, LicenseLim_BlueLaser_burning state:{1}", state_red, state_blue);

            // The red and blue laser states must match; a mismatch reaches the caller as a
            // NeroLicenseUIException of type Burning_Red_NotEqualTo_Blue instead of either state
            // being chosen.
            if (state_red != state_blue)
            {
                throw new NeroLicenseUIException("State of LicenseLim_RedLaser_burning is not equal to LicenseLim_BlueLaser_burning", NeroLicenseUIExceptionType.Burning_Red_NotEqualTo_Blue);
            }

            return state_red;
        }

        public EnumLicenseLimitationState GetBackupToODDLimitationState()
        {
            int maximum_ODD = -1;
            long remainingLimit_ODD = -1L;
            // Returns the raw state without catching exceptions; IsVisibilityForODDUI decides what
            // the state means for the UI.
            EnumLicenseLimitationState state_ODD = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_BackItUp_BackupToODD, ref maximum_ODD, ref remainingLimit_ODD);
            LogHelper.UILogger.DebugFormat("LicenseLim_BackItUp_BackupToODD state:{0}", state_ODD);

            return state_ODD;
        }

        #endregion

        #region Update check

        public bool GetUpdateState(out string sVersion, out string sReleaseNote, ref bool bForceUpdate)
        {
            // The out values and the force flag are reset first, so the caller sees empty strings
            // and false when no license is loaded and false is returned.
            sVersion = string.Empty;
            sReleaseNote = string.Empty;
            bForceUpdate = false;
            if (ApplicationLicense != null)
            {
                return ApplicationLicense.GetUpdateState(out sVersion, out sReleaseNote, ref bForceUpdate);
            }
            return false;
        }

        #endregion

        #region Visibility

        public bool IsVisibilityForODDUI()
        {
            bool isVisibility = true;
            EnumLicenseLimitationState state = GetBackupToODDLimitationState();
            // The ODD UI is hidden only for LicenseUnavailable or Forbidden; every other state,
            // Unknown included, leaves it visible. Exceptions from the license reach the caller.
            if (state == EnumLicenseLimitationState.LicenseLimitationState_LicenseUnavailable 
                || state == EnumLicenseLimitationState.LicenseLimitationState_Forbidden)
            {
                isVisibility = false;
            }

            return isVisibility;
        }

        public bool IsValidForNKH()
        {
            return !IsVolumeLicense();
        }

        /// <summary>
        /// B1C0 License can use Nero Kwow how. Volume License cannot.
        /// </summary>
        /// <returns></returns>
        public bool IsVolumeLicense()
        {
            int limitation = ApplicationLicense.GetLimitation(LicenseLimitationId.LicenseLim_NeroIAM_Allowed);
            LogHelper.UILogger.DebugFormat("LicenseLim_NeroIAM_Allowed value:{0}", limitation);
            // A limitation value of 0 means a volume license; any other value, positive or
            // negative, means it is not one, which makes IsValidForNKH true.
            if (limitation != 0)
            {
                return false;
            }
            return true;
        }

        public bool IsVisibilityForOnlineStorageFeature()
        {         
            // In debug mode the license is not consulted at all.
            if (Utility.IsInDebugModel())
            {
                return true;
            }

            return !IsVolumeLicense();
        }

        public bool IsEnabledForOnlineStorageFeature()
        {
            bool isEnabled = true;
            if (Utility.IsInDebugModel())
            {
                return true;
            }
            int maximum = -1;
            long remainingLimit = -1L;
            EnumLicenseLimitationState state = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_BackItUp_3rdPartyCloud, ref maximum, ref remainingLimit);

            LogHelper.UILogger.DebugFormat("LicenseLim_BackItUp_3rdPartyCloud  state:{0}", state);
            // Only LicenseUnavailable disables the cloud feature; Forbidden or Unknown still leave
            // it enabled.
            if (state == EnumLicenseLimitationState.LicenseLimitationState_LicenseUnavailable)
            {
                isEnabled = false;
            }

            return isEnabled;
        }

        public bool IsVisiableForWebDavFeature()
        {
            bool isVisiable = false;
            if (Utility.IsInDebugModel())
            {
                return true;
            }
            EnumLicenseLimitationState state = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_BIU_WebDAV);

            LogHelper.UILogger.DebugFormat("LicenseLim_BIU_WebDAV  state:{0}", state);
            // Unlike the cloud check, the WebDAV feature is shown only when its state is exactly
            // Fulfilled.
            if (state == EnumLicenseLimitationState.LicenseLimitationState_Fulfilled)
            {
                isVisiable = true;
            }

            return isVisiable;
        }

        /// <summary>
        /// Together with IsVisiableForWebDavFeature this gives three outcomes: Fulfilled shows the
        /// feature, LicenseUnavailable shows it disabled, and any other state hides it. Debug mode
        /// shows it enabled.
        /// </summary>
        public bool IsVisiableButDisabledForWebDavFeature()
        {
            if (Utility.IsInDebugModel())
            {
                return false;
            }

            bool ret = false;
            EnumLicenseLimitationState state = ApplicationLicense.GetLimitationState(LicenseLimitationId.LicenseLim_BIU_WebDAV);

            if (state == EnumLicenseLimitationState.LicenseLimitationState_LicenseUnavailable)
            {
                ret = true;
            }
            return ret;
        }

        #endregion

        #region Limitation Check

        /// <summary>
        /// Any positive limitation value counts as granted. The popup flag is set for the call
        /// because the default flag lets the license show a dialog; every exception, not only a
        /// timeout, gives false.
        /// </summary>
        public bool SimpleActivateLicenseLimitation(LicenseLimitationId id, GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_ShowDialog)
        {
            try
            {
                SetIsLicenseWindowPopup(true);              

                return ApplicationLicense.GetLimitation(id, flag) > 0;
            }
            catch (System.Exception e)
            {
                LogHelper.UILogger.DebugFormat("Timeout in SimpleActivateLicenseLimitation: {0}", e.ToString());
                return false;
            }
            finally
            {
                SetIsLicenseWindowPopup(false);
            }
        }

        /// <summary>
        /// Same pattern as SimpleActivateLicenseLimitation, applied to several limitations combined
        /// according to eCombinationFlag.
        /// </summary>
        public bool SimpleActivateLicenseMultipleLimitation(LicenseLimitationId[] haeLimitationId,
            MultipleLimitationCombination_Flag eCombinationFlag,
            GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_ShowDialog)
        {
            try
            {
                SetIsLicenseWindowPopup(true);

                return ApplicationLicense.GetLimitation_MultipleLimitations(haeLimitationId,eCombinationFlag, flag) > 0;
            }
            catch (System.Exception e)
            {
                LogHelper.UILogger.DebugFormat("Timeout in SimpleActivateLicenseMultipleLimitation: {0}", e.ToString());
                return false;
            }
            finally
            {
                SetIsLicenseWindowPopup(false);
            }
        }

        /// <summary>
        /// Returns true at once in debug mode; under the Windows Store strategy it checks quietly,
        /// without the popup flag or an advertising session. Otherwise it checks with a message,
        /// lets the session display its messages, and checks once more only when that step reports
        /// that a license now exists. Only TimeoutException is caught; other exceptions reach the
        /// caller, but the finally block still clears the popup flag.
        /// </summary>
        public bool ActivateLicenseLimitation(LicenseLimitationId id)
        {
            try
            {
                if (Utility.IsInDebugModel())
                {
                    return true;
                }

                if (GenerationManager.Instance.IsWindowsStoreStrategy)
                {
                    return ApplicationLicense.GetLimitation(id) > 0;
                }

                SetIsLicenseWindowPopup(true);
                using (AdvertisingSessionWrapper advertisingSessionWrapper = new AdvertisingSessionWrapper(NeroAdverSessionMode.AdverSessionMode_DialogButtons))
                {
                    if (ApplicationLicense.GetLimitation(id, GetLimitation_Flag.GetLimitation_Flag_ShowMessage) > 0)
                    {
                        return true;
                    }

                    if (advertisingSessionWrapper.DisplayMessages("") == DisplayMessagesResult.DisplayMessagesResult_LicenseExist)
                    {
                        if (ApplicationLicense.GetLimitation(id, GetLimitation_Flag.GetLimitation_Flag_ShowMessage) > 0)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (System.TimeoutException e)
            {
                LogHelper.UILogger.DebugFormat("Timeout in AdvertisingSessionWrapper: {0}" , e.ToString());
                return false;
            }
            finally
            {
                SetIsLicenseWindowPopup(false);
            }           
        }

        /// <summary>
        /// Mirrors ActivateLicenseLimitation for several limitations, including the second check
        /// after DisplayMessages reports LicenseExist.
        /// </summary>
        public bool ActivateLicenseMultipleLimitation(LicenseLimitationId[] haeLimitationId,
            MultipleLimitationCombination_Flag eCombinationFlag)
        {
            try
            {
                if (Utility.IsInDebugModel())
                {
                    return true;
                }

                if (GenerationManager.Instance.IsWindowsStoreStrategy)
                {
                    return ApplicationLicense.GetLimitation_MultipleLimitations(haeLimitationId, eCombinationFlag) > 0;
                }

                SetIsLicenseWindowPopup(true);
                using (AdvertisingSessionWrapper advertisingSessionWrapper = new AdvertisingSessionWrapper(NeroAdverSessionMode.AdverSessionMode_DialogButtons))
                {
                    if (ApplicationLicense.GetLimitation_MultipleLimitations(haeLimitationId, eCombinationFlag, GetLimitation_Flag.GetLimitation_Flag_ShowMessage) > 0)
                    {
                        return true;
                    }

                    if (advertisingSessionWrapper.DisplayMessages("") == DisplayMessagesResult.DisplayMessagesResult_LicenseExist)
                    {
                        if (ApplicationLicense.GetLimitation_MultipleLimitations(haeLimitationId, eCombinationFlag, GetLimitation_Flag.GetLimitation_Flag_ShowMessage) > 0)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            catch (System.TimeoutException e)
            {
                LogHelper.UILogger.DebugFormat("Timeout in AdvertisingSessionWrapper: {0}", e.ToString());
                return false;
            }
            finally
            {
                SetIsLicenseWindowPopup(false);
            }
        }
        #endregion

        #region Trademark

        /// <summary>
        /// Under the Windows Store strategy the text is built from local resources, one line per
        /// non-empty string; otherwise it comes from the company data adapter.
        /// </summary>
        public string GetTrademarkDisclaimer(CultureInfo ci)
        {
            if (GenerationManager.Instance.IsWindowsStoreStrategy)
            {
                StringBuilder stringBuilder = new StringBuilder();
                foreach (String definition in applicationDefinitions)
                {
                    string content = ResourceProvider.LoadString(definition);
                    if (!String.IsNullOrEmpty(content))
                    {
                        stringBuilder.AppendLine(content);
                    }
                }

                return stringBuilder.ToString();
            }

            return GetCompanyRelatedData(NeroCompanyStringID.NeroCompanyData_TrademarkDisclaimer);
        }

       
        private string GetCompanyRelatedData(NeroCompanyStringID id)
        {
            // A new adapter is created on each call.
            ICompanyData data = new CCompanyDataAdapter();
            return data.GetCompanyRelatedString(id);
        }
        #endregion

        /// <summary>
        /// Decides when the Nero365 state query may show a dialog, from the time and remaining days
        /// of the last query and whether an owner was ever passed.
        /// </summary>
        private class Nero365ExpiredExecuter
        {
            private bool isDialogPopedUp;
            private DateTime lastCheckDate = DateTime.MinValue;
            private int remainingDays = -1;

            internal bool IsDialogPopedUp
            {
                get
                {
                    return isDialogPopedUp;
                }
                set
                {
                    isDialogPopedUp = value;
                }
            }

            internal DateTime LastCheckDate
            {
                get
                {
                    return lastCheckDate;
                }
                set
                {
                    lastCheckDate = value;
                }
            }

            internal int RemainingDays
            {
                get
                {
                    return remainingDays;
                }
                set
                {
                    remainingDays = value;
                }
            }

            /// <summary>
            /// Days converted to seconds: 2 days gives 2 * 24 * 60 * 60 = 172800, and -1 gives
            /// -86400.
            /// </summary>
            internal int RemainingSeconds
            {
                get
                {
                    return RemainingDays * 24 * 60 * 60;
                }
            }

            /// <summary>
            /// Allows a dialog on the first query and while none has been shown; after that, only
            /// once the remaining days have passed since the last query. Example: a last query at
            /// noon with 3 days left allows the next dialog from noon three days later, while 0 or
            /// fewer days allow one on every query.
            /// </summary>
            internal bool IsNeedPopupDialog()
            {
                // MinValue means no query has finished yet.
                if (LastCheckDate == DateTime.MinValue)
                {
                    return true;
                }

                if (!IsDialogPopedUp)
                {
                    return true;
                }

                DateTime nextCheckDate = LastCheckDate.AddDays(RemainingDays);
                if (DateTime.Now >= nextCheckDate)
                {
                    return true;
                }

                return false;
            }
        }
    }
}
