/*
 * Base for bindable objects. SetProperty compares the old and new value with Equals, and only when
 * they differ does it store the value and raise PropertyChanged through OnPropertyChanged, whose
 * name defaults to the calling property's name.
 */
using Aspose.Email.Storage.Pst;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PstSplit.Core
{
    public class ObservableObject : INotifyPropertyChanged
    {
        private bool _isYaml;
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected bool SetProperty<T>(
    ref T storage,
    T value,
    [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value))
                return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Plain auto-property, so assigning it raises no change notification.
        /// </summary>
        public FolderInfo FolderInfo { get; set; }
    }
}
