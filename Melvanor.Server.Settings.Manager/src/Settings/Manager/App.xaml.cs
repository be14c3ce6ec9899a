/*
 * WPF application class; its constructor adds no startup logic of its own.
 */
using System.Windows;

namespace Melvanor.Server.Manager
{
    public partial class App : Application
    {
        public App()
        {

        }

    }
}
