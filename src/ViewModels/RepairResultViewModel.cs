/*
 * Result page for a repair run. It shows a list of RepairResultItem rows and one action button
 * whose meaning changes. Before cancellation, the button asks to stop, raises CancelRequested and
 * switches to Close. After that, it asks to shut the application down. SwitchToCloseMode makes the
 * same switch through the UI dispatcher but raises no event, and BackCommand returns to the home
 * page after a confirmation.
 */
using PSTCompress.Core;
using PSTCompress.ToolDetails;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;

namespace PSTCompress.ViewModels
{
    public class RepairResultViewModel : ViewModelBase
    {
        private ObservableCollection<RepairResultItem> _repairResults;

        /// <summary>
        /// Raised only when the user confirms Stop; with no subscribers, the button just switches
        /// to Close mode.
        /// </summary>
        public event Action CancelRequested;

        public ICommand BackCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// True means the action button is in Close mode, whether the run was stopped or ended.
        /// </summary>
        private bool _isCancelled = false;
        private string _actionButtonText = "Stop";
        public string ActionButtonText
        {
            get => _actionButtonText;
            set
            {
                _actionButtonText = value;
                OnPropertyChanged("ActionButtonText");
            }
        }
        public void SwitchToCloseMode()
        {
            // Invoke runs the change on the UI thread, so background work can call this, and the
            // bound button text updates there.
            Application.Current.Dispatcher.Invoke(() =>
            {
                _isCancelled = true;
                ActionButtonText = "Close";
            });
        }
        public RepairResultViewModel(List<RepairResultItem> results)
        {
            // The rows are copied into a new collection. The row objects themselves are shared
            // with the caller, so their status and progress updates show.
            RepairResults = new ObservableCollection<RepairResultItem>(results);
            BackCommand = new RelayCommand(GoHome);
            CancelCommand = new RelayCommand(HandleActionButton);
        }
        private void HandleActionButton(object parameter)
        {
            // Phase 1: Stop before cancellation
            if (!_isCancelled)
            {
                var result = MessageBox.Show(
                    "Are you sure you want to stop the repair?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Subscribers are notified before the flag and the text change.
                    CancelRequested?.Invoke();
                    _isCancelled = true;
                    ActionButtonText = "Close";
                }
            }
            // Phase 2: Close application
            else
            {
                var result = MessageBox.Show(
                    "Do you want to close the application?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The static flag is set before Shutdown, so it is already in place when the
                    // window closes.
                    MainWindow.SkipExitConfirmation = true;
                    Application.Current.Shutdown();
                }
            }
        }
        private void GoHome(object parameter)
        {
            var result = MessageBox.Show(
                "Do you want to go to the home page?",
                CToolDetails.ToolTitle,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                // HomePage is the same instance as before, so files added earlier are still
                // listed. The setter pushes this page onto the history unless HomePage is at the
                // top, in which case HomePage is popped.
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            }
        }

        public ObservableCollection<RepairResultItem> RepairResults
        {
            get => _repairResults;
            set
            {
                _repairResults = value;
                OnPropertyChanged(nameof(RepairResults));
            }
        }
    }
}
