/*
 * Holds the options chosen on the summary page before compression starts and checks them before
 * handing off to the compression view. The settings from the previous page arrive through the
 * constructor and are kept unchanged. Item-type, date-range, file-size, file-type and duplicate
 * options are bound from the view. CompressCommand checks the bound options in a fixed order and
 * stops at the first problem with a warning. When every check passes, it builds a
 * CompressViewModel from the stored settings plus the current option values and makes it the main
 * window's current view. Date ranges are edited through a modal dialog, and duplicate-field
 * categories through a second modal window.
 */
using Aspose.Email.Storage.Pst;
using PSTCompress.Core;
using PSTCompress.loggers;
using PSTCompress.Models;
using PSTCompress.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
namespace PSTCompress.ViewModels
{
    using System.Linq;

    public class SummaryViewModel : ViewModelBase
    {
        public RelayCommand SpecifyCategoryCommand { get; set; }

        public string Status { get => _status; set => SetProperty(ref _status, value); }
        
        /// <summary>
        /// Created as a field initializer, so it already exists when the constructor body reads its
        /// SelectedDuplicateFields. The same instance is the DataContext each time the category
        /// window opens, so whatever state it holds carries over between openings.
        /// </summary>
        private readonly FieldCategoryViewModel _fieldCategoryViewModel = new();


        /// <summary>
        /// ShowDialog blocks until the pop-up closes, so any choices made in it are in place before
        /// the user can press Compress.
        /// </summary>
        private void OpenSpecifyCategoryWindow(object obj)
        {
            // Shows CategoryFieldWindow as a pop-up
            var window = new CategoryFieldWindow
            {
                DataContext = _fieldCategoryViewModel
            };

            window.ShowDialog();
        }

        /// <summary>
        /// Adds ItemCount for the node itself only when it is selected, then recurses into every
        /// child whether or not the parent is selected. For example, a selected node with 10 items,
        /// a selected child with 5 and an unselected child holding a selected grandchild with 3
        /// gives 18. An exception inside a subtree is logged and that subtree counts as 0, while
        /// its siblings are still summed by the caller's loop.
        /// </summary>
        private int CountItems(SourceNode node)
        {
            try
            {
                int total = 0;
                if (node.IsSelected)
                {
                    total += node.ItemCount;
                }

                foreach (var child in node.Children)
                {
                    total += CountItems(child);
                }

                return total;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return 0;
            }
        }


        /// <summary>
        /// Plain holder with no change notification and no ordering rule of its own;
        /// start-not-after-end is enforced only by AddDateRange.
        /// </summary>
        public class DateRangeModel
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
        }

        /// <summary>
        /// Bound list of ranges; CompressCommand passes a copy of it, so later edits here do not
        /// change the list already handed on.
        /// </summary>
        public ObservableCollection<DateRangeModel> DateRanges { get; set; } = new ObservableCollection<DateRangeModel>();

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public DateRangeModel SelectedDateRange
        {
            get => _selectedDateRange;
            set
            {
                _selectedDateRange = value;
                OnPropertyChanged(nameof(SelectedDateRange));
            }
        }

