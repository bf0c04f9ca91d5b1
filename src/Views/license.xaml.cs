/*
 * Activates the tool's license through a LicenseController made from the tool's id and name,
 * either online with a typed key or offline with a chosen license file. The radio buttons pick
 * which path BtnActivate_Click takes and which inputs can be edited. GenerateFile_Click asks a
 * controller for a request covering the current module and shows what it returns.
 */
using LicenseApi;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using static PstSplit.ToolDetails.CToolDetails;

namespace PstSplit.Views

{
    public partial class license : Window
    {
        public license()
        {
            InitializeComponent();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool success = false;
                string message = string.Empty;

                var licenseapi = new LicenseController(ToolId, ToolName);

                // IsChecked is a nullable bool, so only an explicit true selects the online path;
                // false or null falls through to the file path.
                if (radiobuttonOnline.IsChecked == true)
                {
                    string LicenseKey = tbLicenseKey.Text.Trim();

                    if (string.IsNullOrWhiteSpace(LicenseKey))
                    {
                        MessageBox.Show("Please enter a license key.", ToolTile,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The controller fills message, and it is shown below only if activation
                    // fails.
                    success = licenseapi.ActivateLicenseByKey(LicenseKey, ModuleId, out message);
                }
                else
                {
                    string filePath = LicenseFilePathTextBox.Text.Trim();

                    // Both a blank path and a path to a missing file stop here with a warning,
                    // before the controller is called.
                    if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                    {
                        MessageBox.Show("Please select a valid license file.", ToolTile,
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    success = licenseapi.ActivateLicense(filePath, out message);
                }

                if (success)
                {
                    MessageBox.Show("License activated successfully.", ToolTile,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    // A true dialog result tells the code that opened this window that activation
                    // succeeded; Cancel closes without setting it, so ShowDialog then returns
                    // false.
                    DialogResult = true;
                    this.Close();
                }
                else
                {
                    // A blank message from the controller is replaced by a generic failure text.
                    MessageBox.Show(string.IsNullOrWhiteSpace(message) ? "License activation failed." : message,
                        ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the controller or the file check is shown as an error, and
                // the window stays open for another try.
                MessageBox.Show(ex.Message, ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            // ShowDialog returns a nullable bool, so the path box changes only when a file was
            // actually chosen; cancelling keeps the previous path.
            if (dialog.ShowDialog() == true)
            {
                LicenseFilePathTextBox.Text = dialog.FileName;
            }
        }

        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var licenseapi = new LicenseController(ToolId, ToolName);
                var _Details = new SubscriptionRequestModel
                {
                    ModuleIndex = ModuleId,
                    ModelName = ModuleName,
                    pricingType = PricingType.OneTime
                };

                // The request list holds exactly one entry, for this module with one-time pricing.
                List<SubscriptionRequestModel> _PackageRequest = new() { _Details };

                string Message = licenseapi.GenerateCustomLicenceRequest(_PackageRequest);

                // The controller's return value is appended to the text. An exception during
                // generation is caught, and then no message appears.
                MessageBox.Show("Please share this file wihe our support team: " + Message,
                    ToolTile, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
            }
        }

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            // These handlers can run during InitializeComponent, before controls declared later in
            // the XAML are assigned, hence the null check on each field.
            if (radiobuttonOffline.IsChecked == true)
            {
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = true;

                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;

                // Offline mode locks the key box and keeps the path box read-only, so only Browse
                // can fill the path.
                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {
                // Online mode makes only the key box editable and disables Browse.
                if (tbLicenseKey != null)
                    tbLicenseKey.IsReadOnly = false;

                if (LicenseFilePathTextBox != null)
                    LicenseFilePathTextBox.IsReadOnly = true;

                if (btnBrowseLicenseFile != null)
                    btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}
