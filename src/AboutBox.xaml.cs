using System.Windows;

namespace Ume
{
    /// <summary>
    /// Interaction logic for AboutBox.xaml
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();

            VersionText.Text = "Version " + MainWindow.APP_VERSION;
        }
    }
}
