using System.Windows;

namespace Ume
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // MainWindow opens this file when it has loaded
            if (e.Args.Length > 0)
            {
                // Only the first argument is kept, and it is stored under the same key that
                // MainApp_Loaded reads.
                Properties["StartupFile"] = e.Args[0];
            }
        }
    }
}
