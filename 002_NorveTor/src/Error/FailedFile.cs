/*
 * Describes one file that failed during a job, in a form XmlSerializer can write and read back. It
 * holds the path, the internal ErrorCode, a server error, an HResult, a raw message and three free
 * parameters. Message is computed on each read and never stored. It prefers RawMessage and
 * otherwise asks JobErrorToLocalizedString for text based on ErrorCode. For codes listed in the
 * static ErrorPlaceHolder table, it passes the first placeholder token together with FilePath so
 * the path can be filled into the text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;
using BackItUp.Network.Common;
using Alphaleonis.Win32.Filesystem;
using Utilities.Common;

namespace NorveTor.Error
{
    [XmlRoot("FailedFile")]
    public class FailedFile
    {
        /// <summary>
        /// A shared static table keyed by ErrorCode. Message uses only the first token of each
        /// list, so later tokens such as "[JOB_NAME]" for TargetPathIsNotAvailable are not filled
        /// by this class.
        /// </summary>
        public static System.Collections.Generic.Dictionary<ErrorCode, IList<string>> ErrorPlaceHolder = new System.Collections.Generic.Dictionary<ErrorCode, IList<string>>()
        {
            {
                ErrorCode.DirectoryCreatedFailed,
                new List< string >() {"[DIRECTORY]"}
            },
            {
                ErrorCode.TargetPathIsNotAvailable,
                new List< string >() {"[TARGET_PATH]", "[JOB_NAME]"}
            },
            {
                ErrorCode.ErrorPartiallyCompleted,
                new List< string >() {"[JOB_NAME]"}
            },
            {
                ErrorCode.BackupSourceMissing,
                new List< string >() {"[FOLDER_PATH]"}
            },
            {
                ErrorCode.DatabaseOperationError,
                new List< string >() {"[ERROR_MESSAGE]"}
            },
            {
                ErrorCode.OutOfSpaceWithPath,
                new List<string>() {"[[DRIVE_PATH]]"}
            },
        };

        [XmlElement("Path")]
        public string FilePath { get; set; }

        [XmlElement("ErrorCode")]
        public ErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Stored XML uses the element name NCErrorCode, not the property name, so the two must
        /// stay paired for existing files to load.
        /// </summary>
        [XmlElement("NCErrorCode")]
        public ServerErrors ServerError { get; set; }

        [XmlElement("HResult")]
        public int HResult { get; set; }

        [XmlElement("RawMessage")]
        public string RawMessage { get; set; }

        [XmlElement("Parameter1")]
        public string Parameter1 { get; set; }

        [XmlElement("Parameter2")]
        public string Parameter2 { get; set; }

        [XmlElement("Parameter3")]
        public string Parameter3 { get; set; }

        /// <summary>
        /// XmlIgnore keeps this derived text out of the serialized form. It is rebuilt from the
        /// other properties on every access.
        /// </summary>
        [XmlIgnore()]
        public string Message
        {
            get
            {
                // A non-empty RawMessage takes precedence over every code-based lookup below.
                if (string.IsNullOrEmpty(RawMessage) == false)
                {
                    return RawMessage;
                }

                if (ServerError != ServerErrors.None)
                {
                    return RawMessage;
                }

                if (ErrorCode == ErrorCode.OnlineUnknownError)
                {
                    // A fixed product name inside the localized text is replaced with Parameter1.
                    return JobErrorToLocalizedString.GetLocalizedError(this.ErrorCode).Replace("Ellemex BackItUp", Parameter1);
                }

                IList<string> placeHolderList = IsNeedReplacePlaceHolder(this.ErrorCode);
                if (placeHolderList != null && placeHolderList.Count > 0)
                {
                    // Only the first token is filled, and always with FilePath. Example:
                    // BackupSourceMissing passes "[FOLDER_PATH]" and FilePath.
                    return JobErrorToLocalizedString.GetLocalizedError(this.ErrorCode, placeHolderList[0], FilePath);
                }

                return JobErrorToLocalizedString.GetLocalizedError(this.ErrorCode);
            }
        }

        /// <summary>
        /// Returns the list instance held in ErrorPlaceHolder, so changes to it change the table.
        /// Codes without an entry get null, not an empty list.
        /// </summary>
        public static IList<string> IsNeedReplacePlaceHolder(ErrorCode errorCode)
        {
            IList<string> existPlaceHolderList = null;

            if (ErrorPlaceHolder.ContainsKey(errorCode))
            {
                existPlaceHolderList = ErrorPlaceHolder[errorCode];
            }

            return existPlaceHolderList;
        }

        /// <summary>
        /// Not marked XmlIgnore, but it has only a getter, so XmlSerializer does not write it. When
        /// FilePath is set it returns the last path segment, for example "a.txt" from
        /// "C:\data\a.txt".
        /// </summary>
        public string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(FilePath))
                {
                    return ResourceProvider.LoadString("IDS_UNKNOWN_MODE_STRING");
                }

                return Path.GetFileName(FilePath);
            }
        }
    }
}
