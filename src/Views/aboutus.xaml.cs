/*
 * About window that fills its labels from CToolDetails and opens its website link through the
 * shell.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using PstSplit.ToolDetails;

namespace PstSplit.Views
{
    public partial class aboutus
    {
        public aboutus()
        {
            InitializeComponent();
            Title = CToolDetails.ToolTile;
            ToolName.Text = CToolDetails.ToolName + " v1.0.0.1";
            // The Uri constructor throws if HomeLink is not an absolute URI, and that would stop
            // the window from being constructed.
            Uri home = new Uri(CToolDetails.HomeLink);
            websiteLink.NavigateUri = home;
            tbWebsiteLink.Text = CToolDetails.HomeLink;
            salesLink.Text = CToolDetails.SalesLink;
            supportLink.Text = CToolDetails.SupportLink;
        }
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });
            // Marking the event handled stops it from being routed further once the shell has
            // opened the link.
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
