namespace Melvanor.Server.Settings.Manager
{
    /// <summary>
    /// The settings manager's version, shown in the window title. It follows the server's version.
    /// </summary>
    public static class Version
    {
        public const string ThisBuild = "2.5.0";
    }
}
