/*
 * Input filtering for a view: date pickers ignore typed keys, and a text box accepts only digits,
 * commas and hyphens.
 */
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for ViewPage.xaml
    /// </summary>
    public partial class ViewPage : UserControl
    {
        public ViewPage()
        {
            InitializeComponent();
        }

        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Tab)
            {
                // Tab still passes so focus can leave the picker; dates can only come from its
                // calendar.
                e.Handled = true; // Prevent typing
            }
        }

        private static readonly Regex _regex = new Regex("^[0-9,-]+$"); 

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk is tested alone, so "7", "," or "-" passes while "a" or a space is
            // rejected.
            e.Handled = !_regex.IsMatch(e.Text);
        }
    }
}
