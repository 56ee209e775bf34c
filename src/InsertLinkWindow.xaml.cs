/*
 * Dialog whose OK button sets DialogResult to true, which closes a window opened with ShowDialog
 * and makes that call return true.
 */
using System.Windows;

namespace Ume
{
    /// <summary>
    /// Interaction logic for InsertLinkWindow.xaml
    /// </summary>
    public partial class InsertLinkWindow : Window
    {
        public InsertLinkWindow()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
