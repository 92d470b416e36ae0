/*
 * Holds one email string with a Source string and a selection flag for list binding; items start
 * selected, and each setter notifies even when given the same value.
 */
using PSTCompress.Core;

namespace PSTCompress.Models
{
    public class EmailIdItem : ViewModelBase
    {
        private bool _isSelected = true;
        private string _email = "";
        private string _source = "";

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }
        public string Email
        {
            get => _email;
            set { _email = value; OnPropertyChanged(nameof(Email)); }
        }
        public string Source
        {
            get => _source;
            set { _source = value; OnPropertyChanged(nameof(Source)); }
        }
    }
}
