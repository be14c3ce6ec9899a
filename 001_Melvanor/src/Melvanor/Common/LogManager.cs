namespace Melvanor.Common
{
    #region Enums

    public enum M911OutputTarget
    {
        /// <summary>
        /// Values are distinct bits, so targets can be combined; ALL is 1 | 2 | 4.
        /// </summary>
        CONSOLE        = 1,
        SYSTEM_LOG     = 2,
        MELVANOR_LOG  = 4,
        ALL            = 7
    }

    public enum M911EventCategory : short
    {
        COMMUNICATIONS = 1001,
        SECURITY       = 1002,
        MANAGEMENT     = 1003,
        GENERAL        = 1004,
        DEBUG          = 1005
    }
    #endregion

    #region Delegates

    /// <summary>
    /// Callers pass a format string and arguments in the string.Format style rather than a finished
    /// message.
    /// </summary>
    public delegate void M911StatusAndDiagnostics
        (M911OutputTarget target, M911EventCategory category, string format, params object[] args);

    #endregion
}
