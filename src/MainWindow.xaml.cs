/*
 * Main application window that shows the licence state in its toolbar and opens external links.
 * The constructor builds the controls, sets the title and then calls UpdateLicenseStatus. That
 * method queries a LicenseController, shows or hides the activate and buy buttons, and passes the
 * status to the shared MainViewModel. The activation buttons run that check again after the
 * licence dialog closes, and closing the window asks for confirmation first.
 */
using LicenseApi;
using PstSplit.Core;
using PstSplit.ToolDetails;
using PstSplit.ViewModels;
using PstSplit.Views;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace PstSplit
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Title = CToolDetails.ToolTile;
            // Runs after InitializeComponent because it sets visibility on named buttons that
            // exist only once the XAML is loaded.
            UpdateLicenseStatus();
        }

        private void UpdateLicenseStatus()
        {
            // A new controller is built on each call, so no controller state carries over from one
            // refresh to the next; the numeric argument is passed as given.
            LicenseController href = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            ToolVersion status = href.GetLicenceStatus(150000);
            switch (status)
            {
                case ToolVersion.__Version_Full:
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    if (btnActive != null) btnActive.Visibility = Visibility.Collapsed;
                    // Instance is null-checked, so if the view model does not exist yet it is not
                    // told the status.
                    PstSplit.ViewModels.MainViewModel.Instance?.SetVersionStatus(ToolVersion.__Version_Full);
                    break;
                case ToolVersion.__Version_Standard:
                    btnActivate.Visibility = Visibility.Visible;
                    btnBuynow.Visibility = Visibility.Visible;
                    if (btnActive != null) btnActive.Visibility = Visibility.Visible;
                    PstSplit.ViewModels.MainViewModel.Instance?.SetVersionStatus(ToolVersion.__Version_Standard);
                    break;
                // Any status other than Full or Standard shows the purchase buttons and is
                // reported to the view model as Trial.
                default:
                    btnActivate.Visibility = Visibility.Visible;
                    btnBuynow.Visibility = Visibility.Visible;
                    if (btnActive != null) btnActive.Visibility = Visibility.Visible;
                    PstSplit.ViewModels.MainViewModel.Instance?.SetVersionStatus(ToolVersion.__Version_Trial);
                    break;
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpPopup.IsOpen = true;
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.BuyNowLink;
            // UseShellExecute hands the URL to the shell so the default handler opens it; without
            // it Process.Start would try to run the string as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.ContactLink;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void HowtoWork_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.HomeMainLink;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
        {
            LicenseController href = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            // Builds a one-item request for this tool's module with monthly pricing; the string
            // returned by GenerateCustomLicenceRequest is shown to the user to send to support.
            SubscriptionRequestModel mom = new SubscriptionRequestModel
            {
                ModuleIndex = CToolDetails.ModuleId,
                ModelName = CToolDetails.ModuleName,
                pricingType = PricingType.Monthly
            };
            var monthly = new System.Collections.Generic.List<SubscriptionRequestModel>();
            monthly.Add(mom);
            string cename;
            cename = href.GenerateCustomLicenceRequest(monthly);
            MessageBox.Show("Send this file to support@vendor.example. \n" + cename, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new license();
                dlg.Owner = this;
                // ShowDialog blocks until the licence dialog closes, so the refresh on the next
                // line sees any activation made in it; an exception from either step is ignored
                // and the buttons stay as they were.
                dlg.ShowDialog();
                UpdateLicenseStatus();
            }
            catch (Exception)
            {
            }
        }
        private void btnActive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dlg = new license();
                dlg.Owner = this;
                dlg.ShowDialog();
                UpdateLicenseStatus();
            }
            catch (Exception)
            {
            }
        }
        private void btnbuy_Click(object sender, RoutedEventArgs e)
        {
            string url = CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        private void MainWindow1_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                var result = System.Windows.MessageBox.Show("Are you sure you want to exit from the Application?", CToolDetails.ToolTile, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.No)
                {
                    // Cancelling the closing event keeps the window open; on Yes the handler
                    // returns without touching e and the close goes ahead.
                    e.Cancel = true;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
