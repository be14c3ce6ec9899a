/*
 * Keeps a local SQLite database of device registrations keyed by address, a queue of event rows
 * per address, report name and number pairs, and user lookups. Every public data method opens a
 * new connection from the shared static m_connStr, runs one parameterized statement, copies any
 * rows into a dictionary, list or small object, and closes the connection in a finally block.
 * initSQL must run before anything else: it connects the log delegates to an
 * M9StatusAndDiagnostics object and then creates or upgrades the tables, CreateDb first and
 * UpdateOldDb second. Errors thrown inside a method's try are logged through M911LogError and
 * become false, null, empty or partly filled results rather than exceptions. In the data methods
 * conn.Open runs before the try, so a failure to open the file reaches the caller without being
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Web.Security;

namespace Melvanor.Common.SQLite
{
    /// <summary>
    /// No connection is held between calls. The only state is the three log delegates and the
    /// static connection string, so every instance works on the same database file, but each
    /// instance needs its own initSQL call to get its delegates.
    /// </summary>
    public class M9SQLiteInterface
    {
        /// <summary>
        /// Every catch in the data methods logs with this target and the category below. initSQL's
        /// failure message and closeSQL's message use M911OutputTarget.ALL instead.
        /// </summary>
        private const M911OutputTarget SqliteLogTarget = M911OutputTarget.ConsoleAndLogFile;
        private const M911EventCategory SqliteLogCategory = M911EventCategory.MANAGEMENT;

        /// <summary>
        /// These delegates are instance fields, set in initSQL from the diagnostics object's
        /// methods. Every catch block here calls M911LogError, so a second instance that shares the
        /// connection string still needs initSQL before it is used.
        /// </summary>
        private M911StatusAndDiagnostics M911LogError;
        private M911StatusAndDiagnostics M911LogWarning;
        private M911StatusAndDiagnostics M911LogInformation;
        /// <summary>
        /// This relative data source is used until a constructor replaces it. Because the field is
        /// static, the constructor's replacement also reaches every instance created earlier.
        /// </summary>
        private static string m_connStr = "Data Source=.\\SQLite.NET4\\M9.s3db";

        /// <summary>
        /// Determines if user exists in the SQLite store
        /// </summary>
        /// <param name="userName">User Name to check</param>
        /// <returns>true if the username is found in the table; otherwise, false</returns>
        public bool UserNameExists(string userName)
        {
            // The connection lives only for this call. It is closed in the finally block, which
            // also runs after the early return inside the try.
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            // Open comes before the try, so a missing or unreadable file throws to the caller and
            // is not logged. The other data methods repeat this pattern.
            conn.Open();
            // Username is matched without regard to case, so "Alice" and "alice" count as the same
            // user.
            string sql = "SELECT * FROM users WHERE Username=@userName COLLATE NOCASE";
            try
            {
                
                // The query names users, and it still reads the [Users] table from CreateDb
                // because SQLite table names ignore case. No column is read; the only question is
                // whether a first row exists.
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@userName", userName);
                    reader = cmd.ExecuteReader();
                    // Read returns true on the first matching row. Several rows with the same name
                    // in different case, such as "Alice" and "ALICE", still give just true.
                    if (reader.Read())
                    {
                        reader.Close();
                        return true;
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // After logging, control falls through to return false, so a failed query looks
                // the same to the caller as a missing user. UserMelvanorCodeExists treats a
                // failure the other way.
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT user name exists exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                // The finally also runs after return true, so the reader and connection are closed
                // on every path that enters the try.
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Determines if a user's Melvanor code exists in the SQLite store
        /// </summary>
        /// <param name="MelvanorCode">Code to check</param>
        /// <returns>true if the code is found in the table or the lookup fails; otherwise, false</returns>
        public bool UserMelvanorCodeExists(string MelvanorCode)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            // There is no COLLATE in the query, but the MelvanorCode column is declared COLLATE
            // NOCASE, so the comparison still ignores case.
            string sql = "SELECT * FROM users WHERE MelvanorCode=@code";
            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@code", MelvanorCode);
                    reader = cmd.ExecuteReader();
                    // One matching row is enough. The code comparison ignores case, so "ab12"
                    // finds a row stored as "AB12".
                    if (reader.Read())
                    {
                        reader.Close();
                        return true;
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT MelvanorCode exists exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
                // Returning true on failure means a caller that checks whether a code is free will
                // treat a failed lookup as the code already being in use.
                return true;
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Gets Report Configuration Settings from SQL Store
        /// </summary>
        public Dictionary<string, int> GetReportConfig()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            // The variable stays null if ExecuteReader throws. Once the dictionary has been
            // created, a later failure returns the rows read up to that point.
            Dictionary<string, int> reportInfo = null;
            // ORDER BY follows ReportName's NOCASE collation, so "alarm" is read before "Daily"
            // even though uppercase letters sort first in binary order.
            string sql = "SELECT * FROM ReportConfig ORDER BY ReportName";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    reader = cmd.ExecuteReader();
                    reportInfo = new Dictionary<string, int>();
                    while (reader.Read())
                    {
                        // ReportName is a NOCASE primary key, so no two stored names differ only
                        // by case, and Add never meets a duplicate. Rows (Daily, 3) and (alarm, 1)
                        // give alarm→1 and Daily→3. Lookups on the returned dictionary use the
                        // default case-sensitive comparer, unlike the database.
                        reportInfo.Add(reader.GetString(reader.GetOrdinal("ReportName")), reader.GetInt32(reader.GetOrdinal("ReportNumber")));
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT report config info exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return reportInfo;
        }
        /// <summary>
        /// Updates a specific report configuration setting into to SQL Store
        /// </summary>
        public bool UpdateReportConfig(string reportName, int reportNumber)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                // The WHERE clause uses ReportName's NOCASE collation, so the name "daily" updates
                // the row stored as "Daily".
                string txtSQLQuery = "UPDATE ReportConfig SET ReportNumber=@reportNumber WHERE ReportName=@reportName";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    // The constructor has already set this same text, so the assignment leaves the
                    // command unchanged. The other write methods repeat it.
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@reportNumber", reportNumber);
                    cmd.Parameters.AddWithValue("@reportName", reportName);
                    // The affected-row count is ignored. A name with no row updates nothing and
                    // still returns true, and no row is inserted; InsertReportConfig adds new
                    // names.
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite UPDATE report config exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;

        }

        /// <summary>
        /// Inserts a report config into the database
        /// </summary>
        /// <returns>Boolean value indicating insert success</returns>
        public bool InsertReportConfig(string reportName, int reportNumber)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "INSERT INTO ReportConfig (ReportName,ReportNumber) VALUES (@reportName, @reportNumber)";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@reportName", reportName);
                    cmd.Parameters.AddWithValue("@reportNumber", reportNumber);
                    // ReportName is the primary key. Inserting a name that already exists in any
                    // case breaks the constraint and throws; the catch logs the error and the
                    // method returns false.
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite INSERT report config exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Deletes a report config from the database
        /// </summary>
        /// <returns>Boolean value indicating delete success</returns>
        public bool RemoveReportConfig(string reportName, int reportNumber)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "DELETE FROM ReportConfig WHERE ReportName=@reportName AND ReportNumber=@reportNumber";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@reportName", reportName);
                    cmd.Parameters.AddWithValue("@reportNumber", reportNumber);
                    // Both name and number must match. Removing ("Daily", 4) when the row holds
                    // ("Daily", 3) deletes nothing, yet true is still returned because the row
                    // count is not checked.
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE report config exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Determines if Report Config Exists
        /// </summary>
        public bool ReportConfigExists(string reportName)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            string sql = "SELECT * FROM ReportConfig  WHERE ReportName=@reportName";
            
            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@reportName", reportName);
                    reader = cmd.ExecuteReader();
                    // Matching ignores case through the column collation. A query failure is
                    // logged and then reported as false, the same result as an unknown name.
                    if (reader.Read())
                    {
                        reader.Close();
                        return true;
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT report config exists exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return false;
        }
        /// <summary>
        /// Gets Report Configuration Settings from SQL Store
        /// </summary>
        public Dictionary<int, string> GetReportConfig(string reportName)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            Dictionary<int, string> reportInfo = null;
            string sql = "SELECT * FROM ReportConfig  WHERE ReportName=@reportName";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@reportName", reportName);
                    reader = cmd.ExecuteReader();
                    // ReportName is the primary key, so at most one row matches and the dictionary
                    // ends with zero or one entry. Unlike the parameterless overload, it is keyed
                    // by number: ("Daily", 3) gives 3→"Daily".
                    reportInfo = new Dictionary<int, string>();
                    while (reader.Read())
                    {
                        reportInfo.Add(reader.GetInt32(reader.GetOrdinal("ReportNumber")), reader.GetString(reader.GetOrdinal("ReportName")));
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT report config info exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            // The result is null only when the query fails before the dictionary exists. An
            // unknown name gives an empty dictionary.
            return reportInfo;

        }

        /// <summary>
        /// m_connStr is static, so constructing any instance changes the data source for every
        /// instance and for the static UpdateOldDb. The file is path\filename, for example
        /// "C:\data" and "M9.s3db" give "Data Source=C:\data\M9.s3db".
        /// </summary>
        public M9SQLiteInterface(string path, string filename)
	    {
            // Path.Combine adds a separator when path has none. If filename is itself an absolute
            // path, path is ignored and filename is used alone.
            m_connStr = string.Format("Data Source={0}", System.IO.Path.Combine(path, filename));
	    }

        /// <summary>
        /// This must be called before any other method. The log delegates stay null until then, and
        /// every catch block calls M911LogError. Returns false when table setup throws, after
        /// logging to all outputs.
        /// </summary>
        public bool initSQL(M9StatusAndDiagnostics msd)
        {
            // Each delegate wraps an instance method of msd, so msd must remain usable for as long
            // as this object logs. A null msd makes this line throw, and that happens before the
            // try.
            M911LogError = new M911StatusAndDiagnostics(msd.M9LogError);
            M911LogWarning = new M911StatusAndDiagnostics(msd.M9LogWarning);
            M911LogInformation = new M911StatusAndDiagnostics(msd.M9LogInformation);

            try
            {
                // CreateDb logs each failed CREATE itself and UpdateOldDb swallows its own error,
                // so this catch is reached only when something escapes those handlers. True can
                // therefore come back even when a table could not be created.
                InitializeDb();
                return true;
            }
            catch (Exception ex)
            {
                M911LogError(M911OutputTarget.ALL, SqliteLogCategory, "Problem initializing Database: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            return false;
        }

        /// <summary>
        /// This only writes a log entry. There is no connection held open to close.
        /// </summary>
        public void closeSQL()
        {
            M911LogInformation(M911OutputTarget.ALL, M911EventCategory.COMMUNICATIONS, "Closing database.");
        }

        /// <summary>
        /// The key is address, which is the primary key of M9DeviceInfo, so Add will not see a
        /// duplicate. If a row fails to read partway through, the rows already read are returned.
        /// The result is null only when the failure happens before the dictionary is created.
        /// </summary>
        public Dictionary<string, deviceInfo> GetDeviceInfo()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            Dictionary<string, deviceInfo> deviceInfo = null;
            // Rows are read grouped by devType and by address within each type. The returned
            // dictionary is keyed by address only.
            string sql = "SELECT * FROM M9DeviceInfo ORDER BY devType, address";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    reader = cmd.ExecuteReader();
                    deviceInfo = new Dictionary<string, deviceInfo>();
                    while (reader.Read())
                    {
                        int ordinal = reader.GetOrdinal("notificationSound");
                        // A NULL notificationSound is read as "default", the same value the column
                        // default supplies.
                        string notificationSound = reader.IsDBNull(ordinal) ? "default" : reader.GetString(ordinal);
                        // Columns are found by name on every row, so the column order in the table
                        // does not matter. devType and devToken are read with GetString, which
                        // relies on the schema's NOT NULL for those two columns.
                        deviceInfo.Add(reader.GetString(reader.GetOrdinal("address")), new deviceInfo(reader.GetString(reader.GetOrdinal("devType")), reader.GetString(reader.GetOrdinal("devToken")), notificationSound));
                    }
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT device info exception (list): Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return deviceInfo;
        }

        /// <summary>
        /// Returns null when no row matches the address or when the read fails.
        /// </summary>
        public deviceInfo GetDeviceInfo(string address)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            deviceInfo deviceInfo = null;
            // address is the primary key, so at most one row matches. An unknown address leaves
            // deviceInfo null.
            string sql = "SELECT * FROM M9DeviceInfo WHERE address=@address";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@address", address);
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        int ordinal = reader.GetOrdinal("notificationSound");
                        string notificationSound = reader.IsDBNull(ordinal) ? "default" : reader.GetString(ordinal);
                        deviceInfo = new deviceInfo(reader.GetString(reader.GetOrdinal("devType")), reader.GetString(reader.GetOrdinal("devToken")), notificationSound);
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT device info exception: Source {0}, Message {1}", ex.Source, ex.Message);
                // The reset makes sure a failure that happens after the object was built, such as
                // in reader.Close, still returns null.
                deviceInfo = null;
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return deviceInfo;
        }

        /// <summary>
        /// address is the primary key, so an existing row for that address is deleted and replaced
        /// as a whole.
        /// </summary>
        public bool InsertOrReplaceDeviceInfo(string address, deviceInfo devInfo)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "INSERT OR REPLACE INTO M9DeviceInfo (address,devType,devToken,notificationSound) VALUES (@address, @devType, @devToken, @notificationSound)";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@address", address);
                    // A null devInfo throws here when its fields are read. The catch logs the
                    // error and the method returns false, and no row is written.
                    cmd.Parameters.AddWithValue("@devType", devInfo.deviceType);
                    cmd.Parameters.AddWithValue("@devToken", devInfo.deviceToken);
                    cmd.Parameters.AddWithValue("@notificationSound", devInfo.notificationSound);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite INSERT OR REPLACE device info exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Returns true even when no row matches the address, because the affected-row count is not
        /// checked.
        /// </summary>
        public bool UpdateDeviceInfo(string address, deviceInfo devInfo)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "UPDATE M9DeviceInfo SET devType=@devType, devToken=@devToken, notificationSound=@notificationSound WHERE address=@address";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    // Unlike InsertOrReplaceDeviceInfo, this never creates a row. Use that method
                    // when the address may not be registered yet.
                    cmd.Parameters.AddWithValue("@address", address);
                    cmd.Parameters.AddWithValue("@devType", devInfo.deviceType);
                    cmd.Parameters.AddWithValue("@devToken", devInfo.deviceToken);
                    cmd.Parameters.AddWithValue("@notificationSound", devInfo.notificationSound);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite UPDATE device info exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Deletes only the device row for this address. Event rows for the same address in
        /// M9EventData stay until RemoveEventData or another event removal runs.
        /// </summary>
        public bool RemoveDeviceInfo(string address)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "DELETE FROM M9DeviceInfo WHERE address=@address";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@address", address);
                    cmd.ExecuteNonQuery();
                    // true is returned whether or not a row matched the address.
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE device info exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Empties M9DeviceInfo but keeps the table. Queued events in M9EventData are not touched.
        /// </summary>
        public bool ClearDeviceInfo()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "DELETE FROM M9DeviceInfo";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE ALL device info exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Returns null when the address has no events or the query fails. Only command and payload
        /// are copied from the row, not the address or dateEntered.
        /// </summary>
        public EventData GetLastEventData(string address)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            EventData last = null;        
            // dateEntered is stored to the second, so when several rows share the newest second,
            // any one of them can be returned.
            string sql = "SELECT * FROM M9EventData WHERE address=@address ORDER BY dateEntered DESC LIMIT 1";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@address", address);
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        last = new EventData(reader.GetString(reader.GetOrdinal("command")), reader.GetString(reader.GetOrdinal("payload")));
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT Last event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return last;
        }

        public List<EventData> GetEventData(string address)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            // The list is created before the query, so the result is never null. It is empty for
            // an unknown address or an early failure, and partial if a later row fails.
            List<EventData> eventList = new List<EventData>();
            // There is no ORDER BY here, so SQLite does not promise that events come back in
            // insertion order.
            string sql = "SELECT * FROM M9EventData WHERE address=@address";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    cmd.Parameters.AddWithValue("@address", address);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        eventList.Add(new EventData(reader.GetString(reader.GetOrdinal("command")), reader.GetString(reader.GetOrdinal("payload"))));
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return eventList;
        }

        /// <summary>
        /// dateEntered is filled in by the column default, the current UTC time to the second.
        /// </summary>
        public bool AddEventData(string address, EventData eventData)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                // dateEntered and rowid are left out. SQLite fills dateEntered from its default
                // and assigns the next rowid, and RemoveExcessEventData uses the rowid to order
                // rows from the same second.
                string txtSQLQuery = "INSERT INTO M9EventData (address,command, payload) VALUES (@address, @command, @payload)";

                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@address", address);
                    cmd.Parameters.AddWithValue("@command", eventData.command);
                    cmd.Parameters.AddWithValue("@payload", eventData.payload);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite INSERT event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        public bool RemoveEventData(string address)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "DELETE FROM M9EventData WHERE address=@address";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    // Removes every queued event for this one address. true is returned even when
                    // there were none.
                    cmd.Parameters.AddWithValue("@address", address);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// eventTimeToLive is in minutes and applies to every address at once. A TTL of 0 builds
        /// "-0 minutes" and removes every row entered up to the current second.
        /// </summary>
        public bool RemoveOldEventData(int eventTimeToLive)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                // datetime('now', '-N minutes') gives a UTC time in 'YYYY-MM-DD HH:MM:SS' form,
                // the same form CURRENT_TIMESTAMP writes into dateEntered, so the text comparison
                // follows time order. With a TTL of 30 at 12:00 UTC, rows entered at or before
                // 11:30 are removed.
                string txtSQLQuery = "DELETE FROM M9EventData WHERE dateEntered<= (SELECT (datetime('now', @age)))";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    // The modifier must be built as text such as "-30 minutes". A negative TTL
                    // would produce "--30 minutes", which SQLite does not accept as a modifier.
                    cmd.Parameters.AddWithValue("@age", string.Format("-{0} minutes", eventTimeToLive));
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE old event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

         /// <summary>
         /// eventMaxQueue is the number of newest rows kept. With 0, LIMIT 0 selects nothing to
         /// keep, so every row of the address is deleted. A negative value means no limit in
         /// SQLite, so nothing is deleted.
         /// </summary>
         public bool RemoveExcessEventData(string address,int eventMaxQueue)
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                // Deletes this address's rows other than its @maxQueue newest (rows of the same
                // second are ordered by insertion). With a limit of 3 and rows at 10:00, 10:01,
                // 10:02, 10:03 and 10:04, the rows of 10:00 and 10:01 go. Other addresses' rows
                // stay, and an address with no more than @maxQueue rows keeps them all.
                string txtSQLQuery = "DELETE FROM M9EventData WHERE address=@address AND rowid NOT IN ( SELECT rowid FROM M9EventData WHERE address=@address ORDER BY dateEntered DESC, rowid DESC LIMIT @maxQueue )";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.Parameters.AddWithValue("@address", address);
                    // @address appears twice in the statement, and this one named parameter fills
                    // both places.
                    cmd.Parameters.AddWithValue("@maxQueue", eventMaxQueue);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE excess event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Removes queued events for every address in one statement. The table and the device rows
        /// stay.
        /// </summary>
        public bool ClearEventData()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            conn.Open();
            try
            {
                string txtSQLQuery = "DELETE FROM M9EventData";
                using (SQLiteCommand cmd = new SQLiteCommand(txtSQLQuery, conn))
                {
                    cmd.CommandText = txtSQLQuery;
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite DELETE ALL event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                conn.Close();
            }
            return false;
        }

        /// <summary>
        /// Rows are grouped by address. Inside each address, no order is requested.
        /// </summary>
        public Dictionary<string, List<EventData>> GetAllEventData()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            // The dictionary is created before the query, so the result is never null. After a
            // failure partway through, it holds the rows read before the failure.
            Dictionary<string, List<EventData>> eventSummary = new Dictionary<string, List<EventData>>();
            EventData ed;
            string address;
            // The SQLite connection is opened and closed on every call, and no state is kept
            // between calls.
            string sql = "SELECT * FROM M9EventData ORDER BY address";

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        address = reader.GetString(reader.GetOrdinal("address"));
                        ed = new EventData(reader.GetString(reader.GetOrdinal("command")), reader.GetString(reader.GetOrdinal("payload")));
                        // Rows arrive sorted by address, and a list is created the first time an
                        // address appears. Rows for a, a, b give a→two events and b→one event.
                        if (!eventSummary.ContainsKey(address))
                        {
                            eventSummary.Add(address, new List<EventData>());
                        }
                        eventSummary[address].Add(ed);
                    }
                    reader.Close();
                }

            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }

            return eventSummary;
        }

        /// <summary>
        /// count(*) comes back as a 64-bit value and is read with GetInt32.
        /// </summary>
        public Dictionary<string, int> GetEventDataSummary()
        {
            SQLiteConnection conn = new SQLiteConnection(m_connStr);
            SQLiteDataReader reader = null;
            conn.Open();
            Dictionary<string, int> eventSummary = new Dictionary<string, int>();
            int count;
            string address;
            // The lowercase m9eventdata still names M9EventData because SQLite table names ignore
            // case. An address with no rows does not appear in the result at all.
            string sql = "SELECT address, count(*) AS storedevents FROM m9eventdata GROUP BY address ORDER BY address";

            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                {

                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        address = reader.GetString(reader.GetOrdinal("address"));
                        count = reader.GetInt32(reader.GetOrdinal("storedevents"));
                        // GROUP BY returns one row per address, so Add never sees a duplicate key.
                        // Three rows for "A" and one for "B" give A→3 and B→1.
                        eventSummary.Add(address, count);
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite SELECT stored event data exception: Source {0}, Message {1}", ex.Source, ex.Message);
            }
            finally
            {
                if (reader != null) { reader.Close(); }
                conn.Close();
            }
            return eventSummary;
        }


        /// <summary>
        /// Called only from initSQL, inside its try. Running it against a database that is already
        /// set up changes nothing.
        /// </summary>
        private void InitializeDb()
        {
           // The tables must exist before UpdateOldDb can alter M9DeviceInfo.
           CreateDb();
           UpdateOldDb();
        }

        /// <summary>
        /// Each statement opens its own connection and has its own catch. One failing CREATE is
        /// logged and the rest still run. IF NOT EXISTS makes it harmless to run this at every
        /// startup.
        /// </summary>
        private void CreateDb()
        {

            // The five tables are device registrations keyed by address, users, report name and
            // number pairs, a server config table, and the event queue. The event queue's
            // dateEntered defaults to CURRENT_TIMESTAMP, the current UTC time in text form.
            List<string> tableCreationStatements = new List<string>()
            {
                "CREATE TABLE IF NOT EXISTS M9DeviceInfo (address VARCHAR (255) UNIQUE NOT NULL PRIMARY KEY, devType VARCHAR (25) NOT NULL, devToken VARCHAR (255) NOT NULL, notificationSound VARCHAR (255) NOT NULL DEFAULT \"default\");",
                "CREATE TABLE IF NOT EXISTS [Users] (\n[PKID] varchar(36) NULL,\n[Username] varchar(50) COLLATE NOCASE NULL,\n[MelvanorCode] varchar(255) COLLATE NOCASE NULL,\n[ApplicationName] varchar(100) NULL,\n[Email] varchar(100) NULL,\n[Password] varchar(128) NULL,\n[PasswordQuestion] varchar(255) NULL,\n[PasswordAnswer] varchar(255) NULL,\n[Comment] varchar(255) NULL,\n[IsApproved] tinyint(1) NULL,\n[LastActivityDate] datetime NULL,\n[LastLoginDate] datetime NULL,\n[LastPasswordChangedDate] datetime NULL,\n[CreationDate] datetime NULL,\n[IsOnLine] tinyint(1) NULL,\n[IsLockedOut] tinyint(1) NULL,\n[LastLockedOutDate] datetime NULL,\n[FailedPasswordAttemptCount] int(11) NULL,\n[FailedPasswordAttemptWindowStart] datetime NULL,\n[FailedPasswordAnswerAttemptCount] int(11) NULL,\n[FailedPasswordAnswerAttemptWindowStart] datetime NULL\n)",
                "CREATE TABLE IF NOT EXISTS [ReportConfig] (\n[ReportName] varchar(255) COLLATE NOCASE PRIMARY KEY NOT NULL,\n[ReportNumber] INTEGER NOT NULL\n)",
                "CREATE TABLE IF NOT EXISTS [M9ServerConfig] ([PNCert] VARCHAR(50)  UNIQUE NULL);",
                "CREATE TABLE IF NOT EXISTS [M9EventData] ([address] VARCHAR(255)  NOT NULL,[dateEntered] TIMESTAMP DEFAULT CURRENT_TIMESTAMP NOT NULL,[command] VARCHAR(50)  NOT NULL,[payload] VARCHAR(1024)  NOT NULL);"
            };

            // Statements run in list order. If one fails, for example because the file is locked,
            // the failure is logged and the loop goes on to the next statement.
            foreach (var sql in tableCreationStatements)
            {
                try
                {
                    // If the database file does not exist yet, opening this connection creates it
                    // at the path in m_connStr.
                    using (SQLiteConnection conn = new SQLiteConnection(m_connStr))
                    {
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    M911LogError(SqliteLogTarget, SqliteLogCategory, "SQLite CREATE TABLE exception: Source {0}, Message {1}", ex.Source, ex.Message);
                }
            }
          
            
        }

        /// <summary>
        /// Runs after CreateDb. On a database whose M9DeviceInfo was created without
        /// notificationSound, this adds the column. Existing rows get the text "default", which
        /// keeps NOT NULL valid. On a current database the ALTER fails because the column already
        /// exists.
        /// </summary>
        private static void UpdateOldDb()
        {
            try
            {
                // It reads only the static m_connStr, so no instance fields are needed. It acts on
                // whichever file the most recent constructor chose.
                using (SQLiteConnection conn = new SQLiteConnection(m_connStr))
                {
                    conn.Open();
                    // SQLite accepts ADD COLUMN with NOT NULL only when a non-NULL default is
                    // given, which is why this statement includes one.
                    string updateScmd = "ALTER TABLE M9DeviceInfo ADD COLUMN notificationSound VARCHAR (255) NOT NULL DEFAULT \"default\";";
                    using (SQLiteCommand cmd = new SQLiteCommand(updateScmd, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
                //nothing to do, column already added
            }
        }
    }
}
