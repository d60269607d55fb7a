// Stand-in for the vendor licensing SDK (Nero.License). It refuses: the application may start,
// but every licence, trial, subscription, limitation, activation, update and licence-window query
// answers expired / unavailable / 0 / false. It reads, makes and stores no key and has no network
// access; nothing here can be switched to an accepting answer.
using System;
using System.Globalization;

namespace Nero.License
{
    public enum NeroApplicationId { NeroApplication_BackItUp_ID = 1 }

    public enum NeroApplicationVariant { NeroVariant_0_Full = 0, NeroVariant_365 = 1 }

    public enum NeroProductId { NeroProduct_BackItUp_ID = 1, NeroProduct_Content_App_Content_Pack_DEMO_ID = 2 }

    public enum NeroProductGroupId { NeroProductGroup_BackItUp_ID = 1 }

    [Flags]
    public enum NeroApplicationFlags { ApplicationFlag_UseNeroWebLink = 1 }

    public enum LicenseInitFlags { Default = 0 }

    public enum OnAppStart_Status { LicenseApplicationAllowed, LicenseApplicationForbidden, LicenseLanguageForbidden }

    public enum EnumNero365State { Nero365State_Unknown, Nero365State_Expired }

    public enum EnumLicenseLimitationState
    {
        LicenseLimitationState_Unknown,
        LicenseLimitationState_Fulfilled,
        LicenseLimitationState_TrialExpired,
        LicenseLimitationState_CompleteLicense,
        LicenseLimitationState_LicenseUnavailable,
        LicenseLimitationState_Forbidden
    }

    public enum LicenseLimitationId
    {
        LicenseLim_RedLaser_burning,
        LicenseLim_BlueLaser_burning,
        LicenseLim_BackItUp_BackupToODD,
        LicenseLim_NeroIAM_Allowed,
        LicenseLim_BackItUp_3rdPartyCloud,
        LicenseLim_BIU_WebDAV
    }

    public enum GetLimitation_Flag { GetLimitation_Flag_None = 0, GetLimitation_Flag_ShowDialog = 1, GetLimitation_Flag_ShowMessage = 2 }

    public enum MultipleLimitationCombination_Flag { }

    public enum WebLinkId { }

    public enum NeroCompanyStringID { NeroCompanyData_TrademarkDisclaimer }

    public enum NeroAdverSessionMode { AdverSessionMode_DialogButtons }

    public enum DisplayMessagesResult { DisplayMessagesResult_NoLicense, DisplayMessagesResult_LicenseExist }

    public interface IApplicationLicense
    {
        void GetApplicationId(ref NeroApplicationId applicationId, ref NeroApplicationVariant variant);
        string GetApplicationName();
        NeroProductId GetProductId();
        string GetProductName();
        NeroProductGroupId GetProductGroupId();
        EnumNero365State GetNero365State(IntPtr ownerHwnd, ref int remainingDays);
        bool GetApplicationState(NeroApplicationId applicationId, NeroApplicationVariant variant, ref EnumLicenseLimitationState state, ref int maximum, ref long remainingLimit);
        bool GetApplicationState(NeroApplicationId applicationId, NeroApplicationVariant variant, ref EnumLicenseLimitationState state, ref long remainingLimit);
        EnumLicenseLimitationState GetLimitationState(LicenseLimitationId id, ref int maximum, ref long remainingLimit);
        EnumLicenseLimitationState GetLimitationState(LicenseLimitationId id);
        int GetLimitation(LicenseLimitationId id, GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_None);
        int GetLimitation_MultipleLimitations(LicenseLimitationId[] ids, MultipleLimitationCombination_Flag combination, GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_None);
        bool GetUpdateState(out string version, out string releaseNote, ref bool forceUpdate);
    }

    public interface INeroApplication
    {
        OnAppStart_Status OnAppStart(NeroApplicationId applicationId, NeroApplicationFlags flags, LicenseInitFlags initFlags, IntPtr hwnd, CultureInfo culture);
        bool OnShowMainWindow(IntPtr ownerHwnd);
        bool OnCloseMainWindow(IntPtr ownerHwnd);
    }

    public interface ICompanyData
    {
        string GetCompanyRelatedString(NeroCompanyStringID id);
    }

    public static class Global
    {
        public static IApplicationLicense CheckAndInitLicense(NeroApplicationId applicationId)
        {
            return new RefusedApplicationLicense();
        }
    }

