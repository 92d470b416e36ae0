/*
 * About window that fills its text from CToolDetails when it is built and opens the website
 * hyperlink with the default handler.
 */
using PSTCompress.ToolDetails;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace PSTCompress.Views
{
    public partial class aboutus : Window
    {
        public aboutus()
        {
            InitializeComponent();
            Title = CToolDetails.ToolTitle;
            ToolName.Text = CToolDetails.ToolName + " " + "v" + CToolDetails.ToolVersion;
            Copyright.Text = CToolDetails.Copyright;
            // new Uri throws UriFormatException if HomeLink is not an absolute URI, which aborts
            // construction of the window.
            Uri uri = new Uri(CToolDetails.HomeLink);
            SalesLink.Text = CToolDetails.SalesLink;
            SupportLink.Text = CToolDetails.SupportLink;
            websiteLink.NavigateUri = uri;
            tbWebsiteLink.Text = CToolDetails.HomeLink;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            // Marking the event handled stops the hyperlink from also attempting its own
            // navigation.
            e.Handled = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
