/*
 * Holds one file's processing results (item, success, failure, attachment and duplicate counts
 * plus a status text) for display through bindings.
 */
using PSTCompress.Core;

namespace PSTCompress.Models
{
    public class ProcessedFileInfo : ObservableObject
    {
        private int _itemCount;
        public int ItemCount
        {
            get => _itemCount;
            // Only ItemCount goes through SetProperty, so it alone stays silent when assigned its
            // current value; the other setters below notify on every assignment.
            set => this.SetProperty(ref _itemCount, value);
        }
        /// <summary>
        /// The string fields start null, so FileName and Status read null until they are assigned.
        /// </summary>
        private string _fileName;
        private int _successCount;
        private int _failCount;
        private int _attachmentCount;
        private int _duplicateItems;
        private string _status;

        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }
        public int SuccessCount { get => _successCount; set { _successCount = value; OnPropertyChanged(nameof(SuccessCount)); } }
        public int FailCount { get => _failCount; set { _failCount = value; OnPropertyChanged(nameof(FailCount)); } }
        public int AttachmentCount { get => _attachmentCount; set { _attachmentCount = value; OnPropertyChanged(nameof(AttachmentCount)); } }
        public int DuplicateItems { get => _duplicateItems; set { _duplicateItems = value; OnPropertyChanged(nameof(DuplicateItems)); } }
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }
    }
}
