using System.Windows;

namespace Melvanor.Server.Settings.Manager
{
    /// <summary>
    /// Application object with no startup logic of its own.
    /// </summary>
    public class App : Application
    {
        public App()
        {

        }

    }
}
