/*
 * Shows a list of conversion results with a two-state action button. The first press asks the user
 * to confirm, then cancels the running conversion through MainViewModel's ViewPage and turns the
 * button into Close. After that, the button asks whether to shut down the application. A separate
 * back command confirms and then returns to the home page.
 */
namespace PSTCompress.ViewModels
{
    using PSTCompress.Core;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Input;

    public class VideoResultViewModel : ViewModelBase
    {
        public ICommand BackCommand { get; }
        public ICommand CancelCommand { get; }
        private ObservableCollection<ConversionResult> _results;

        private string _message = string.Empty;

        /// <summary>
        /// Chooses which branch HandleActionButton takes. It is set either after a confirmed stop
        /// or through SwitchToCloseMode.
        /// </summary>
        bool _isCancelled = false;

        private string _actionButtonText = "Stop";

        public string ActionButtonText
        {
            get => _actionButtonText;
            set { _actionButtonText = value; OnPropertyChanged(nameof(ActionButtonText)); }
        }

        // called by ViewModel after cancel
        public void SwitchToCloseMode()
        {
            // Moves to the second state without asking, so the next press takes the close path
            // instead of the stop path.
            _isCancelled = true;
            ActionButtonText = "Close";
        }


        public VideoResultViewModel(List<ConversionResult> results)
        {
            // Copies the incoming list into an observable collection and assigns it through the
            // property, so the view is notified.
            Results = new ObservableCollection<ConversionResult>(results);
            Message = "";

            BackCommand = new RelayCommand(GoHome);
            CancelCommand = new RelayCommand(HandleActionButton);
        }

        private void HandleActionButton(object parameter)
        {
            if (!_isCancelled)
            {
                // Stop button
                var result = MessageBox.Show("Are you sure you want to stop the conversion?", "Cylaria Video Converter", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // The state flips only after a confirmed Yes; answering No leaves the button
                    // on Stop.
                    MainViewModel.Instance.ViewPage.CancelConversion();
                    _isCancelled = true;

                    ActionButtonText = "Close";
                }
            }
            else
            {
                // Close button
                var result = MessageBox.Show("Do you want to close the application?", "Cylaria Video Converter", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // The static flag is set before Shutdown, so it already holds true while the
                    // application shuts down.
                    MainWindow.SkipExitConfirmation = true;
                    Application.Current.Shutdown();
                }
            }
        }

        /// <summary>
        /// Navigates only after a Yes; this path does not cancel any conversion that is still
        /// running.
        /// </summary>
        private void GoHome(object parameter)
        {
            var result = MessageBox.Show("Do you want to go to the home page?", "Cylaria Video Converter", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            }
        }


        public ObservableCollection<ConversionResult> Results
        {
            get => _results;
            set { _results = value; OnPropertyChanged(nameof(Results)); }
        }

        public string Message
        {
            get => _message;
            set { _message = value; OnPropertyChanged(nameof(Message)); }
        }
    }
}
