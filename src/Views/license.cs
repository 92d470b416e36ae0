/*
 * License window that offers two activation routes, chosen by radio buttons: an online key typed
 * into a text box, or an offline license file picked through a browse dialog. Both routes build a
 * LicenseController from the tool's identifiers. On failure they show a warning and leave the
 * window open for another try; on success they offer to restart the application through a delayed
 * shell command. The window can also produce a license request for a single perpetual module and
 * show the result for the user to pass on.
 */
using LicenseApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using PSTCompress.ToolDetails;
using PSTCompress.Views;
using static LicenseApi.LicenseController;
using PSTCompress.ViewModels;

namespace PSTCompress.Views
{
    public partial class license : Window
    {
        public license()
        {
            this.InitializeComponent();
            // The path box is never made editable here or in either radio handler, so its text is
            // set only by the browse dialog.
            LicenseFilePathTextBox.IsReadOnly = true; // Initial state
        }
       
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Each failure path shows a warning and returns without closing, so the user can correct
        /// the input and retry; success does not close this window either, and only the restart
        /// choice ends the application.
        /// </summary>
        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsChecked is a nullable bool, so comparing it with true treats an unset state
                // like unchecked, which sends control to the offline branch.
                if (radiobuttonOnline.IsChecked == true) // Online Activation
                {
                    // Because of trimming, a key made only of spaces counts as empty and is
                    // rejected below.
                    string licenseKey = tbLicenseKey.Text.Trim();

                    if (string.IsNullOrEmpty(licenseKey))
                    {
                        MessageBox.Show("Please enter a valid license key.", PSTCompress.ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return; // Stay open
                    }

                    var licenseManager = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                    string failedReason = "";

                    // The key is activated against the tool's module number; a false result keeps
                    // the window open for another attempt.
                    var result = licenseManager.ActivateLicenseByKey(licenseKey, CToolDetails.ModuleId, out failedReason);

                    if (result == false)
                    {
                        MessageBox.Show("Please enter a valid license key.", PSTCompress.ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Stay open so user can retry
                    }
                    else
                    {
                        // Answering No leaves the application and this window running, with the
                        // license already activated.
                        var response = MessageBox.Show(
                            "License activated successfully.\n\nDo you want to restart the application now?",
                            PSTCompress.ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (response == MessageBoxResult.Yes)
                        {
                            // The helper started below runs cmd, waits two seconds without
                            // allowing a key press to skip the wait, and then starts this
                            // executable path. The delay gives this instance time to shut down
                            // first. The empty quoted title stops start from reading the quoted
                            // path as a window title.
                            string exePath = Environment.ProcessPath;
                            int processId = Process.GetCurrentProcess().Id;

                            // Start a helper process to restart the app
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "cmd.exe",
                                Arguments = $"/C timeout /t 2 /nobreak > nul && start \"\" \"{exePath}\"",
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                WindowStyle = ProcessWindowStyle.Hidden
                            });

                            // Close the current instance
                            Application.Current.Shutdown();

                            // Force exit to be extra safe for background threads
                            Environment.Exit(0);
                        }
                    }
                }
                else // Offline Activation
                {
                    string filePath = LicenseFilePathTextBox.Text.Trim();
                    // An empty path, or one that names no existing file, is rejected before any
                    // licensing call is made.
                    if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    {
                        MessageBox.Show("Please enter a valid path.", PSTCompress.ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return; // Stay open
                    }

                    var licenseManager = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                    string failedReason = "";

                    // Activation reads the chosen file; unlike the key route, no module number is
                    // passed.
                    bool result = licenseManager.ActivateLicense(filePath, out failedReason);
                    if (!result)
                    {
                        MessageBox.Show("Please enter a valid path.", PSTCompress.ToolDetails.CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Stay open so user can retry
                    }
                    else
                    {
                      
                        var response = MessageBox.Show(
                            "License activated successfully.\n\nDo you want to restart the application now?",
                            PSTCompress.ToolDetails.CToolDetails.ToolTitle,
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (response == MessageBoxResult.Yes)
                        {
                            // This is the same delayed-relaunch sequence as in the online branch:
                            // cmd waits two seconds and then starts this executable while the
                            // current instance shuts down.
                            string exePath = Environment.ProcessPath;                         
                            int processId = Process.GetCurrentProcess().Id;
                            // Start a helper process to restart the app
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = "cmd.exe",
                                Arguments = $"/C timeout /t 2 /nobreak > nul && start \"\" \"{exePath}\"",
                                CreateNoWindow = true,
                                UseShellExecute = false,
                                WindowStyle = ProcessWindowStyle.Hidden
                            });

                            // Close the current instance
                            Application.Current.Shutdown();

                            // Force exit to be extra safe for background threads
                            Environment.Exit(0);
                        }


                    }
                }
            }
            catch (Exception ex)
            {
               
            }
        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // The first filter entry is the default, so .lic files are listed first, while "All
            // Files" still lets other extensions be picked.
            var dialog = new OpenFileDialog
            {
                Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*",
                Title = "Select License File"
            };

            if (dialog.ShowDialog() == true)
            {
                // Only a confirmed choice fills the path box; cancelling the dialog keeps any
                // earlier path.
                LicenseFilePathTextBox.Text = dialog.FileName;
            }
        }

        private void GenerateFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var licenseController = new LicenseController(PSTCompress.ToolDetails.CToolDetails.ToolId, 
                    PSTCompress.ToolDetails.CToolDetails.ToolName);
                // The request covers one module, identified by the tool's module number and name
                // and priced as perpetual, and it is wrapped in a one-item list for the call
                // below.
                var subscriptionRequest = new SubscriptionRequestModel
                {
                    ModuleIndex = PSTCompress.ToolDetails.CToolDetails.ModuleId,
                    ModelName = PSTCompress.ToolDetails.CToolDetails.ModuleName,
                    pricingType = PricingType.Perpetual
                };
                List<SubscriptionRequestModel> subcriptionreqs = new List<SubscriptionRequestModel>();
                subcriptionreqs.Add(subscriptionRequest);
                var file= licenseController.GenerateCustomLicenceRequest(subcriptionreqs);
                // The returned value is appended to the message as it is.
                MessageBox.Show("Please share this file with our support team: " + file);
               
            }
            catch (Exception ex)
            {
             
            }
        }

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            // The IsChecked test and the null guards cover the handler firing while the window is
            // still loading, when controls declared later in the markup may not exist yet.
            if (radiobuttonOffline.IsChecked == true)
            {
                // Offline mode locks both text boxes and enables Browse, so the file path can only
                // come from the dialog.
                if (tbLicenseKey != null) tbLicenseKey.IsReadOnly = true;
                if (LicenseFilePathTextBox != null) LicenseFilePathTextBox.IsReadOnly = true;
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = true;
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            if (radiobuttonOnline.IsChecked == true)
            {
                // Online mode unlocks the key box and disables Browse; the path box stays
                // read-only in both modes.
                if (tbLicenseKey != null) tbLicenseKey.IsReadOnly = false;
                if (LicenseFilePathTextBox != null) LicenseFilePathTextBox.IsReadOnly = true;
                if (btnBrowseLicenseFile != null) btnBrowseLicenseFile.IsEnabled = false;
            }
        }
    }
}
