/*
 * Defines log output targets as bit flags, event categories backed by short values, and the
 * delegate signature that log calls use. Alias names share the values of the main members, so they
 * select the same targets and categories.
 */
namespace Melvanor.Common
{
    #region Enums

    public enum M911OutputTarget
    {
        /// <summary>
        /// The values are distinct bits, so targets combine with OR; ALL is 1|2|4 = 7.
        /// </summary>
        CONSOLE        = 1,
        SYSTEM_LOG     = 2,
        MELVANOR_LOG  = 4,
        ALL            = 7,

        // Names the log calls use for the same targets.
        Console                  = CONSOLE,
        Display                  = CONSOLE,
        PopUpListBox             = CONSOLE,
        File                     = MELVANOR_LOG,
        M911File                 = MELVANOR_LOG,
        ConsoleAndLogFile        = CONSOLE | MELVANOR_LOG,
        CONSOLE_AND_LOG          = CONSOLE | MELVANOR_LOG,
        CONSOLE_LOG_AND_EVENTLOG = ALL
    }

    /// <summary>
    /// Values run from 1001 to 1005 and fit in the short base type.
    /// </summary>
    public enum M911EventCategory : short
    {
        COMMUNICATIONS = 1001,
        SECURITY       = 1002,
        MANAGEMENT     = 1003,
        GENERAL        = 1004,
        DEBUG          = 1005,

        // Names the log calls use for the same categories.
        WebCommunications     = COMMUNICATIONS,
        BridgeServices        = COMMUNICATIONS,
        CommunicationSetup    = COMMUNICATIONS,
        SASAMAT_SERVER        = COMMUNICATIONS,
        M911_SERVER           = COMMUNICATIONS,
        INTEROPERABILITY      = COMMUNICATIONS,
        WebSecurity           = SECURITY,
        SecurityInstall       = SECURITY,
        Administrative        = MANAGEMENT,
        EventCategory_Setting = MANAGEMENT,
        M911_STARTUP          = MANAGEMENT,
        EVENTLOG              = MANAGEMENT,
        General               = GENERAL,
        Advanced              = DEBUG,
        M911_LOG_TRACE        = DEBUG
    }

    /// <summary>
    /// Target and category names of the server console's log calls.
    /// </summary>
    public static class ConstantsLog
    {
        public const M911OutputTarget LOG_CONSOLE = M911OutputTarget.CONSOLE;
        public const M911OutputTarget LOG_NOTICE = M911OutputTarget.MELVANOR_LOG;
        public const M911EventCategory EVENT_INFORMATION = M911EventCategory.MANAGEMENT;
    }
    #endregion

    #region Delegates

    /// <summary>
    /// Callers pass a target, a category and a format string, then any number of arguments inline
    /// through params.
    /// </summary>
    public delegate void M911StatusAndDiagnostics
        (M911OutputTarget target, M911EventCategory category, string format, params object[] args);

    #endregion
}
