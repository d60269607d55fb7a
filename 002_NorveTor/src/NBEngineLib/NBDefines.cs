using System;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    /// <summary>
    /// The values are single bits from 0x0001 to 0x00010000, so they can be combined with bitwise
    /// OR. RD_DEFAULT is zero and sets no bit, so testing for it with a bitwise AND never matches.
    /// </summary>
    public enum READ_DATA_TYPES
    {
        RD_DEFAULT = 0,      // Default read function
        RD_READ_BACKUP_TREE = 0x0001, // read Backup
        //tree                                      
        RD_NOT_CHANGE_VERSION = 0x0002, // do not change
        //backup version
        RD_READ_CONFIG = 0x0004, // read for config
        //(default backup type)
        RD_READ_CONFIG_SMART_BACKUP = 0x0008, // read config for
        //smart backup
        RD_READ_CONFIG_ONLINE_BACKUP = 0x0010, // read config for
        //online backup
        RD_READ_CONFIG_FILE_BACKUP = 0x0020, // read config for
        //file backup
        RD_READ_CONFIG_DRIVE_BACKUP = 0x0040, // read config for
        //drive backup
        RD_READ_CONFIG_RESTORE_FILE = 0x0080, // read config for
        //restore file
        RD_READ_CONFIG_SYNC_FILE = 0x0100, // read config for sync
        //file
        RD_READ_CONFIG_RESTORE_DRIVE = 0x0200, // read config for
        //restore partition
        RD_READ_CONFIG_CREATE_FILES = 0x0400, // read config for
        //create backup files
        RD_READ_CONFIG_ONLINE_SYNCHRONIZE = 0x0800, // read config for
        //online synchronize
        RD_WRITE_TEMPLATE_FILE = 0x1000, // write template file
        RD_OPEN_BACKUP_FOR_RESTORE = 0x2000, // open backup for restore
        /// <summary>
        /// The values run in order with no reused bits; a new flag must take an unused power of
        /// two.
        /// </summary>
        RD_READ_CONFIG_ONE_CLICK_BACKUP = 0x4000, // read config for 1-Click
        //backup
        RD_READ_NO_PARTITION_LIST = 0x8000, // read no partition list
        /// <summary>
        /// This is bit 16, the first value above the 16-bit range the earlier flags use, so the
        /// underlying type must stay at least 32 bits wide.
        /// </summary>
        RD_READ_WRITE_FOR_RESTORE = 0x00010000,
        RD_LAST_BACKEDUP = 0x00020000,
        RD_LOAD_NO_FILE_DATA = 0x00040000,
        READ_DATA_TYPE_JOB_DATA = 0x00080000,
        READ_DATA_TYPE_LAST_BACKUP_FILE = 0x00100000
    }

    /// <summary>
    /// UnKnown is -1, outside the range of the real categories. Custom is 0, and the later members
    /// count up from it to AllLocalFiles = 6.
    /// </summary>
    public enum PATHLIST_TYPE
    {
        UnKnown = -1,
        Custom = 0,
        Personal,
        Documents,
        Music,
        Images,
        Videos,
        AllLocalFiles
    }

    /// <summary>
    /// The codes are not contiguous, because 4, 5, 7 and 10 to 12 are skipped. Each number is
    /// passed as is, so existing values must not be renumbered.
    /// </summary>
    public enum QUERY_TYPE
    {
        QUERY_GET_MEDIA_TYPE = 0,               // media type list
        QUERY_GET_DRIVE_LIST = 1,               // drive list
        QUERY_START_CONTENTS_PROCESS = 2,       // start loading drive, partition
        //contents
        QUERY_STOP_CONTENTS_PROCESS = 3,        // stop loading drive, partition
        //contents
        QUERY_IS_DRIVE_LOADED = 6,              // check load drive
        QUERY_START_FORMATTING = 8,             // formatting
        QUERY_STOP_FORMATTING = 9,              // stop formatting
        QUERY_GET_CURRENT_CULTURE = 13,         // returns BSTR current OS culture
        //name
        QUERY_GET_DRIVE_TYPE = 14,              // returns type of drive
        QUERY_GET_ADVERTISING_URL = 15,         // returns path of advertising html file
        QUERY_GET_BIU_TEAM_LIST = 16,           // returns category type of BIU team
        QUERY_START_CONVERTING = 17,            // converting Virtual Image
        QUERY_STOP_CONVERTING = 18,
        QUERY_GET_DEVICE_TOTAL_SIZE = 19,
        QUERY_GET_DEVICE_FREE_SIZE = 20,
        QUERY_IS_DRIVERS_INSTALLED = 21,
        QUERY_IS_DRIVERS_USABLE = 22,
        QUERY_GET_NETWORK_DRIVE_LABEL = 23,
        QUERY_GET_DRIVERS_VERSION = 24,
        QUERY_NOT_ADMIN_AND_UAC_OFF = 25,
        QUERY_START_SERVICE = 26
    }

    /// <summary>
    /// Only the first two values are explicit, and every later identifier takes the previous value
    /// plus one. Inserting a member in the middle would shift all the ones after it, so new
    /// identifiers belong at the end.
    /// </summary>
    public enum NB_PROFILE_PROPERTY_TYPE
    {
        NB_PROFILE_PROPERTY_ACTIVE_PROFILE_TYPE = 0,
        NB_PROFILE_PROPERTY_HOSTADDRESS = 1,
        NB_PROFILE_PROPERTY_HOSTNAME,
        NB_PROFILE_PROPERTY_PASSWORD,
        NB_PROFILE_PROPERTY_PORTNUMBER,
        NB_PROFILE_PROPERTY_ROOTFOLDER,
        NB_PROFILE_PROPERTY_SERVERTYPE,
        NB_PROFILE_PROPERTY_USERNAME,
        NB_PROFILE_PROPERTY_ANONYMOUS,
        NB_PROFILE_PROPERTY_MODIFIED,
        NB_PROFILE_PROPERTY_PASSIVEMODE,
        NB_PROFILE_PROPERTY_TOTAL_RECONNECT_ATTEMPTS,
        NB_PROFILE_PROPERTY_RETRY_DELAY,
        NB_PROFILE_PROPERTY_FILTERNAME,
        NB_PROFILE_PROPERTY_FILTERTYPE,
        NB_PROFILE_PROPERTY_STANDARDFILTERTYPE,
        NB_PROFILE_PROPERTY_EXTENSION_LIST,
        NB_PROFILE_PROPERTY_PATH_LIST,
        NB_PROFILE_PROPERTY_SIZEFILTERTYPE,
        NB_PROFILE_PROPERTY_DATEFILTERTYPE,
        NB_PROFILE_PROPERTY_DATEFILTEROPTION,
        NB_PROFILE_PROPERTY_FROMDAY,
        NB_PROFILE_PROPERTY_FROMMONTH,
        NB_PROFILE_PROPERTY_FFROMYEAR,
        NB_PROFILE_PROPERTY_TODAY,
        NB_PROFILE_PROPERTY_TOMONTH,
        NB_PROFILE_PROPERTY_TOYEAR,
        NB_PROFILE_PROPERTY_PPREVMONTH,
        NB_PROFILE_PROPERTY_PREVDAY,
        NB_PROFILE_PROPERTY_SZFILTERSIZE,
        NB_PROFILE_PROPERTY_READONLY,
        NB_PROFILE_PROPERTY_HIDDEN,
        NB_PROFILE_PROPERTY_ARCHIVE,
        NB_PROFILE_PROPERTY_SYSTEM,
        NB_PROFILE_PROPERTY_INCLUDEREADONLY,
        NB_PROFILE_PROPERTY_INCLUDEHIDDEN,
        NB_PROFILE_PROPERTY_INCLUDEARCHIVE,
        NB_PROFILE_PROPERTY_INCLUDESYSTEM,
        NB_PROFILE_PROPERTY_PATTERNSTRING,
        NB_PROFILE_PROPERTY_FILTERDESC,
        NB_PROFILE_PROPERTY_STANDARDFILTERNAME,
        NB_PROFILE_PROPERTY_STANDARDFILTERTYPE_STRING,
        NB_PROFILE_PROPERTY_INCLUDED,
        NB_PROFILE_PROPERTY_EMAIL_PROFILE_NAME,
        NB_PROFILE_PROPERTY_EMAIL_PROFILE_DESC,
        NB_PROFILE_PROPERTY_EMAIL_AUTH_TYPE,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_LIST,
        NB_PROFILE_PROPERTY_EMAIL_FROM,
        NB_PROFILE_PROPERTY_EMAIL_FLAG_SSL,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_ID,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_SUBJECT,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_RECIPIENTS_TO_LIST,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_RECIPIENTS_CC_LIST,
        NB_PROFILE_PROPERTY_EMAIL_EVENT_FLAG_LOGFILE,
        NB_PROFILE_PROPERTY_PROXY_SERVER_TYPE,
        NB_PROFILE_PROPERTY_PROXY_IS_AUTHENTICATION,
        NB_PROFILE_PROPERTY_PROXY_GET_FOR_URL_LIST,
        NB_PROFILE_PROPERTY_PROXY_SET_FOR_URL,
        NB_PROFILE_PROPERTY_FTP_SERVER_TYPE,
        NB_PROFILE_PROPERTY_EMAIL_FLAG_MAPI
    }

    /// <summary>
    /// BEGIN and END act as bounds around the real properties 1 to 6. A new property needs END
    /// moved up.
    /// </summary>
    public enum NB_PATH_ITEM_PROPERTY
    {
        NB_PATH_ITEM_PROPERTY_BEGIN = 0,
        NB_PATH_ITEM_PROPERTY_NAME = 1,
        NB_PATH_ITEM_PROPERTY_DEVICE_UID = 2,
        NB_PATH_ITEM_PROPERTY_PATH = 3,
        NB_PATH_ITEM_PROPERTY_VOLUME_SERIAL_NUMBER = 4,
        NB_PATH_ITEM_PROPERTY_SYMBOLIC_LINK = 5,
        NB_PATH_ITEM_PROPERTY_MEDIUM_TYPE = 6,
        NB_PATH_ITEM_PROPERTY_END = 7
    }

    /// <summary>
    /// The real properties are 1 to 4, between the BEGIN and END bounds.
    /// </summary>
    public enum NB_PATHLIST_ITEM_PROPERTY
    {
        NB_PATHLIST_ITEM_PROPERTY_BEGIN = 0,
        NB_PATHLIST_ITEM_PROPERTY_TYPE = 1,
        NB_PATHLIST_ITEM_PROPERTY_IS_DEFAULT = 2,
        NB_PATHLIST_ITEM_PROPERTY_IS_EXCLUDED = 3,
        NB_PATHLIST_ITEM_PROPERTY_FILTER_NAME = 4,
        NB_PATHLIST_ITEM_PROPERTY_END = 5
    }

    /// <summary>
    /// Pack = 4 with Sequential layout places each BStr pointer on a 4-byte boundary, so on a
    /// 32-bit build the 2-byte short is followed by 2 bytes of padding and the first string starts
    /// at offset 4. Reordering members or changing Pack shifts every offset the native side reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [Guid("D465D80B-FC2B-493B-A557-76BF0E0C4F29")]
    public struct _InstalledBIUInfo
    {
        // Need extra 2 bytes empty space between two members.
        // Otherwise the size of structure is calculated wrongly.
        public short isInstalled;
        /// <summary>
        /// Each BStr field is marshaled as a native BSTR pointer, so the struct has five pointers
        /// after the padded short: 4 + 5 * 4 = 24 bytes on a 32-bit build, and 8 + 5 * 8 = 48 on a
        /// 64-bit build, where pointers align to 8 despite Pack = 4.
        /// </summary>
        [MarshalAs(UnmanagedType.BStr)] public string bstrDisplayName;
        [MarshalAs(UnmanagedType.BStr)] public string  bstrVersion;
        [MarshalAs(UnmanagedType.BStr)] public string  bstrInstallLocation;
        [MarshalAs(UnmanagedType.BStr)] public string  bstrProductCode;
        [MarshalAs(UnmanagedType.BStr)] public string  bstrUpgradeCode;
    }
}
