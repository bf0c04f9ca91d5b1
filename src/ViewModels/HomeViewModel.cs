/*
 * Backs the home screen, where the user builds a list of JSON files from individually picked files
 * or from a folder searched recursively, and then continues to the view page. Both add commands
 * check each candidate against paths already listed, probe that it can be read (IsValidJsonFile)
 * and that it is not locked (TryOpenJson), and only then add a JsonFile entry. A new entry becomes
 * the preview when nothing is selected, and its IsSelected changes are hooked. The per-file
 * IsSelected flags and the IsAllSelected master flag keep each other in sync through the shared
 * _isUpdatingSelection guard. NextCommand passes the checked, still-existing files to a new
 * ViewPageViewModel and switches MainViewModel.Instance to it.
 */
using Microsoft.Win32;
using PDF_Split_and_Merge.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Windows;
using System.Windows.Input;
using PstSplit.Core;
using PstSplit.loggers;
using PDF_Split_and_Merge;
using PstSplit.ToolDetails;
using PstSplit.Views;

namespace PstSplit.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        private JsonFile _selectedJson;
        private string _previewFile;
        /// <summary>
        /// Reentrancy guard shared by RefreshIsAllSelected and the IsAllSelected setter. It stops a
        /// master-flag change that pushes IsSelected to every file from looping back through each
        /// file's handler, and it stops a recomputed master flag from pushing values back to the
        /// files.
        /// </summary>
        private bool _isUpdatingSelection;
        private bool _isAllSelected;
        private bool _skipAttachment;
        private bool _isMergeSelected;

        /// <summary>
        /// Stores the value and raises PropertyChanged only when it differs by object.Equals. The
        /// returned bool lets setters such as SelectedJson and IsAllSelected run side effects only
        /// on a real change, and CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null!)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public JsonFile SelectedJson
        {
            get => _selectedJson;
            set
            {
                // Assigning the file that is already selected returns false here, so the preview
                // is not reloaded.
                if (SetProperty(ref _selectedJson, value))
                {
                    LoadPreview();
                }
            }
        }

        public string PreviewFile
        {
            get => _previewFile;
            set => SetProperty(ref _previewFile, value);
        }

        /// <summary>
        /// This property is computed and has no setter to raise change notifications, so the
        /// CollectionChanged handler in the constructor raises them instead.
        /// </summary>
        public bool IsFilesEmpty => JsonFiles == null || JsonFiles.Count == 0;

        public ObservableCollection<JsonFile> JsonFiles { get; set; } = new ObservableCollection<JsonFile>();

        // ===================== COMMANDS =====================
        public RelayCommand AddFilesCommand { get; set; }
        public RelayCommand AddFolderCommand { get; set; }
        public RelayCommand RemoveCommand { get; set; }
        public RelayCommand RemoveAllCommand { get; set; }
        public RelayCommand NextCommand { get; set; }
        public Dictionary<string, Boolean> m_dictForFolderSelection = new Dictionary<string, bool>();

        // ===================== CONSTRUCTOR =====================
        public HomeViewModel()
        {
            // The CollectionChanged handler below is attached to this collection instance only; a
            // collection assigned later through the public setter would not update IsFilesEmpty or
            // requery commands.
            JsonFiles = new ObservableCollection<JsonFile>();

            // ADD FILES
            AddFilesCommand = new RelayCommand(o =>
            {
                // The outer catch covers failures of the dialog itself. Each file has its own try
                // below, so one bad file is logged and skipped without stopping the rest.
                try
                {
                    OpenFileDialog ofd = new OpenFileDialog
                    {
                        Title = "Select Json Files",
                        Filter = "Json Files (*.json)|*.json",
                        Multiselect = true
                    };

                    if (ofd.ShowDialog() == true)
                    {
                        foreach (string fileName in ofd.FileNames)
                        {
                            try
                            {
                                // Duplicates are found by full path ignoring case, so the same
                                // path written in a different case is treated as already added.
                                if (JsonFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    System.Windows.MessageBox.Show(
                                        "This Json file is already added:\n" + Path.GetFileName(fileName),
                                        CToolDetails.ToolTile,
                                        System.Windows.MessageBoxButton.OK,
                                        System.Windows.MessageBoxImage.Information);
                                    continue;
                                }

                                FileInfo fi = new FileInfo(fileName);
                                // SourceRootFolder stays null for individually picked files,
                                // whereas the folder command records the chosen root folder.
                                JsonFile jf = new JsonFile
                                {
                                    FileName = fi.Name,
                                    Path = fileName,
                                    Size = FormatFileSize(fi.Length),
                                    IsSelected = false,
                                    SourceRootFolder = null
                                };
                                // A file that cannot be opened for reading, or whose first line
                                // cannot be read, is reported and skipped.
                                if (!IsValidJsonFile(fileName))
                                {
                                    System.Windows.MessageBox.Show(
                                    "This Json file is corrupted or open in another platform:\n" + Path.GetFileName(fileName),
                                    CToolDetails.ToolTile,
                                    System.Windows.MessageBoxButton.OK,
                                    System.Windows.MessageBoxImage.Warning);
                                    continue;
                                }
                                string pwd;
                                // TryOpenJson shows its own error message when it fails, so this
                                // path skips the file without a further message.
                                if (!TryOpenJson(fileName, out pwd))
                                    continue;
                                jf.Password = pwd;
                                JsonFiles.Add(jf);

                                // The first file accepted while nothing is selected becomes
                                // SelectedJson, whose setter then fills PreviewFile.
                                if (SelectedJson == null)
                                    SelectedJson = jf;

                                // The file's IsSelected changes are hooked before IsAllSelected is
                                // recomputed. Adding an unchecked file turns a true master flag
                                // false; for example, two checked files plus one new unchecked
                                // file give false.
                                SubscribeFileSelection(jf);
                                RefreshIsAllSelected();
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                    System.Windows.MessageBox.Show(
                "Unable to read Json file. It may be corrupted or already open.",
                CToolDetails.ToolTile,
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Information);
                }
            });

            // ADD FOLDER
            AddFolderCommand = new RelayCommand(o =>
            {
                try
                {
                    OpenFolderDialog fbd = new OpenFolderDialog();

                    if (fbd.ShowDialog() == true)
                    {
                        string folderPath = fbd.FolderName;

                        // The search goes through every subfolder. Pattern matching on Windows
                        // ignores case, so files ending in .json match "*.Json".
                        string[] allFiles = Directory.GetFiles(folderPath, "*.Json", SearchOption.AllDirectories);

                        foreach (string fileName in allFiles)
                        {
                            try
                            {
                                // Unlike the file command, the readability probe runs before the
                                // duplicate check here. An unreadable file that is already listed
                                // therefore gets the corrupted message instead of the duplicate
                                // one.
                                if (!IsValidJsonFile(fileName))
                                {
                                    System.Windows.MessageBox.Show(
                                        "This Json file is corrupted or open in another platform:\n" + Path.GetFileName(fileName),
                                        CToolDetails.ToolTile,
                                        System.Windows.MessageBoxButton.OK,
                                        System.Windows.MessageBoxImage.Warning);
                                    continue;
                                }
                                if (JsonFiles.Any(x => x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                {
                                    System.Windows.MessageBox.Show(
                                        "This Json file is already added:\n" + Path.GetFileName(fileName),
                                        CToolDetails.ToolTile,
                                        System.Windows.MessageBoxButton.OK,
                                        System.Windows.MessageBoxImage.Information);
                                    continue;
                                }

                                FileInfo fi = new FileInfo(fileName);

                                // SourceRootFolder records the folder the user picked, not the
                                // subfolder the file was found in.
                                JsonFile jf = new JsonFile
                                {
                                    FileName = fi.Name,
                                    Path = fileName,
                                    Size = FormatFileSize(fi.Length),
                                    IsSelected = false,
                                    SourceRootFolder = folderPath
                                };

                                string pwd;
                                if (!TryOpenJson(fileName, out pwd))
                                    continue;
                                jf.Password = pwd;
                                JsonFiles.Add(jf); if (SelectedJson == null)
                                    SelectedJson = jf;

                                SubscribeFileSelection(jf);
                                RefreshIsAllSelected();
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                    System.Windows.MessageBox.Show("Unable to read Json files from folder.",
                         CToolDetails.ToolTile,
                         System.Windows.MessageBoxButton.OK,
                         System.Windows.MessageBoxImage.Information);
                }
            });

            // REMOVE SELECTED
            RemoveCommand = new RelayCommand(
                o => Remove(),
                o => JsonFiles.Any(x => x.IsSelected)
            );

            // REMOVE ALL
            RemoveAllCommand = new RelayCommand(
                o => RemoveAll(),
                o => JsonFiles.Any()
            );

            // NEXT
            NextCommand = new RelayCommand(o =>
            {
                try
                {
                    // Files deleted or moved since they were added are dropped here without a
                    // message, so the count checks below see only files still on disk.
                    var selectedItems = JsonFiles
                                       .Where(x => x.IsSelected)
                                       .Where(x => File.Exists(x.Path))
                                       .ToList();
                    if (selectedItems.Count == 0)
                    {
                        System.Windows.MessageBox.Show(
                        "Please select atleast one file.",
                        CToolDetails.ToolTile,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    // The two-file rule depends only on IsMergeSelected; when merge is not
                    // selected, a single file is enough.
                    if (IsMergeSelected && selectedItems.Count < 2)
                    {
                        System.Windows.MessageBox.Show(
                            "Merge requires at least two Json files.",
                            CToolDetails.ToolTile,
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Information);
                        return;
                    }

                    // Both ViewPage and CurrentView are set, so MainViewModel keeps a reference to
                    // the new page and also displays it. This relies on MainViewModel.Instance,
                    // which the MainViewModel constructor assigns before it creates this view
                    // model.
                    ViewPageViewModel viewPage = new ViewPageViewModel(selectedItems);

                    MainViewModel.Instance.ViewPage = viewPage;
                    MainViewModel.Instance.CurrentView = viewPage;
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                    System.Windows.MessageBox.Show(ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            });
            // IsFilesEmpty is raised here on every add, remove or clear.
            // InvalidateRequerySuggested asks WPF's CommandManager to re-evaluate command
            // CanExecute states, so commands listening to it, such as Remove All, update their
            // enabled state.
            JsonFiles.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsFilesEmpty));
                CommandManager.InvalidateRequerySuggested();
            };
        }

        /// <summary>
        /// Removes every checked file, working on a ToList copy because removing from an
        /// ObservableCollection while enumerating it throws. Afterwards the master flag is
        /// recomputed and always comes out false, since only unchecked files or none remain.
        /// </summary>
        private void Remove()
        {
            try
            {
                foreach (var file in JsonFiles.Where(x => x.IsSelected).ToList())
                {
                    JsonFiles.Remove(file);
                }
                RefreshIsAllSelected();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Clears the list only when the user answers Yes. Because Clear runs first, the
        /// IsAllSelected setter then iterates an empty collection, so only the master flag itself
        /// is reset.
        /// </summary>
        private void RemoveAll()
        {
            try
            {
                var result = System.Windows.MessageBox.Show(
                    "Do you want to remove all Json files?",
                    CToolDetails.ToolTile,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    JsonFiles.Clear();
                    IsAllSelected = false;
                }
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        /// <summary>
        /// Divides by 1024 per step until the value is below 1024, then prints up to two decimals
        /// with trailing zeros dropped. For example, 1023 gives "1023 Bytes", 1024 gives "1 KB",
        /// 1536 gives "1.5 KB" and 5,242,880 gives "5 MB". Sizes of 1024 GB or more are shown in
        /// TB, and the decimal separator follows the current culture.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} Bytes";

            double kb = bytes / 1024.0;
            if (kb < 1024)
                return $"{kb:0.##} KB";

            double mb = kb / 1024.0;
            if (mb < 1024)
                return $"{mb:0.##} MB";

            double gb = mb / 1024.0;
            if (gb < 1024)
                return $"{gb:0.##} GB";

            double tb = gb / 1024.0;
            return $"{tb:0.##} TB";
        }
        /// <summary>
        /// PreviewFile holds only the path of the selected file. Setting SelectedJson to null
        /// returns early, so the previous PreviewFile stays in place.
        /// </summary>
        private void LoadPreview()
        {
            if (SelectedJson == null)
                return;
            //Get file path from Selected JsonFile
            PreviewFile = SelectedJson.Path;
        }
        /// <summary>
        /// Recomputes the master flag from the files: it is true only when the list is non-empty
        /// and every file is checked. For example, 3 of 3 checked gives true, 2 of 3 gives false,
        /// and an empty list gives false. It is skipped while the IsAllSelected setter is pushing
        /// values to the files.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            if (_isUpdatingSelection)
                return;
            _isUpdatingSelection = true;
            IsAllSelected = JsonFiles.Count > 0 && JsonFiles.All(f => f.IsSelected);
            _isUpdatingSelection = false;
        }
        /// <summary>
        /// Attaches a handler that recomputes IsAllSelected whenever this file's IsSelected
        /// changes; a null file is ignored.
        /// </summary>
        private void SubscribeFileSelection(JsonFile fileItem)
        {
            try
            {
                if (fileItem == null)
                    return;

                fileItem.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(JsonFile.IsSelected))
                    {
                        RefreshIsAllSelected();
                    }
                };
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// When the user toggles the master flag, the new value is copied to every file with the
        /// guard set, so each file's handler returns early. When RefreshIsAllSelected sets the
        /// flag, the guard is already set, so the flag changes and the files are left untouched.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    if (_isUpdatingSelection)
                        return;
                    _isUpdatingSelection = true;
                    foreach (var file in JsonFiles)
                    {
                        file.IsSelected = value;
                    }
                    _isUpdatingSelection = false;
                }
            }
        }
        public bool SkipAttachment
        {
            get => _skipAttachment;
            set => SetProperty(ref _skipAttachment, value);
        }

        /// <summary>
        /// Returns true when the file can be opened for reading, even while other processes read or
        /// write it, and a first line can be read; the content is not parsed as JSON. Any
        /// exception, such as a missing file or denied access, yields false.
        /// </summary>
        private bool IsValidJsonFile(string file)
        {
            try
            {
                using (FileStream fs = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                {
                    sr.ReadLine(); // attempt to read file 
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Starts true while IsMergeSelected starts false, and NextCommand reads only
        /// IsMergeSelected.
        /// </summary>
        private bool _isSplitSelected = true;
        public bool IsSplitSelected
        {
            get => _isSplitSelected;
            set => SetProperty(ref _isSplitSelected, value);
        }

        public bool IsMergeSelected
        {
            get => _isMergeSelected;
            set => SetProperty(ref _isMergeSelected, value);
        }

        /// <summary>
        /// Opens the file with FileShare.Read, which fails if another process holds it open for
        /// writing, unlike the ReadWrite sharing in IsValidJsonFile. IO and access errors are shown
        /// to the user and return false, while other exceptions propagate to the caller's per-file
        /// catch. The out value is assigned before the try, so it is set on every return path.
        /// </summary>
        private bool TryOpenJson(string filePath, out string password)
        {
            password = "";
            try
            {
                using (File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Successfully opened => not locked
                }
                return true;
            }
            catch (IOException ex)
            {
                MessageBox.Show(
            "Unable to open the Json file.\n\n" + ex.Message,
            CToolDetails.ToolTile,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(
            "Access denied.\n\n" + ex.Message,
            CToolDetails.ToolTile,
            MessageBoxButton.OK,
            MessageBoxImage.Error);
                return false;
            }
        }
    }
}
