/*
 * Code-behind for the compression view. It opens hyperlinks with the default handler and closes
 * the application's main window from a close button.
 */
using PSTCompress.ToolDetails;
using PSTCompress.ViewModels;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using static PSTCompress.ViewModels.MainViewModel;

namespace PSTCompress.Views
{
    public partial class CompressView : UserControl
    {
        public CompressView()
        {
            InitializeComponent();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // Any failure to start the link is swallowed, so a bad URI leaves the view
                // unchanged.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch { }
        }


        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing MainWindow runs its Window_Closing handler, so the exit prompt still appears
            // unless SkipExitConfirmation is set.
            Window window = Application.Current.MainWindow;
            if (window != null)
            {
                window.Close();
            }
        }
    }

}
