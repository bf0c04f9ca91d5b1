/*
 * View-model types for a file list and a folder tree. ProcessedFileInfo is an observable result
 * row, and FromJsonFile fills one from a JsonFile. JsonFile holds a source file's details but
 * raises change notification only for IsSelected. SourceNode builds a selectable tree: its
 * selection cascades down to its Children and is reported through the SelectionChanged callback,
 * and its display text joins its name with an item count.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace PDF_Split_and_Merge.Models
{
    public class ProcessedFileInfo : PstSplit.Core.ObservableObject
    {
        private string _fileName = string.Empty;
        private string _size = string.Empty;
        private int _recordrow = 0;
        private string _status = "Pending";

        public string FileName
        {
            get => _fileName;
            set => SetProperty(ref _fileName, value);
        }

        public string Size
        {
            get => _size;
            set => SetProperty(ref _size, value);
        }
        public int Recordrow
        {
            get => _recordrow;
            set => SetProperty(ref _recordrow, value);
        }
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        /// <summary>
        /// Copies only the name and size. Status becomes Processing... instead of the Pending
        /// default, and Path, Password and SourceRootFolder are not carried over.
        /// </summary>
        public static ProcessedFileInfo FromJsonFile(JsonFile file)
        {
            return new ProcessedFileInfo
            {
                FileName = file.FileName,
                Size = file.Size,
                Status = "Processing...",
                Recordrow = 0
            };
        }
    }

    public class JsonFile : INotifyPropertyChanged
    {
        public string FileName { get; set; }
        public string Path { get; set; }

        public string Size { get; set; }

        public string Password { get; set; }

        public string SourceRootFolder { get; set; }

        private bool _isSelected;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                _isSelected = value;
                PropertyChanged?.Invoke(this,
                    new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SourceNode : PstSplit.Core.ObservableObject
    {
        private bool _isSelected = true;
        private string _name = string.Empty;

        private string _path = string.Empty;
        private int _itemCount = 0;
        private bool _showCount = true;
        private bool _isSelectedfile = false;
        public string FolderPath { get; set; } = string.Empty;
        /// <summary>
        /// Called once for each node whose selection actually changes, including each descendant
        /// the cascade reaches, with that node and its new state.
        /// </summary>
        public Action<SourceNode, bool> SelectionChanged { get; set; }

        public bool IsSelected
        {
            get => _isSelectedfile;
            set
            {
                // Update the property
                if (SetProperty(ref _isSelectedfile, value))
                {
                    SelectionChanged?.Invoke(this, value);
                    // Propagate the check state to all children recursively
                    foreach (var child in Children)
                    {
                        child.IsSelected = value;
                    }
                }
            }
        }

        public string Name
        {
            get => _name;
            set { if (SetProperty(ref _name, value)) { OnPropertyChanged(nameof(DisplayNameWithCount)); } }
        }

        public string Path
        {
            get => _path;
            // Unlike Name, this setter raises PropertyChanged even when the value is unchanged;
            // IsExpanded and Status below do the same.
            set { _path = value; OnPropertyChanged(); }
        }
        public int ItemCount
        {
            get => _itemCount;
            set
            {
                if (SetProperty(ref _itemCount, value))
                {
                    OnPropertyChanged(nameof(DisplayNameWithCount));
                }
            }
        }
        public bool ShowCount
        {
            get => _showCount;
            set
            {
                if (SetProperty(ref _showCount, value))
                {
                    OnPropertyChanged(nameof(DisplayNameWithCount));
                }
            }
        }
        /// <summary>
        /// Computed from Name, ItemCount and ShowCount, whose setters raise change notification for
        /// it. For example, Name Inbox with ItemCount 12 shows Inbox (12), or just Inbox when
        /// ShowCount is false.
        /// </summary>
        public string DisplayNameWithCount
        {
            get => ShowCount ? $"{Name} ({ItemCount})" : Name;
        }
        public string FilePath { get; set; }
        /// <summary>
        /// Adds the folder's ContentCount to the totals of all its subfolders, recursively: a
        /// folder holding 5 items with subfolders of 3 and 0 returns 8. An exception at any level
        /// is swallowed, and that level returns what it had summed so far.
        /// </summary>
        private int GetFolderTotalItemCount(Aspose.Email.Storage.Pst.FolderInfo folder)
        {
            int totalCount = 0;
            try
            {
                // Count items directly in this folder
                totalCount += folder.ContentCount;

                // Recursively count items in all subfolders
                foreach (var subFolder in folder.GetSubFolders())
                {
                    totalCount += GetFolderTotalItemCount(subFolder);
                }
            }
            catch (Exception)
            {
            }

            return totalCount;
        }
        public ObservableCollection<SourceNode> Children { get; set; } = new ObservableCollection<SourceNode>();
        public string IconPath { get; set; } = "/Assets/root.png"; // Default folder icon

        private bool _isExpanded = true;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(); }
        }
        private string _status = "Pending";
        public string Status
        {
            get => _status;
            set { _status = value; OnPropertyChanged(); }
        }
    }
}
