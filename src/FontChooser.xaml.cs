/*
 * Lets the user pick a system font family, sorted by name, and a size from a fixed list, then
 * applies the chosen values to the current selection of the rich text box passed in.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Ume
{
    /// <summary>
    /// Interaction logic for FontChooser.xaml
    /// </summary>
    public partial class FontChooser : Window
    {
        private RichTextBox richContent;

        public FontChooser(RichTextBox richContent)
        {
            InitializeComponent();

            this.richContent = richContent;
            FontList.ItemsSource = Fonts.SystemFontFamilies.OrderBy(family => family.Source);
            SizeList.ItemsSource = new double[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
        }

        /// <summary>
        /// Each property is applied only when its list has a selection, so a list left unselected
        /// keeps the selection's existing family or size.
        /// </summary>
        private void OK_Click(object sender, RoutedEventArgs e)
        {
            if (FontList.SelectedItem != null)
            {
                richContent.Selection.ApplyPropertyValue(TextElement.FontFamilyProperty, FontList.SelectedItem);
            }

            if (SizeList.SelectedItem != null)
            {
                richContent.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, SizeList.SelectedItem);
            }

            DialogResult = true;
        }
    }
}