        private void AddDateRange()
        {
            var dialog = new DateRangeDialog();
            bool? result = dialog.ShowDialog();

            // Only an explicit true from the dialog adds a range; false or null, from cancelling
            // or closing, adds nothing. Identical ranges are not detected, so the same range can
            // be added twice.
            if (result == true)
            {
                // Manual check
                if (dialog.StartDate > dialog.EndDate)
                {
                    // Only a start strictly later than the end is rejected. A range whose start
                    // and end are the same date passes and is added.
                    MessageBox.Show(
                        "Start Date cannot be greater than End Date.",
                        "Solrevo OST/PST Duplicate Remover",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }

                // Add only if valid
                DateRanges.Add(new DateRangeModel
                {
                    StartDate = dialog.StartDate,
                    EndDate = dialog.EndDate
                });
            }
        }

        /// <summary>
        /// Needs a selection first; otherwise it warns and leaves the list untouched.
        /// </summary>
        private void RemoveDateRange()
        {
            if (SelectedDateRange == null)
            {
                MessageBox.Show("Please select a date range to remove.", ToolDetails.CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DateRanges.Remove(SelectedDateRange);
            // Clearing through the property raises change notification, so the view drops its
            // selection of the removed item.
            SelectedDateRange = null;
        }


        /// <summary>
        /// Settings from the previous page; they are stored once here and forwarded unchanged to
        /// CompressViewModel.
        /// </summary>
        private readonly List<PstFile> _selectedFiles;
        private readonly ObservableCollection<SourceNode> _nodes;
        private readonly string _destinationPath;
        private readonly bool _isRemoveAttachments;
        private readonly bool _isRemoveAndSaveAttachments;
        private readonly bool _isCompressAttachments;
        private readonly bool _isRemoveAndCompressAttachments;

        private readonly bool _emptyDeletedItemsFolder;
        private readonly bool _emptyJunkItemsFolder;

        private DateRangeModel _selectedDateRange;


        /// <summary>
        /// Each command is assigned in the constructor; the null initial values are replaced before
        /// the view can use them.
        /// </summary>
        public RelayCommand BackCommand { get; set; } = null;
        public RelayCommand CompressCommand { get; set; } = null;
        public RelayCommand AddDateRangeCommand { get; set; } = null;
        public RelayCommand RemoveDateRangeCommand { get; set; } = null;

        private string _status = "Ready to Start";

        /// <summary>
        /// All five item types start checked; CompressCommand refuses to continue if every one of
        /// them is cleared.
        /// </summary>
        private bool _isMailChecked = true;
        public bool IsMailChecked
        {
            get => _isMailChecked;
            set => SetProperty(ref _isMailChecked, value);
        }

        private bool _isCalendarChecked = true;
        public bool IsCalendarChecked
        {
            get => _isCalendarChecked;
            set => SetProperty(ref _isCalendarChecked, value);
        }

        private bool _isContactChecked = true;
        public bool IsContactChecked
        {
            get => _isContactChecked;
            set => SetProperty(ref _isContactChecked, value);
        }

        private bool _isTaskChecked = true;
        public bool IsTaskChecked
        {
            get => _isTaskChecked;
            set => SetProperty(ref _isTaskChecked, value);
        }

        private bool _isJournalChecked = true;
        public bool IsJournalChecked
        {
            get => _isJournalChecked;
            set => SetProperty(ref _isJournalChecked, value);
        }

        // File size filter properties

        private bool _isFileSizeChecked;
        public bool IsFileSizeChecked
        {
            get => _isFileSizeChecked;
            set => SetProperty(ref _isFileSizeChecked, value);
        }

        /// <summary>
        /// This and the neighbouring plain auto-properties hold whatever the bound view writes, but
        /// they raise no change notification when set from code.
        /// </summary>
        public bool IsUpToChecked { get; set; } = true;

        public bool IsMoreThanChecked { get; set; }

        /// <summary>
        /// Read together with FileSizeUnit. It is only checked to be greater than 0, and only when
        /// IsFileSizeChecked is on.
        /// </summary>
        public double FileSizeValue { get; set; } = 1;

        private string _fileSizeUnit = "MB";
        public string FileSizeUnit
        {
            get => _fileSizeUnit;
            set => SetProperty(ref _fileSizeUnit, value);
        }

        // File type filter properties


        private bool _isFileTypeChecked;

        public bool IsFileTypeChecked
        {
            get => _isFileTypeChecked;
            set => SetProperty(ref _isFileTypeChecked, value);
        }

        public bool IsIncludeFileTypeChecked { get; set; } = true;

        public bool IsExcludeFileTypeChecked { get; set; }

        /// <summary>
        /// Free text that is passed on as-is. The only check is that it is not blank while the
        /// file-type filter is on.
        /// </summary>
        public string FileTypes { get; set; } = "";



        // Other options Properties

        private bool _isSkipDuplicateItems;

        public bool IsSkipDuplicateItems
        {
            get => _isSkipDuplicateItems;
            set => SetProperty(ref _isSkipDuplicateItems, value);
        }

        public bool RemoveRepliedMailText { get; set; }

        /// <summary>
        /// Read once in the constructor from the category view model. If it is null at hand-off, an
        /// empty dictionary is passed instead.
        /// </summary>
        private Dictionary<string, List<string>> selectedDuplicateFields;




        /// <summary>
        /// Only stores settings and wires up commands; no validation or navigation happens until a
        /// command runs.
        /// </summary>
        public SummaryViewModel(
            List<PstFile> selectedFiles,
            ObservableCollection<SourceNode> nodes,
            string destinationPath,
            bool isRemoveAttachments,
            bool isRemoveAndSaveAttachments,
            bool isCompressAttachments,
            bool isRemoveAndCompressAttachments,
            bool emptyDeletedItemsFolder,
            bool emptyJunkItemsFolder
        )
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _destinationPath = destinationPath;
            _isRemoveAttachments = isRemoveAttachments;
            _isRemoveAndSaveAttachments = isRemoveAndSaveAttachments;
            _isCompressAttachments = isCompressAttachments;
            _isRemoveAndCompressAttachments = isRemoveAndCompressAttachments;

            _emptyDeletedItemsFolder = emptyDeletedItemsFolder;
            _emptyJunkItemsFolder = emptyJunkItemsFolder;


            BackCommand = new RelayCommand(
                (o) =>
                {
                    // Returns to the view held in ViewPage. The options edited on this page are
                    // not passed back.
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.ViewPage;
                });

            selectedDuplicateFields = _fieldCategoryViewModel.SelectedDuplicateFields;

            // The order of checks is item types, then file size, then file type. The first failing
            // check shows a warning and returns, so navigation happens only when all of them pass.
            CompressCommand = new RelayCommand((o) =>
            {
                // Validation before compressing
                if (!IsMailChecked && !IsCalendarChecked && !IsContactChecked && !IsTaskChecked && !IsJournalChecked)
                {
                    MessageBox.Show(
                        "Please select at least one item type.",
                        ToolDetails.CToolDetails.ToolName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                if (IsFileSizeChecked)
                {
                    // A size filter that is turned off is never checked. For example,
                    // FileSizeValue 0 with IsFileSizeChecked false still proceeds, while the same
                    // 0 with the filter on shows this warning.
                    if (FileSizeValue <= 0)
                    {
                        MessageBox.Show(
                            "Please enter a valid file size value.",
                            ToolDetails.CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    // Both size conditions are passed on unchanged; this only rejects the case
                    // where neither one is set.
                    if (!IsUpToChecked && !IsMoreThanChecked)
                    {
                        MessageBox.Show(
                            "Please select file size condition.",
                            ToolDetails.CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }
                }

                if (IsFileTypeChecked)
                {
                    if (string.IsNullOrWhiteSpace(FileTypes))
                    {
                        MessageBox.Show(
                            "Please enter at least one file type.",
                            ToolDetails.CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }

                    // As with file size, this only rejects the case where neither include nor
                    // exclude is set.
                    if (!IsIncludeFileTypeChecked && !IsExcludeFileTypeChecked)
                    {
                        MessageBox.Show(
                            "Please select file type condition.",
                            ToolDetails.CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning
                        );
                        return;
                    }
                }

                // ToList copies the current ranges into a new list, although the DateRangeModel
                // objects themselves are shared. The null coalescing ensures CompressViewModel
                // never receives a null field dictionary.
                MainViewModel.Instance.CurrentView = new CompressViewModel(
                    _selectedFiles, _nodes, _destinationPath,
                    _isRemoveAttachments, _isRemoveAndSaveAttachments,
                    _isCompressAttachments, _isRemoveAndCompressAttachments,
                    _emptyDeletedItemsFolder, _emptyJunkItemsFolder,
                    IsMailChecked, IsCalendarChecked, IsContactChecked, IsTaskChecked, IsJournalChecked,
                    DateRanges.ToList(),
                    IsFileSizeChecked, IsUpToChecked, IsMoreThanChecked, FileSizeValue, FileSizeUnit,
                    IsFileTypeChecked, IsIncludeFileTypeChecked, IsExcludeFileTypeChecked, FileTypes,
                    IsSkipDuplicateItems, RemoveRepliedMailText, selectedDuplicateFields ?? new Dictionary<string, List<string>>());
            }
            );

            AddDateRangeCommand = new RelayCommand(o => AddDateRange());
            RemoveDateRangeCommand = new RelayCommand(o => RemoveDateRange());

            // OpenSpecifyCategoryWindow already matches RelayCommand's object-parameter delegate,
            // so it is passed directly instead of through a lambda.
            SpecifyCategoryCommand = new RelayCommand(OpenSpecifyCategoryWindow);
        }
    }
}
