/*
 * Holds one job's outcome for XML serialization: an error code, total, finished and succeeded
 * counts and sizes, three text parameters, failed files and native extension error details.
 * Message builds localized text through JobErrorToLocalizedString. When
 * FailedFile.IsNeedReplacePlaceHolder returns placeholder tokens for the code, they are filled
 * from Parameter1 to Parameter3. ExtensionMessage prefers the extension converter's text whenever
 * an extension error code is set. Reset clears the outcome so the object can be reused.
 * GetDatabaseErrorString maps SQLite result codes to fixed English text.
 */
using static NorveTor.Native.ExtensionErrorNative;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorveTor.Error
{
    [XmlRoot("JobError")]
    public class JobError
    {
        public Extension_ErrorInfo ExtensionErrorInfo { get; set; }

        /// <summary>
        /// Backed by a field that starts as an empty list, so Reset can clear it without first
        /// assigning one.
        /// </summary>
        [XmlArray("FailedFileList")]
        public List<FailedFile> FailedFileList
        {
            get { return _failedFileList; }
            set { _failedFileList = value; }
        }

        [XmlElement("ErrorCode")]
        public ErrorCode ErrorCode { get; set; }

        [XmlElement("TotalCount")]
        public long TotalCount { get; set; }

        /// <summary>
        /// Sizes are held as doubles, unlike the counts.
        /// </summary>
        [XmlElement("TotalSize")]
        public double TotalSize { get; set; }

        [XmlElement("FinishedCount")]
        public long FinishedCount { get; set; }
        
        [XmlElement("SucceededCount")]
        public long SucceededCount { get; set; }

        [XmlElement("SucceededSize")]
        public double SucceededSize { get; set; }

        /// <summary>
        /// Reset sets this to DateTime.MinValue to mean no error time.
        /// </summary>
        [XmlElement("LogErrorTime")]
        public DateTime LogErrorTime { get; set; }

        [XmlElement("Parameter1")]
        public string Parameter1 { get; set; }

        [XmlElement("Parameter2")]
        public string Parameter2 { get; set; }

        [XmlElement("Parameter3")]
        public string Parameter3 { get; set; }

        [XmlIgnore]
        public string Message
        {
            get
            {
                // Tokens are paired with parameters by position: the first token takes Parameter1,
                // the second Parameter2, the third Parameter3.
                IList<string> strArray = FailedFile.IsNeedReplacePlaceHolder(this.ErrorCode);
                if (strArray != null && strArray.Count > 0)
                {
                    return JobErrorToLocalizedString.GetLocalizedError(this.ErrorCode, strArray, Parameter1, Parameter2, Parameter3);
                }
                else
                {
                    return JobErrorToLocalizedString.GetLocalizedError(this.ErrorCode);
                }
            }
        }

        [XmlIgnore]
        public string ExtensionMessage
        {
            get
            {
                // A zero extension code means no extension error, so the ordinary localized
                // message is used.
                if (ExtensionErrorInfo.nErrorCode == 0)
                {
                    return Message;
                }
                return ExtensionErrorCodeConverter.GetErrorMessage(ExtensionErrorInfo);
            }
        }

        /// <summary>
        /// Leaves ExtensionErrorInfo as it is; only the code, counters, time, parameters and failed
        /// list are cleared.
        /// </summary>
        public void Reset()
        {
            ErrorCode = ErrorCode.ErrorOK;
            TotalCount = 0;
            TotalSize = 0.0;
            FinishedCount = 0;
            SucceededCount = 0;
            SucceededSize = 0.0;
            LogErrorTime = DateTime.MinValue;
            Parameter1 = string.Empty;
            Parameter2 = string.Empty;
            Parameter3 = string.Empty;
            // Clears the existing list instance rather than replacing it.
            FailedFileList.Clear();
        }

        private List<FailedFile> _failedFileList = new List<FailedFile>();

        /// <summary>
        /// Returns English text, not localized text; codes without a case give an empty string.
        /// </summary>
        public static string GetDatabaseErrorString(Native.SqliteError errorCode)
        {
            string returnString = string.Empty;
            switch (errorCode)
            {
                case Native.SqliteError.SQLITE_OK:
                    returnString = "Successful result";
                    break;
                case Native.SqliteError.SQLITE_ERROR:
                    returnString = "SQL error or missing database";
                    break;
                case Native.SqliteError.SQLITE_INTERNAL:
                    returnString = "Internal logic error in SQLite";
                    break;
                case Native.SqliteError.SQLITE_PERM:
                    returnString = "Access permission denied";
                    break;
                case Native.SqliteError.SQLITE_ABORT:
                    returnString = "Callback routine requested an abort";
                    break;
                case Native.SqliteError.SQLITE_BUSY:
                    returnString = "The database file is locked";
                    break;
                case Native.SqliteError.SQLITE_LOCKED:
                    returnString = "A table in the database is locked";
                    break;
                case Native.SqliteError.SQLITE_NOMEM:
                    returnString = "A malloc() failed";
                    break;
                case Native.SqliteError.SQLITE_READONLY:
                    returnString = "Attempt to write a readonly database";
                    break;
                case Native.SqliteError.SQLITE_INTERRUPT:
                    returnString = "Operation terminated by sqlite3_interrupt()";
                    break;
                case Native.SqliteError.SQLITE_IOERR:
                    returnString = "Some kind of disk I/O error occurred";
                    break;
                case Native.SqliteError.SQLITE_CORRUPT:
                    returnString = "The database disk image is malformed";
                    break;
                case Native.SqliteError.SQLITE_NOTFOUND:
                    returnString = "Unknown opcode in sqlite3_file_control()";
                    break;
                case Native.SqliteError.SQLITE_FULL:
                    returnString = "Insertion failed because database is full";
                    break;
                case Native.SqliteError.SQLITE_CANTOPEN:
                    returnString = "Unable to open the database file";
                    break;
                case Native.SqliteError.SQLITE_PROTOCOL:
                    returnString = "Database lock protocol error";
                    break;
                case Native.SqliteError.SQLITE_EMPTY:
                    returnString = "Database is empty";
                    break;
                case Native.SqliteError.SQLITE_SCHEMA:
                    returnString = "The database schema changed";
                    break;
                case Native.SqliteError.SQLITE_TOOBIG:
                    returnString = "String or BLOB exceeds size limit";
                    break;
                case Native.SqliteError.SQLITE_CONSTRAINT:
                    returnString = "Abort due to constraint violation";
                    break;
                case Native.SqliteError.SQLITE_MISMATCH:
                    returnString = "Data type mismatch";
                    break;
                case Native.SqliteError.SQLITE_MISUSE:
                    returnString = "Library used incorrectly";
                    break;
                case Native.SqliteError.SQLITE_NOLFS:
                    returnString = "Uses OS features not supported on host";
                    break;
                case Native.SqliteError.SQLITE_AUTH:
                    returnString = "Authorization denied";
                    break;
                case Native.SqliteError.SQLITE_FORMAT:
                    returnString = "Auxiliary database format error";
                    break;
                case Native.SqliteError.SQLITE_RANGE:
                    returnString = "2nd parameter to sqlite3_bind out of range";
                    break;
                case Native.SqliteError.SQLITE_NOTADB:
                    returnString = "File opened that is not a database file";
                    break;
                case Native.SqliteError.SQLITE_NOTICE:
                    returnString = "Notifications from sqlite3_log()";
                    break;
                case Native.SqliteError.SQLITE_WARNING:
                    returnString = "Warnings from sqlite3_log()";
                    break;
                // SQLITE_ROW and SQLITE_DONE are step results rather than failures but still map
                // to text.
                case Native.SqliteError.SQLITE_ROW:
                    returnString = "sqlite3_step() has another row ready";
                    break;
                case Native.SqliteError.SQLITE_DONE:
                    returnString = "sqlite3_step() has finished executing";
                    break;
            }

            return returnString;
        }
    }
}
