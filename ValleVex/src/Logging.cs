/*
 * Wraps one log4net logger behind static methods that write a formatted message at one of four
 * levels, serialize writes under a single lock and can be switched off globally. The
 * level-specific methods check the enabled flag and forward to LogMessage, which checks it again
 * and dispatches to the matching log4net format call.
 */
using System;
using System.Reflection;
using log4net;

namespace ValleVex
{
    public enum LogLevel
    {
        LOG_DEBUG = 0,
        LOG_INFO = 1,
        LOG_WARN = 2,
        LOG_ERROR = 3
    }

    public static class Logging
    {
        /// <summary>
        /// Named after the Logging class itself, so every message goes to the same logger whatever
        /// class calls it.
        /// </summary>
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static object logLock = new object();
        /// <summary>
        /// Starts true; while false every Log method returns before anything is formatted or
        /// written.
        /// </summary>
        private static bool m_loggingEnabled = true;

        public static bool LoggingEnabled
        {
            get
            {
                return m_loggingEnabled;
            }

            set
            {
                m_loggingEnabled = value;
            }
        }

        /// <summary>
        /// LogMessage matches its level against the enum values, so these fields must keep those
        /// values for the wrappers to reach the right case.
        /// </summary>
        public static int Log_Debug = (int)LogLevel.LOG_DEBUG;
        public static int Log_Info = (int)LogLevel.LOG_INFO;
        public static int Log_Warn = (int)LogLevel.LOG_WARN;
        public static int Log_Error = (int)LogLevel.LOG_ERROR;

        public static void LogMessage(int level, string format, params object[] args)
        {
            if (false == m_loggingEnabled)
            {
                return;
            }

            try
            {
                lock (logLock)
                {
                    switch (level)
                    {
                        case (int)LogLevel.LOG_DEBUG:
                            m_log.DebugFormat(format, args);
                            break;
                        case (int)LogLevel.LOG_INFO:
                            m_log.InfoFormat(format, args);
                            break;
                        case (int)LogLevel.LOG_WARN:
                            m_log.WarnFormat(format, args);
                            break;
                        case (int)LogLevel.LOG_ERROR:
                            m_log.ErrorFormat(format, args);
                            break;
                        // A level outside 0 to 3 writes nothing and raises no error.
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the log4net call is written to the console instead of
                // reaching the caller.
                Console.WriteLine(string.Format("Logging.LogMessage: Args: '{0}'   Exception: {1},  Source: {2}", args, e.Message, e.Source));
            }
        }

        public static void LogDebugMessage(string format, params object[] args)
        {
            if (false == m_loggingEnabled)
            {
                return;
            }

            LogMessage(Log_Debug, format, args);
        }

        public static void LogInfoMessage(string format, params object[] args)
        {
            if (false == m_loggingEnabled)
            {
                return;
            }

            LogMessage(Log_Info, format, args);
        }

        public static void LogWarnMessage(string format, params object[] args)
        {
            if (false == m_loggingEnabled)
            {
                return;
            }

            LogMessage(Log_Warn, format, args);
        }

        public static void LogErrorMessage(string format, params object[] args)
        {
            if (false == m_loggingEnabled)
            {
                return;
            }

            LogMessage(Log_Error, format, args);
        }
    }
}
