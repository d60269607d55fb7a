// Stand-in for the native SQLite access DLL that the engine calls through P/Invoke
// (NorveTor.Native.DBAccessNative, NDb* functions). Managed C# over Mono's Mono.Data.Sqlite, which
// runs on the system's libsqlite3. Only the calls made by Database/NativeDatabase.cs are here.
// Handles: a connection "cookie" (>= 0, -1 when opening fails) and a result-set handle "vm" (> 0)
// holding the rows of one query as text with a cursor on row 1. 0 is success; any other return is
// SQLite's primary result code, which NDbLastError also reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Mono.Data.Sqlite;

namespace NorveTor.Native
{
    public static class DBAccessNative
    {
        private const int SQLITE_OK = 0;
        private const int SQLITE_ERROR = 1;
        private const int SQLITE_MISUSE = 21;
        private const int SQLITE_DONE = 101;

        private class ResultSet
        {
            public int Cookie;
            public List<string[]> Rows = new List<string[]>();
            public int Cursor;
            // Unmanaged copy of the last fetched field; freed on the next fetch or on NDbFree.
            public IntPtr LastField = IntPtr.Zero;
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<int, SqliteConnection> Connections = new Dictionary<int, SqliteConnection>();
        private static readonly Dictionary<long, ResultSet> Results = new Dictionary<long, ResultSet>();
        private static int _nextCookie;
        private static long _nextVm;
        private static int _lastError;

        public static int NDbOpen(string path)
        {
            lock (Sync)
            {
                SqliteConnection connection = null;
                try
                {
                    SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder();
                    builder.DataSource = path;
                    connection = new SqliteConnection(builder.ToString());
                    connection.Open();
                }
                catch (Exception ex)
                {
                    if (connection != null)
                        connection.Dispose();
                    _lastError = ErrorCodeOf(ex);
                    return -1;
                }

                int cookie = _nextCookie++;
                Connections.Add(cookie, connection);
                _lastError = SQLITE_OK;
                return cookie;
            }
        }

        public static int NDbClose(int cookie)
        {
            lock (Sync)
            {
                SqliteConnection connection;
                if (!Connections.TryGetValue(cookie, out connection))
                    return SQLITE_MISUSE;

                List<long> handles = new List<long>();
                foreach (KeyValuePair<long, ResultSet> pair in Results)
                {
                    if (pair.Value.Cookie == cookie)
                        handles.Add(pair.Key);
                }
                foreach (long vm in handles)
                    FreeResult(vm);

                Connections.Remove(cookie);
                connection.Dispose();
                return SQLITE_OK;
            }
        }

        /// <summary>
        /// Runs every statement of <paramref name="sql"/> in turn (an empty text does nothing) and
        /// then reports the connection's last inserted rowid.
        /// </summary>
        public static int NDbExcute(int cookie, string sql, ref long latestRowId)
        {
            lock (Sync)
            {
                SqliteConnection connection;
                if (!Connections.TryGetValue(cookie, out connection))
                    return _lastError = SQLITE_MISUSE;

                try
                {
                    if (!string.IsNullOrWhiteSpace(sql))
                    {
                        using (SqliteCommand command = new SqliteCommand(sql, connection))
                            command.ExecuteNonQuery();
                    }
                    using (SqliteCommand command = new SqliteCommand("SELECT last_insert_rowid();", connection))
                        latestRowId = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    return _lastError = ErrorCodeOf(ex);
                }
                return _lastError = SQLITE_OK;
            }
        }

