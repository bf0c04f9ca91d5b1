/*
 * Code-behind for a view that opens clicked hyperlinks in the system's default handler and closes
 * the application's main window from its close button.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using static PstSplit.ToolDetails.CToolDetails;

namespace PstSplit.Views
{
    /// <summary>
    /// Interaction logic for SplittingView.xaml
    /// </summary>
    public partial class SplittingView : UserControl
    {
        public SplittingView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute must be true so the shell hands the web address to the default
                // browser; any launch exception is caught and dropped, so the view stays open.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {            
            Application.Current.MainWindow.Close();
        }
    }
}
