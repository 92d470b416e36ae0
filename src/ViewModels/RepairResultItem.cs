/*
 * One row of the repair result list: the name and paths are plain properties, so later changes to
 * them send no notification. Status (which starts as "Pending") and Progress go through
 * SetProperty, so the row updates live.
 */
using PSTCompress.Core;

namespace PSTCompress.ViewModels
{
    public class RepairResultItem : ViewModelBase
    {
        public string FileName { get; set; } = string.Empty;
        public string SourcePath { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;

        private string _status = "Pending";
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }

        private int _progress;
        public int Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }
    }
}