        /// <summary>
        /// Runs the query and keeps all its rows; rows and cols are known at once and vm is a new
        /// result handle whose cursor is on the first row (or at the end when there is none).
        /// </summary>
        public static int NDbQuery(int cookie, string sql, ref int rows, ref int cols, ref long vm)
        {
            lock (Sync)
            {
                vm = 0;
                rows = 0;
                cols = 0;
                SqliteConnection connection;
                if (!Connections.TryGetValue(cookie, out connection))
                    return _lastError = SQLITE_MISUSE;

                ResultSet result = new ResultSet();
                result.Cookie = cookie;
                int columnCount = 0;
                try
                {
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        columnCount = reader.FieldCount;
                        while (reader.Read())
                        {
                            string[] row = new string[columnCount];
                            for (int i = 0; i < columnCount; i++)
                                row[i] = FieldText(reader, i);
                            result.Rows.Add(row);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return _lastError = ErrorCodeOf(ex);
                }

                vm = ++_nextVm;
                Results.Add(vm, result);
                rows = result.Rows.Count;
                cols = columnCount;
                return _lastError = SQLITE_OK;
            }
        }

        /// <summary>
        /// Runs the statement and writes the first column of its first row as text into value
        /// (at most size - 1 characters); no row leaves value empty.
        /// </summary>
        public static int NDbQueryPragma(int cookie, string sql, StringBuilder value, int size)
        {
            lock (Sync)
            {
                value.Length = 0;
                SqliteConnection connection;
                if (!Connections.TryGetValue(cookie, out connection))
                    return _lastError = SQLITE_MISUSE;

                try
                {
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0 && reader.Read())
                        {
                            string text = FieldText(reader, 0) ?? string.Empty;
                            if (text.Length > size - 1)
                                text = text.Substring(0, Math.Max(size - 1, 0));
                            value.Append(text);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return _lastError = ErrorCodeOf(ex);
                }
                return _lastError = SQLITE_OK;
            }
        }

        public static int NDbFree(int cookie, ref long vm)
        {
            lock (Sync)
            {
                ResultSet result;
                if (!TryGetResult(cookie, vm, out result))
                    return SQLITE_MISUSE;
                FreeResult(vm);
                vm = 0;
                return SQLITE_OK;
            }
        }

        public static int NDbReset(int cookie, ref long vm)
        {
            lock (Sync)
            {
                ResultSet result;
                if (!TryGetResult(cookie, vm, out result))
                    return SQLITE_MISUSE;
                result.Cursor = 0;
                return SQLITE_OK;
            }
        }

        public static bool NDbIsEOF(int cookie, ref long vm)
        {
            lock (Sync)
            {
                ResultSet result;
                if (!TryGetResult(cookie, vm, out result))
                    return true;
                return result.Cursor >= result.Rows.Count;
            }
        }

        /// <summary>
        /// Moves the cursor one row on; moving past the last row reaches EOF. At EOF already it
        /// answers SQLITE_DONE.
        /// </summary>
        public static int NDbNextRow(int cookie, ref long vm)
        {
            lock (Sync)
            {
                ResultSet result;
                if (!TryGetResult(cookie, vm, out result))
                    return SQLITE_MISUSE;
                if (result.Cursor >= result.Rows.Count)
                    return SQLITE_DONE;
                result.Cursor++;
                return SQLITE_OK;
            }
        }

        /// <summary>
        /// A pointer to a UTF-16, NUL-terminated copy of the current row's field (read it with
        /// Marshal.PtrToStringUni before the next fetch), or IntPtr.Zero for SQL NULL, for no
        /// current row or a field out of range.
        /// </summary>
        public static IntPtr NDbGetFieldValue(int cookie, ref long vm, int field)
        {
            lock (Sync)
            {
                ResultSet result;
                if (!TryGetResult(cookie, vm, out result))
                    return IntPtr.Zero;

                if (result.LastField != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(result.LastField);
                    result.LastField = IntPtr.Zero;
                }

                if (result.Cursor >= result.Rows.Count)
                    return IntPtr.Zero;
                string[] row = result.Rows[result.Cursor];
                if (field < 0 || field >= row.Length || row[field] == null)
                    return IntPtr.Zero;

                result.LastField = Marshal.StringToHGlobalUni(row[field]);
                return result.LastField;
            }
        }

        public static int NDbLastError()
        {
            lock (Sync)
            {
                return _lastError;
            }
        }

        private static bool TryGetResult(int cookie, long vm, out ResultSet result)
        {
            return Results.TryGetValue(vm, out result) && result.Cookie == cookie;
        }

        private static void FreeResult(long vm)
        {
            ResultSet result = Results[vm];
            if (result.LastField != IntPtr.Zero)
                Marshal.FreeHGlobal(result.LastField);
            result.LastField = IntPtr.Zero;
            Results.Remove(vm);
        }

        /// <summary>
        /// SQLite's text of the field, or null for SQL NULL. The provider would type a value by
        /// the column's declared type (a "timestamp" column as DateTime, "int" as Int32, ...), so
        /// only text columns are read through it; any other value is read by its storage class:
        /// an integer as GetInt64 (e.g. raw ticks), a real as GetDouble, text or blob as text.
        /// The provider's type checks throw InvalidCastException for a getter that does not
        /// match the storage class.
        /// </summary>
        private static string FieldText(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return null;
            if (reader.GetFieldType(i) == typeof(string))
                return (string)reader.GetValue(i);
            try
            {
                return reader.GetInt64(i).ToString(CultureInfo.InvariantCulture);
            }
            catch (InvalidCastException)
            {
            }
            try
            {
                return RealText(reader.GetDouble(i));
            }
            catch (InvalidCastException)
            {
            }
            return reader.GetString(i);
        }

        /// <summary>
        /// A REAL as SQLite writes it (printf "%!.15g"): 15 significant digits, always with a
        /// decimal point, e.g. 2.0, 0.1, 1.0e+20.
        /// </summary>
        private static string RealText(double d)
        {
            if (double.IsPositiveInfinity(d))
                return "Inf";
            if (double.IsNegativeInfinity(d))
                return "-Inf";
            string s = d.ToString("G15", CultureInfo.InvariantCulture);
            int e = s.IndexOf('E');
            string mantissa = e < 0 ? s : s.Substring(0, e);
            if (mantissa.IndexOf('.') < 0)
                mantissa += ".0";
            return e < 0 ? mantissa : mantissa + "e" + s.Substring(e + 1);
        }

        private static int ErrorCodeOf(Exception ex)
        {
            SqliteException sqliteException = ex as SqliteException;
            if (sqliteException != null)
                return (int)sqliteException.ErrorCode & 0xFF;
            return SQLITE_ERROR;
        }
    }
}
