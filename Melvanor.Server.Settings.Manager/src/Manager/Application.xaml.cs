using System.Windows;

namespace Melvanor.Server.Manager
{
    /// <summary>
    /// Interaction logic for Application.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
