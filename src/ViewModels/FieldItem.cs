/*
 * A named, selectable item; setting IsSelected raises a change notification through the inherited
 * OnPropertyChanged.
 */
using PSTCompress.Core;

namespace PSTCompress.ViewModels
{
    public class FieldItem : ViewModelBase
    {
        private bool _isSelected;

        public string? Name { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies on every assignment, even when the value is unchanged.
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }
    }
}
