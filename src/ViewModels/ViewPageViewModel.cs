/*
 * Backs the export options page. It lists the chosen files, holds the destination folder and the
 * output format flags, and on Next packs those flags into ExportOptions and switches the main view
 * to a SplittingViewModel. The three primary formats (SQL script, SQLite, DB) exclude each other,
 * and selecting any other format clears all three, while the other formats can be combined freely.
 * Every format setter calls UpdateVisibility, which derives the Show* flags. SQLite1-3 and DB1/DB3
 * behave as radio groups for the sub-options.
 */
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using PstSplit.loggers;
using PstSplit.ToolDetails;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PstSplit.ViewModels
{
    public class ViewPageViewModel : Core.ViewModelBase
    {
        public Core.RelayCommand BackCommand { get; set; }
        public Core.RelayCommand NextCommand { get; set; }
        public Core.RelayCommand BrowseCommand { get; set; }

        /// <summary>
        /// Holds the caller's list reference rather than a copy, so changes the caller makes show
        /// through both this field and SelectedFiles.
        /// </summary>
        private readonly List<JsonFile> _selectedFiles;
        public List<JsonFile> SelectedFiles { get; }


        private string _destinationPath = string.Empty;
        public string DestinationPath
        {
            get { return _destinationPath; }
            // Raises PropertyChanged on every assignment, even when the value is unchanged.
            set
            {
                _destinationPath = value;
                OnPropertyChanged("DestinationPath");
            }
        }

        /// <summary>
        /// Starts empty here and is handed to SplittingViewModel as the same collection on Next.
        /// </summary>
        public ObservableCollection<SourceNode> Nodes { get; set; } = new ObservableCollection<SourceNode>();
        /// <summary>
        /// Filled once in the constructor from each file's FileName, so later changes to the list
        /// are not reflected here.
        /// </summary>
        public ObservableCollection<string> FileNames { get; set; } = new ObservableCollection<string>();

        /// <summary>
        /// SQL script is the default primary format, and every other format flag starts false.
        /// </summary>
        private bool _isSqlScript = true;
        private bool _isSQLite;
        private bool _isDB;
        private bool _isXml;
        private bool _isParquet;
        private bool _isYaml;
        private bool _isDBF;
        private bool _isCSV;
        private bool _isPDF;
        private bool _isDOC;
        private bool _isDOCX;
        private bool _isXLSX;
        private bool _isTXT;
        private bool _isXLX;
        private bool _isHTML;
        private bool _isACCDB;

        private bool _showSQLiteOptions;
        private bool _showDBOptions;
        private bool _showMaintainFolderTree;
        private bool _isMDB;


        /// <summary>
        /// SQLite1 and DB1 start as the selected sub-options.
        /// </summary>
        private bool _sqlite1 = true;
        private bool _sqlite2;
        private bool _sqlite3;

        private bool _db1 = true;
        private bool _db3;
        private bool _maintainFolderTree;
        public ViewPageViewModel(List<JsonFile> selectedFiles)
        {
            _selectedFiles = selectedFiles;
            SelectedFiles = selectedFiles;
            // The default destination is the user's Desktop folder.
            DestinationPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // Runs once so the Show* flags match the default SQL-script selection:
            // ShowMaintainFolderTree becomes true and both sub-option flags stay false.
            UpdateVisibility();


            foreach (var file in selectedFiles)
            {
                FileNames.Add(file.FileName);
            }


            BackCommand = new Core.RelayCommand(o =>
            {
                // Returns to the home page held by the MainViewModel singleton.
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            });
            NextCommand = new Core.RelayCommand(o =>
            {
                try
                {
                    // A blank destination stops here, after Validate has shown its message.
                    if (!Validate()) return;

                    // Copies the current flag values, so later changes on this page do not affect
                    // an export already started.
                    var exportOptions = new ExportOptions
                    {
                        IsSqlScript = this.IsSqlScript,
                        IsSQLite = this.IsSQLite,
                        IsDB = this.IsDB,
                        IsXml = this.IsXml,
                        IsParquet = this.IsParquet,
                        IsYaml = this.IsYaml,
                        IsDBF = this.IsDBF,
                        IsCSV = this.IsCSV,
                        IsPDF = this.IsPDF,
                        IsDOC = this.IsDOC,
                        IsDOCX = this.IsDOCX,
                        IsXLSX = this.IsXLSX,
                        IsTXT = this.IsTXT,
                        IsXLS = this.IsXLX,
                        IsHTML = this.IsHTML,
                        IsACCDB = this.IsACCDB,
                        IsMDB = this.IsMDB,
                        SQLite1 = this.SQLite1,
                        SQLite2 = this.SQLite2,
                        SQLite3 = this.SQLite3,
                        DB1 = this.DB1,
                        DB3 = this.DB3,
                        MaintainFolderTree = this.MaintainFolderTree
                    };
                    MainViewModel.Instance.CurrentView = new SplittingViewModel(_selectedFiles, Nodes, DestinationPath, exportOptions);
                }
                catch (Exception ex)
                {
                    // The second argument fills the logger's line-number slot, so 104 appears in
                    // the log line in place of the caller's line; the view stays on this page.
                    CLogger.GetObject().WriteLog(ex.ToString(), 104);
                    System.Windows.MessageBox.Show(ex.Message, CToolDetails.ToolTile, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;

                }


            });
            BrowseCommand = new Core.RelayCommand(o =>
            {
                try
                {
                    // The dialog opens at the current destination if that folder exists, and
                    // otherwise at the Desktop.
                    var dialog = new OpenFolderDialog
                    {
                        Title = "Select Destination Folder",
                        InitialDirectory = Directory.Exists(DestinationPath)
                    ? DestinationPath
                    : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    };

                    // ShowDialog returns a nullable bool; cancelling leaves DestinationPath
                    // unchanged.
                    if (dialog.ShowDialog() == true)
                    {
                        string selectedPath = dialog.FolderName;

                        // A rejected folder shows a warning and keeps the previous path.
                        if (IsInvalidDestinationPath(selectedPath, isFolder: false))
                        {
                            MessageBox.Show(
                                "Invalid destination path. Please select another folder.",
                                "Invalid Path",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                            return;
                        }

                        DestinationPath = selectedPath;
                    }

                }
                catch (Exception ex)
                {
                    // Failures are only logged, with 150 in the line-number slot, and no message
                    // is shown.
                    CLogger.GetObject().WriteLog(ex.Message, 150);

                }
            });

        }


        /// <summary>
        /// Returns true for a null, empty or whitespace path and false for any other path; an
        /// exception while checking also counts as invalid.
        /// </summary>
        private bool IsInvalidDestinationPath(string path, bool isFolder)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                    return true;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        private bool IsSameOrSubPath(string path, string restrictedPath)
        {
            if (string.IsNullOrWhiteSpace(restrictedPath))
                return false;

            path = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            restrictedPath = Path.GetFullPath(restrictedPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return path.Equals(restrictedPath, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(restrictedPath + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase);
        }

        #region Validations

        /// <summary>
        /// Gate for NextCommand: only a blank destination fails, and the folder's existence is not
        /// checked here.
        /// </summary>
        private bool Validate()
        {
            if (string.IsNullOrWhiteSpace(DestinationPath))
            {
                MessageBox.Show("Select destination folder.");
                return false;
            }

            return true;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Setting true clears IsSQLite and IsDB through their setters; those calls pass false, so
        /// they do not cascade back. Setting false clears nothing. With no equality check, every
        /// assignment recomputes visibility and notifies.
        /// </summary>
        public bool IsSqlScript
        {
            get { return _isSqlScript; }
            set
            {
                _isSqlScript = value;

                if (value)
                {
                    IsSQLite = false;
                    IsDB = false;
                }

                UpdateVisibility();
                OnPropertyChanged(nameof(IsSqlScript));
            }
        }

        /// <summary>
        /// Same exclusivity as IsSqlScript; setting true clears IsSqlScript and IsDB.
        /// </summary>
        public bool IsSQLite
        {
            get { return _isSQLite; }
            set
            {
                _isSQLite = value;

                if (value)
                {
                    IsSqlScript = false;
                    IsDB = false;
                }

                UpdateVisibility();
                OnPropertyChanged(nameof(IsSQLite));
            }
        }

        /// <summary>
        /// Setting true clears IsSqlScript and IsSQLite; ShowDBOptions follows this flag.
        /// </summary>
        public bool IsDB
        {
            get { return _isDB; }
            set
            {
                _isDB = value;

                if (value)
                {
                    IsSqlScript = false;
                    IsSQLite = false;
                }

                UpdateVisibility();
                OnPropertyChanged(nameof(IsDB));
            }
        }

        /// <summary>
        /// Selecting XML clears all three primary formats but no other secondary format. Example:
        /// from the default, setting IsXml true sets IsSqlScript false, which notifies and
        /// recomputes visibility, then sets IsSQLite and IsDB false; ShowMaintainFolderTree stays
        /// true because IsXml is now true.
        /// </summary>
        public bool IsXml
        {
            get { return _isXml; }
            set
            {
                _isXml = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsXml));
            }
        }

        public bool IsParquet
        {
            get { return _isParquet; }
            set
            {
                _isParquet = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsParquet));
            }
        }

        public bool IsYaml
        {
            get { return _isYaml; }
            set
            {
                _isYaml = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsYaml));
            }
        }

        public bool IsDBF
        {
            get { return _isDBF; }
            set
            {
                _isDBF = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsDBF));
            }
        }

        public bool IsCSV
        {
            get { return _isCSV; }
            set
            {
                _isCSV = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsCSV));
            }
        }

        /// <summary>
        /// The remaining format setters follow the same pattern as IsXml, written on one line.
        /// </summary>
        public bool IsPDF
        {
            get { return _isPDF; }
            set { _isPDF = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsPDF)); }
        }

        public bool IsDOC
        {
            get { return _isDOC; }
            set { _isDOC = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsDOC)); }
        }

        public bool IsDOCX
        {
            get { return _isDOCX; }
            set { _isDOCX = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsDOCX)); }
        }

        public bool IsXLSX
        {
            get { return _isXLSX; }
            set { _isXLSX = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsXLSX)); }
        }

        public bool IsTXT
        {
            get { return _isTXT; }
            set { _isTXT = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsTXT)); }
        }

        /// <summary>
        /// Named IsXLX here, and NextCommand passes it to the ExportOptions IsXLS member.
        /// </summary>
        public bool IsXLX
        {
            get { return _isXLX; }
            set { _isXLX = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsXLX)); }
        }

        public bool IsHTML
        {
            get { return _isHTML; }
            set { _isHTML = value; if (value) ResetPrimarySelection(); UpdateVisibility(); OnPropertyChanged(nameof(IsHTML)); }
        }

        public bool IsACCDB
        {
            get { return _isACCDB; }
            set
            {
                _isACCDB = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsACCDB));
            }
        }
        /// <summary>
        /// Follows the same pattern and is included in the ShowMaintainFolderTree check.
        /// </summary>
        public bool IsMDB
        {
            get { return _isMDB; }
            set
            {
                _isMDB = value;
                if (value) ResetPrimarySelection();
                UpdateVisibility();
                OnPropertyChanged(nameof(IsMDB));
            }
        }

        /// <summary>
        /// Written by UpdateVisibility to mirror IsSQLite, and it notifies on every write.
        /// </summary>
        public bool ShowSQLiteOptions
        {
            get { return _showSQLiteOptions; }
            set
            {
                _showSQLiteOptions = value;
                OnPropertyChanged(nameof(ShowSQLiteOptions));
            }
        }

        public bool ShowDBOptions
        {
            get { return _showDBOptions; }
            set
            {
                _showDBOptions = value;
                OnPropertyChanged(nameof(ShowDBOptions));
            }
        }

        /// <summary>
        /// True while any format flag is set; UpdateVisibility recomputes it after each format
        /// change.
        /// </summary>
        public bool ShowMaintainFolderTree
        {
            get { return _showMaintainFolderTree; }
            set
            {
                _showMaintainFolderTree = value;
                OnPropertyChanged(nameof(ShowMaintainFolderTree));
            }
        }
        /// <summary>
        /// Acts as a radio button: setting true clears SQLite2 and SQLite3 through their fields,
        /// skipping their setters, and notifies for each. Setting false selects nothing else, so
        /// all three can end up false. An unchanged value returns early without notifying.
        /// </summary>
        public bool SQLite1
        {
            get => _sqlite1;
            set
            {
                if (_sqlite1 == value) return;

                _sqlite1 = value;

                if (value)
                {
                    _sqlite2 = false;
                    _sqlite3 = false;
                    OnPropertyChanged(nameof(SQLite2));
                    OnPropertyChanged(nameof(SQLite3));
                }

                OnPropertyChanged(nameof(SQLite1));
            }
        }

        /// <summary>
        /// Works like SQLite1; selecting it clears SQLite1 and SQLite3.
        /// </summary>
        public bool SQLite2
        {
            get => _sqlite2;
            set
            {
                if (_sqlite2 == value) return;

                _sqlite2 = value;

                if (value)
                {
                    _sqlite1 = false;
                    _sqlite3 = false;
                    OnPropertyChanged(nameof(SQLite1));
                    OnPropertyChanged(nameof(SQLite3));
                }

                OnPropertyChanged(nameof(SQLite2));
            }
        }

        /// <summary>
        /// Selecting it clears SQLite1 and SQLite2.
        /// </summary>
        public bool SQLite3
        {
            get => _sqlite3;
            set
            {
                if (_sqlite3 == value) return;

                _sqlite3 = value;

                if (value)
                {
                    _sqlite1 = false;
                    _sqlite2 = false;
                    OnPropertyChanged(nameof(SQLite1));
                    OnPropertyChanged(nameof(SQLite2));
                }

                OnPropertyChanged(nameof(SQLite3));
            }
        }
        /// <summary>
        /// Selecting DB1 clears DB3 through the field and notifies for it; clearing DB1 leaves both
        /// false.
        /// </summary>
        public bool DB1
        {
            get => _db1;
            set
            {
                if (_db1 == value) return;

                _db1 = value;

                if (value)
                {
                    _db3 = false;
                    OnPropertyChanged(nameof(DB3));
                }

                OnPropertyChanged(nameof(DB1));
            }
        }
        /// <summary>
        /// Selecting DB3 clears DB1.
        /// </summary>
        public bool DB3
        {
            get => _db3;
            set
            {
                if (_db3 == value) return;

                _db3 = value;

                if (value)
                {
                    _db1 = false;
                    OnPropertyChanged(nameof(DB1));
                }

                OnPropertyChanged(nameof(DB3));
            }
        }

        /// <summary>
        /// Notifies only on a real change; whether the option applies is reported separately by
        /// ShowMaintainFolderTree.
        /// </summary>
        public bool MaintainFolderTree
        {
            get { return _maintainFolderTree; }
            set
            {
                if (_maintainFolderTree == value) return;

                _maintainFolderTree = value;
                OnPropertyChanged(nameof(MaintainFolderTree));
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Each assignment goes through its setter, so each raises a change and recomputes
        /// visibility; because the value passed is false, none of them cascades further.
        /// </summary>
        private void ResetPrimarySelection()
        {
            IsSqlScript = false;
            IsSQLite = false;
            IsDB = false;
        }

        /// <summary>
        /// ShowSQLiteOptions and ShowDBOptions mirror their primary flags, and
        /// ShowMaintainFolderTree is false only when every format flag is false.
        /// </summary>
        private void UpdateVisibility()
        {
            ShowSQLiteOptions = IsSQLite;
            ShowDBOptions = IsDB;
            ShowMaintainFolderTree = IsSqlScript || IsSQLite || IsDB || IsXml || IsParquet || IsYaml || IsDBF || IsCSV || IsPDF || IsDOC || IsDOCX || IsXLSX || IsTXT || IsXLX || IsHTML || IsACCDB || IsMDB;
        }

        #endregion
    }
}
