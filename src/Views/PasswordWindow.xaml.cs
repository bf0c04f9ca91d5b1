/*
 * Modal prompt that shows a file name. OK stores the typed password in Password and returns a true
 * dialog result. Cancel returns false and leaves Password empty.
 */
using System.Windows;

namespace PstSplit.Views
{
    public partial class PasswordWindow : Window
    {
        public string Password { get; private set; } = string.Empty;
        public PasswordWindow(string fileName)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            FileNameText.Text = fileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password = PstPasswordBox.Password;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
