/*
 * Sets up the main window and shows the licence state in it. The constructor clears old working
 * folders, fits the minimum size to the screen and binds the shared MainViewModel. It then queries
 * LicenseController to show or hide the Activate and Buy Now buttons and to set the view model's
 * version status. The activation handlers open the licence dialog modally and query again after it
 * closes. Closing asks for confirmation unless SkipExitConfirmation is set, and the other handlers
 * open configured links.
 */
using LicenseApi;
using PSTCompress.Services;
using PSTCompress.ToolDetails;
using PSTCompress.ViewModels;
using PSTCompress.Views;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace PSTCompress
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static, so it is shared by every instance; when true, Window_Closing returns at once and
        /// the window closes without the Yes/No prompt.
        /// </summary>
        public static bool SkipExitConfirmation = false;
        public MainWindow()
        {
            InitializeComponent();

            WorkingFolder.CleanupOldFolders();

            var workArea = SystemParameters.WorkArea;

            // Takes the smaller of the preferred minimum and the screen's usable area, so on a
            // work area 600 pixels high MinHeight becomes 600 rather than 640 and the window still
            // fits.
            MinHeight = Math.Min(640, workArea.Height);
            MinWidth = Math.Min(1050, workArea.Width);

            Title = CToolDetails.ToolTitle;

            DataContext = MainViewModel.Instance ?? new MainViewModel();

            LicenseController _controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            // The first query passes 150000. A Full result hides both purchase buttons and returns
            // early, so on this path the constructor never calls SetVersionStatus.
            if (_controller.GetLicenceStatus(150000) == ToolVersion.Full)
            {
                btnActivate.Visibility = Visibility.Collapsed;
                btnBuynow.Visibility = Visibility.Collapsed;
                return;
            }
            // Otherwise a second query with 15 picks the state. Full hides the buttons, Trial
            // shows them, and any other result also shows them but marks the view model
            // Trial_Premium.
            var status = _controller.GetLicenceStatus(15);
            if (status == ToolVersion.Full)
            {
                btnActivate.Visibility = Visibility.Collapsed;
                btnBuynow.Visibility = Visibility.Collapsed;
                MainViewModel.Instance.SetVersionStatus(ToolVersion.Full);
            }
            else if (status == ToolVersion.Trial)
            {
                btnActivate.Visibility = Visibility.Visible;
                btnBuynow.Visibility = Visibility.Visible;
                MainViewModel.Instance.SetVersionStatus(ToolVersion.Trial);
            }
            else
            {
                btnActivate.Visibility = Visibility.Visible;
                btnBuynow.Visibility = Visibility.Visible;
                MainViewModel.Instance.SetVersionStatus(ToolVersion.Trial_Premium);
            }

        }
        /// <summary>
        /// Setting e.Cancel keeps the window open. Any exception while showing the prompt is
        /// swallowed, and the close then goes ahead.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (SkipExitConfirmation)
                return;

            try
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to exit from the application?", CToolDetails.ToolTitle, MessageBoxButton.YesNo, MessageBoxImage.Information);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true; //cancel the window closing event
                }
            }
            catch (Exception)
            {
            }
        }
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            HelpPopup.IsOpen = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the link to the shell, which opens it with the default handler
            // rather than trying to run it as an executable.
            string link = CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true
            });
        }

        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            string link =  CToolDetails.ContactLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true
            });
        }

        private void HowtoWork_Click(object sender, RoutedEventArgs e)
        {
            string link = CToolDetails.HomeMainLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Builds a one-item list describing this module with pricing type 3 and has the controller
        /// write a request file. The returned path is then shown for the user to send to support.
        /// </summary>
        private void btnGenerateRequestFile_Click(object sender, RoutedEventArgs e)
        {
            LicenseController _controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
            SubscriptionRequestModel m = new SubscriptionRequestModel();
            m.ModuleIndex = CToolDetails.ModuleId;
            m.ModelName = CToolDetails.ModuleName;
            m.pricingType = (PricingType)3;
            var requestMore = new List<SubscriptionRequestModel>();
            requestMore.Add(m);
            string file = _controller.GenerateCustomLicenceRequest(requestMore);
            MessageBox.Show("Please share this file with our customer support. \n" + file, CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Shows the licence window modally, owned by this window, then queries again once it
        /// closes. Only a Full result changes the buttons and the view model, and exceptions are
        /// swallowed.
        /// </summary>
        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PSTCompress.Views.license obj = new PSTCompress.Views.license();
                obj.Owner = this;
                obj.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                obj.ShowDialog();

                LicenseController _controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                if (_controller.GetLicenceStatus(150000) == ToolVersion.Full)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    MainViewModel.Instance.SetVersionStatus(ToolVersion.Full);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same re-check as btnActivate_Click, but the dialog has no owner and uses default
        /// placement.
        /// </summary>
        private void btnActive_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                PSTCompress.Views.license obj = new PSTCompress.Views.license();
                obj.ShowDialog();

                LicenseController _controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

                if (_controller.GetLicenceStatus(150000) == ToolVersion.Full)
                {
                    btnActivate.Visibility = Visibility.Collapsed;
                    btnBuynow.Visibility = Visibility.Collapsed;
                    MainViewModel.Instance.SetVersionStatus(ToolVersion.Full);
                }

            }
            catch (Exception)
            {
            }
        }

        private void btnbuy_Click(object sender, RoutedEventArgs e)
        {
            string link =  CToolDetails.BuyNowLink;
            Process.Start(new ProcessStartInfo
            {
                FileName = link,
                UseShellExecute = true
            });
        }
    }
}