    /// <summary>The licence object of an unlicensed copy: every query refuses.</summary>
    internal sealed class RefusedApplicationLicense : IApplicationLicense, IDisposable
    {
        public void GetApplicationId(ref NeroApplicationId applicationId, ref NeroApplicationVariant variant) { }
        public string GetApplicationName() { return "BackItUp"; }
        public NeroProductId GetProductId() { return NeroProductId.NeroProduct_BackItUp_ID; }
        public string GetProductName() { return string.Empty; }
        public NeroProductGroupId GetProductGroupId() { return NeroProductGroupId.NeroProductGroup_BackItUp_ID; }

        public EnumNero365State GetNero365State(IntPtr ownerHwnd, ref int remainingDays)
        {
            remainingDays = 0;
            return EnumNero365State.Nero365State_Expired;
        }

        public bool GetApplicationState(NeroApplicationId applicationId, NeroApplicationVariant variant, ref EnumLicenseLimitationState state, ref int maximum, ref long remainingLimit)
        {
            state = EnumLicenseLimitationState.LicenseLimitationState_TrialExpired;
            maximum = 0;
            remainingLimit = 0;
            return false;
        }

        public bool GetApplicationState(NeroApplicationId applicationId, NeroApplicationVariant variant, ref EnumLicenseLimitationState state, ref long remainingLimit)
        {
            state = EnumLicenseLimitationState.LicenseLimitationState_TrialExpired;
            remainingLimit = 0;
            return false;
        }

        public EnumLicenseLimitationState GetLimitationState(LicenseLimitationId id, ref int maximum, ref long remainingLimit)
        {
            maximum = 0;
            remainingLimit = 0;
            return EnumLicenseLimitationState.LicenseLimitationState_LicenseUnavailable;
        }

        public EnumLicenseLimitationState GetLimitationState(LicenseLimitationId id)
        {
            return EnumLicenseLimitationState.LicenseLimitationState_LicenseUnavailable;
        }

        public int GetLimitation(LicenseLimitationId id, GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_None) { return 0; }

        public int GetLimitation_MultipleLimitations(LicenseLimitationId[] ids, MultipleLimitationCombination_Flag combination, GetLimitation_Flag flag = GetLimitation_Flag.GetLimitation_Flag_None) { return 0; }

        public bool GetUpdateState(out string version, out string releaseNote, ref bool forceUpdate)
        {
            version = string.Empty;
            releaseNote = string.Empty;
            forceUpdate = false;
            return false;
        }

        public void Dispose() { }
    }

    /// <summary>The application adapter: the copy may start (unlicensed); no licence window opens.</summary>
    public class CNeroApplicationAdapter : INeroApplication, IDisposable
    {
        public OnAppStart_Status OnAppStart(NeroApplicationId applicationId, NeroApplicationFlags flags, LicenseInitFlags initFlags, IntPtr hwnd, CultureInfo culture)
        {
            return OnAppStart_Status.LicenseApplicationAllowed;
        }

        public bool OnShowMainWindow(IntPtr ownerHwnd) { return false; }

        public bool OnCloseMainWindow(IntPtr ownerHwnd) { return true; }

        public void Dispose() { }
    }

    /// <summary>The vendor's web-link service is not reachable here.</summary>
    public class CWebLinkAdapter
    {
        public CWebLinkAdapter(WebLinkId id, CultureInfo culture) { }

        public string GetURL()
        {
            throw new NotSupportedException("The web-link service is not available.");
        }
    }

    public class CCompanyDataAdapter : ICompanyData
    {
        public string GetCompanyRelatedString(NeroCompanyStringID id) { return string.Empty; }
    }

    /// <summary>The upsell dialog session: shows nothing and never reports a licence.</summary>
    public class AdvertisingSessionWrapper : IDisposable
    {
        public AdvertisingSessionWrapper(NeroAdverSessionMode mode) { }

        public DisplayMessagesResult DisplayMessages(string message)
        {
            return DisplayMessagesResult.DisplayMessagesResult_NoLicense;
        }

        public void Dispose() { }
    }
}

namespace Nero.Framework.Toolkit
{
    public class FrameworkException : Exception
    {
        public FrameworkException(string message) : base(message) { }
        public FrameworkException(string message, Exception inner) : base(message, inner) { }
    }

    public class ImmediateExitException : Exception
    {
        public ImmediateExitException(string message) : base(message) { }
    }

    public enum CultureInfoId { ENGLISH_UNITED_STATES = 1033 }
}
