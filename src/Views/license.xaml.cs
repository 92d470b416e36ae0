/*
 * Licence activation window. One button asks the controller to request a licence file for the
 * configured customer email. The activation button validates the chosen file asynchronously and
 * reports the outcome. MainWindow opens this window with ShowDialog and checks the licence status
 * again once it closes.
 */
using LicenseApi;
using PSTCompress.ToolDetails;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PSTCompress.Views
{
    /// <summary>
    /// Interaction logic for license.xaml
    /// </summary>
    public partial class license : Window
    {
       /// <summary>
       /// Created with the window and used by both handlers.
       /// </summary>
       LicenseController _controller = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);

      
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _controller.RequestLicenceFile(CToolDetails.CustomerEmail);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,CToolDetails.ToolName,MessageBoxButton.OK,MessageBoxImage.Error);
            }
        }

        private async void btnActivateLicence_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // An empty path is rejected before any licence check is attempted.
                if(string.IsNullOrEmpty(txtFilePath.Text))
                {
                    MessageBox.Show("Pleaase Select License File", $"{CToolDetails.ToolName}", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Awaiting keeps the UI responsive. Because the handler is async void, exceptions
                // cannot reach a caller, so the catch below must handle them.
                var status = await _controller.CheckIsAuthenticatedLicenceAsync(txtFilePath.Text);
                if(status == ToolVersion.Full)
                {
                    MessageBox.Show(
                       "License activated successfully.",
                       CToolDetails.ToolName,
                       MessageBoxButton.OK,
                       MessageBoxImage.Information
                   );
                    // Closing only on success lets the caller's re-check see the Full status. On
                    // failure the window stays open for another try.
                    this.Close();
                }
                else
                {
                    MessageBox.Show(
                     "The license could not be validated. Please generate and share request file with support team.",
                     CToolDetails.ToolName,
                     MessageBoxButton.OK,
                     MessageBoxImage.Error
                 );
                }

            }
            catch (Exception ex) 
            {
                MessageBox.Show(
                    "An unexpected error occurred.\n"         
                    + ex.Message,
                    CToolDetails.ToolName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                    );
            }

        }
    }
}
