/*
 * Root view model of the window. It holds the single Instance that pages use to switch
 * CurrentView, a back-history stack, the processing flag and the license status text and colour.
 * The constructor sets Instance, builds HomePage and shows it. The CurrentView setter pushes the
 * view being left, or pops when the target is already at the top. GoBack pops directly, so going
 * back never pushes. When processing is under way, GoBack asks first and cancels the conversion on
 * ViewPage.
 */
using LicenseApi;
using PSTCompress.Core;
using PSTCompress.Services;
using PSTCompress.ToolDetails;
using System.Windows;

namespace PSTCompress.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private bool _isProcessing;
        private int _currentIndex;
        /// <summary>
        /// Set by each constructor run, so it refers to the most recently built MainViewModel.
        /// </summary>
        public static MainViewModel Instance { get; private set; }
        public string FileType { get; set; }

        private object _currentView = null;
        public object CurrentView
        {
            get => _currentView;
            set
            {
                // The previous view is pushed only when it differs, so setting the same view twice
                // adds no history entry; a view at the top of the history is a step back, so it is
                // popped instead.
                if (_history.Count > 0 && _history.Peek() == value)
                {
                    // For example, Home then ViewPage pushes Home; setting Home again finds it at
                    // the top and pops it, leaving an empty history rather than Home and ViewPage.
                    _history.Pop();
                }
                else if (_currentView != null && _currentView != value)
                {
                    _history.Push(_currentView);
                }

                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }
        /// <summary>
        /// The field initializer runs before the constructor body, so the stack already exists when
        /// the constructor sets CurrentView.
        /// </summary>
        private System.Collections.Generic.Stack<object> _history = new System.Collections.Generic.Stack<object>();
       
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                _isProcessing = value;
                OnPropertyChanged(nameof(IsProcessing));
                // CanNotProcess is derived from IsProcessing, so both notifications are raised
                // together.
                OnPropertyChanged(nameof(CanNotProcess));
            }
        }
        public bool CanNotProcess => !IsProcessing;
        private void About(object parameter)
        {
            // Shown modally and owned by the main window, without a taskbar entry of its own.
            var aboutWindow = new Views.aboutus();
            aboutWindow.Owner = Application.Current.MainWindow;
            aboutWindow.ShowInTaskbar = false;
            aboutWindow.ShowDialog();
        }
        public HomeViewModel HomePage { get; private set; }
        public ViewPageViewModel ViewPage { get; set; }
        public SummaryViewModel SummaryPage { get; set; }
        public RelayCommand NextCommand { get; set; } = null;
        public RelayCommand BackCommand { get; set; } = null;
        public RelayCommand AboutCommand { get; set; } = null;
        public MainViewModel()
        {
            // Pages reach this object through Instance, so it is set before any page is built.
            Instance = this;
            HomePage = new HomeViewModel();
            _currentIndex = 0;
            // _currentView is still null here, so nothing is pushed and Home becomes the base of
            // the history.
            CurrentView = HomePage;
            AboutCommand = new RelayCommand(About);
            BackCommand = new RelayCommand(GoBack);
        }
        public void GoBack(object parameter)
        {
            // When processing, No leaves everything as it is. Yes cancels the conversion on
            // ViewPage, if one exists, and clears the flag before navigating.
            if (IsProcessing)
            {
                var result = MessageBox.Show(
                    Application.Current.MainWindow,
                    "Analysis is currently in progress. If you go back, the process will stop. Do you want to stop?",
                    CToolDetails.ToolTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    ViewPage?.CancelConversion();
                    IsProcessing = false;
                }
                else
                {
                    return;
                }
            }
            // With an empty history nothing changes. The field is written directly so that the
            // view being left is not pushed, as the setter would do.
            if (_history.Count > 0)
            {
                _currentView = _history.Pop();
                OnPropertyChanged(nameof(CurrentView));
            }
        }
        private string _versionStatusText;
        public string VersionStatusText
        {
            get => _versionStatusText;
            set
            {
                _versionStatusText = value;
                OnPropertyChanged(nameof(VersionStatusText));
            }
        }

        private System.Windows.Media.Brush _versionStatusBrush;
        public System.Windows.Media.Brush VersionStatusBrush
        {
            get => _versionStatusBrush;
            set
            {
                _versionStatusBrush = value;
                OnPropertyChanged(nameof(VersionStatusBrush));
            }
        }

        private LicenseApi.ToolVersion _currentVersionStatus;
        public LicenseApi.ToolVersion CurrentVersionStatus
        {
            get => _currentVersionStatus;
            private set
            {
                _currentVersionStatus = value;
                OnPropertyChanged(nameof(CurrentVersionStatus));
            }
        }

        /// <summary>
        /// Any value other than Professional or Expired falls to the demo text in red.
        /// </summary>
        public void SetVersionStatus(LicenseApi.ToolVersion toolVersion)
        {
            CurrentVersionStatus = toolVersion;
            if (toolVersion == LicenseApi.ToolVersion.Professional)
            {
                VersionStatusText = "You are using Professional Version.";
                VersionStatusBrush = System.Windows.Media.Brushes.Green;
            }
            else if (toolVersion == LicenseApi.ToolVersion.Expired)
            {
                VersionStatusText = "Your license has expired.";
                VersionStatusBrush = System.Windows.Media.Brushes.Blue;
            }
            else
            {
                VersionStatusText = "You are using Demo Version.";
                VersionStatusBrush = System.Windows.Media.Brushes.Red;
            }
        }
    }
}
