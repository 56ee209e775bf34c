/*
 * Confirmation dialog: OK sets DialogResult to true, closing the window so that ShowDialog returns
 * true.
 */
using System.Windows;

namespace Ume
{
    /// <summary>
    /// Interaction logic for TitleWindow.xaml
    /// </summary>
    public partial class TitleWindow : Window
    {
        public TitleWindow()
        {
            InitializeComponent();
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
