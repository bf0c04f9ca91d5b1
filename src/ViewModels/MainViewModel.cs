/*
 * Hosts the shell view model: it publishes itself as the static Instance and shows a new
 * HomeViewModel as the first CurrentView, which HomeViewModel later replaces to move to the view
 * page. On construction it also applies license data to the Aspose Email, Pdf, Cells and Words
 * libraries. SetVersionStatus maps a tool version to the status text and brush shown to the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Automation;
using System.Windows.Controls.Ribbon.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using PstSplit.Core;
using PstSplit.loggers;
using PstSplit.Views;

namespace PstSplit.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private object _currentView;
        private int _currentIndex = 0;
        private List<object> _pages;

        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed instance.
        /// </summary>
        public static MainViewModel Instance { get; private set; }

        public RelayCommand NavigateCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public RelayCommand BackCommand { get; set; }
        public RelayCommand AboutCommand { get; set; }
        public object CurrentView
        {
            get { return _currentView; }
            // Raises the notification on every assignment, even when the same view is set again.
            set { _currentView = value; OnPropertyChanged("CurrentView"); }
        }
        /// <summary>
        /// Shows the about window modally over the main window without its own taskbar entry, and
        /// returns only when the window is closed.
        /// </summary>
        private void About(object parameter)
        {
            Views.aboutus aboutWindow = new Views.aboutus
            {
                Owner = System.Windows.Application.Current.MainWindow,
                ShowInTaskbar = false
            };
            aboutWindow.ShowDialog();
        }
        public HomeViewModel HomePage { get; private set; }
        // Property to store ViewPage
        public ViewPageViewModel ViewPage { get; set; }
        public MainViewModel()
        {
            // Instance is assigned first, so commands of the home page that reach
            // MainViewModel.Instance find this object.
            Instance = this;
            HomePage = new HomeViewModel();
            _currentIndex = 0;
            CurrentView = HomePage;
            AboutCommand = new RelayCommand(About);
            setAsposeLic();
        }

        /// <summary>
        /// Each library's license gets its own MemoryStream built from the same UTF-8 bytes, so
        /// every SetLicense call reads a fresh stream from its start. All calls share one try: if
        /// one throws, the message is logged, the libraries after it are not licensed, and
        /// construction continues.
        /// </summary>
        private void setAsposeLic()
        {
            try
            {
                Aspose.Email.License license = new Aspose.Email.License();
                string strLicenceData = Lib.AsposeLicense.Get();
                MemoryStream licenseStream = new MemoryStream(Encoding.UTF8.GetBytes(strLicenceData));
                license.SetLicense(licenseStream);
                byte[] licenseBytes = Encoding.UTF8.GetBytes(strLicenceData);
                using (var licenseStream11 = new MemoryStream(licenseBytes))
                {
                    var license11 = new Aspose.Email.License();
                    license11.SetLicense(licenseStream11);
                }
                using (var licenseStream11 = new MemoryStream(licenseBytes))
                {
                    var license11 = new Aspose.Pdf.License();
                    license11.SetLicense(licenseStream11);
                }
                using (var licenseStream11 = new MemoryStream(licenseBytes))
                {
                    new Aspose.Cells.License().SetLicense(licenseStream11);
                }

                using (var stream = new MemoryStream(licenseBytes))
                {
                    var license11 = new Aspose.Words.License();
                    license11.SetLicense(stream);
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        private string _versionStatusText;
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        private Brush _versionStatusBrush;
        public Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        /// <summary>
        /// Pro shows green text and Expired shows blue; every other value falls through to the demo
        /// message in red.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            if (toolVersion == LicenseApi.ToolVersion.Pro)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = Brushes.Green; // Professional color
            }
            else if (toolVersion == LicenseApi.ToolVersion.Expired)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = Brushes.Blue;   // Expired color
            }
            else
            {
                VersionStatusText = "You are using Demo Version.";
                VersionStatusBrush = Brushes.Red;    // Demo color
            }
        }
    }
}
