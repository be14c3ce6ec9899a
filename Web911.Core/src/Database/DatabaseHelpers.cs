/*
 * Reads the SQLite connection string from application configuration and runs two queries: all
 * report settings, and one user's code by username. Initialize must run first, because otherwise
 * m_connectionString is null when a connection is built. Each query opens its own connection and
 * closes it in a finally block. On SQLiteException, the writeExceptionsToEventLog setting decides
 * the outcome. When it is on, the error goes to the Windows Event Log and whatever was read so far
 * is returned. When it is off, the exception goes back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Hosting;
using System.Text;
using System.Data.SQLite;
using System.Configuration.Provider;
using System.Diagnostics;

using Web911.Core.Models;
using Web911.Core.Data;

namespace Web911.Core.Database
{
    public class DatabaseHelpers
    {
        private string m_connectionString;
        public void Initialize()
        {
            // The appSettings key must be present, or ToUpper runs on null and throws. Case is
            // ignored, so "true" and "True" both enable logging. The flag is only ever switched on
            // here and otherwise keeps its false default.
            if (ConfigurationManager.AppSettings["writeExceptionsToEventLog"].ToUpper() == "TRUE")
            {
                pWriteExceptionsToEventLog = true;
            }

            // Get the connection string
            ConnectionStringSettings pConnectionStringSettings = ConfigurationManager.ConnectionStrings["SQLiteConnection"];

            // A missing entry, or a connection string that is empty or only whitespace, is
            // rejected before any query can run.
            if ((pConnectionStringSettings == null) || (pConnectionStringSettings.ConnectionString.Trim() == ""))
            {
                throw new ProviderException("Connection string cannot be blank.");
            }
            m_connectionString = pConnectionStringSettings.ConnectionString;
        }

        public List<ReportConfigItem> GetReportConfigList()
        {
            SQLiteConnection dbConn = new SQLiteConnection(m_connectionString);
            // SELECT * relies on column order: column 0 must be the name and column 1 the number,
            // or GetString and GetInt32 below read the wrong fields.
            SQLiteCommand dbCmd = new SQLiteCommand("SELECT * FROM ReportConfig", dbConn);

            List<ReportConfigItem> configs = new List<ReportConfigItem>();
            SQLiteDataReader rdr = null;

            try
            {
                dbConn.Open();
                rdr = dbCmd.ExecuteReader();

                while (rdr.Read())
                {
                    string reportName = rdr.GetString(0);
                    int reportNum = rdr.GetInt32(1);

                    configs.Add(new ReportConfigItem { ReportNumber = reportNum, ReportName = reportName });
                }
            }
            catch (SQLiteException sqliteException)
            {
                // When logging is on, the exception is swallowed and configs returns the rows read
                // before the failure, which may be none.
                if (WriteExceptionsToEventLog)
                {
                    WriteToEventLog(sqliteException, "GetReportConfigList failed: " + sqliteException.Message);
                }
                else
                {
                    throw sqliteException;
                }
            }
            finally
            {
                if (rdr != null)
                {
                    rdr.Close();
                }
                // Runs on success and failure alike, so the command is disposed and the connection
                // closed on every path.
                dbCmd.Dispose();
                dbConn.Close();
            }

            return configs;
        }

        public string GetUserMelvanorCode(string userName)
        {
            string code = null;
            SQLiteConnection dbConn = new SQLiteConnection(m_connectionString);
            string sqlCmd = "SELECT MelvanorCode FROM users WHERE Username=@userName";
            SQLiteDataReader rdr = null;

            try
            {
                using( SQLiteCommand dbCmd = new SQLiteCommand(sqlCmd, dbConn) )
                {
                    // The username is bound as a parameter rather than spliced into the SQL. A
                    // null username is sent as an empty string.
                    dbCmd.Parameters.AddWithValue("@userName", userName ?? String.Empty);
                    dbConn.Open();
                    rdr = dbCmd.ExecuteReader();
                    // Only the first matching row is read. With no match, code stays null.
                    if (rdr.Read())
                    {
                        // A database NULL in MelvanorCode comes back as DBNull, whose ToString is
                        // an empty string.
                        code = rdr["MelvanorCode"].ToString();
                    }
                    rdr.Close();
                }

            }
            catch (SQLiteException sqliteException)
            {
                string errorMessage = String.Format("SQLite SELECT MelvanorCode exception: Source {0}, Message {1}", sqliteException.Source, sqliteException.Message);

                if (WriteExceptionsToEventLog)
                {
                    WriteToEventLog(sqliteException, errorMessage);
                }
                else
                {
                    throw sqliteException;
                }
            }
            finally
            {
                if (rdr != null)
                {
                    rdr.Close();
                }
                dbConn.Close();
            }

            return code;
        }

        /// <summary>
        /// Source and log name used for every entry written by WriteToEventLog.
        /// </summary>
        private string eventSource = "ReportConfigProvider";
        private string eventLog = "Application";
        private string exceptionMessage = "An exception occurred. Please check the Event Log.";
        private bool pWriteExceptionsToEventLog;

        /// <summary>
        /// Set from configuration in Initialize. Changing it afterwards switches later queries
        /// between logging and rethrowing.
        /// </summary>
        public bool WriteExceptionsToEventLog
        {
            get { return pWriteExceptionsToEventLog; }
            set { pWriteExceptionsToEventLog = value; }
        }

        /// <summary>
        /// Writes one entry made of the fixed message, the action text and the full exception text,
        /// separated by blank lines.
        /// </summary>
        private void WriteToEventLog(SQLiteException e, string action)
        {
            EventLog Log = new EventLog();
            Log.Source = eventSource;
            Log.Log = eventLog;

            string message = exceptionMessage + "\n\n";
            message += "Action: " + action + "\n\n";
            message += "Exception: " + e.ToString();

            Log.WriteEntry(message);
            Log.Dispose();
        }
    }
}
