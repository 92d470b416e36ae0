/*
 * Code-behind for the page that lists source files: it limits keyboard entry in date and number
 * fields, asks for confirmation before leaving while MainViewModel reports processing, and turns
 * tree selections into the view model's selected video and analysis target. It reaches the page's
 * ViewPageViewModel through DataContext and the shared MainViewModel through its static Instance.
 */
using PSTCompress.Models;
using PSTCompress.ViewModels;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static LicenseApi.LicenseController;

namespace PSTCompress.Views
{
    public partial class ViewPage : UserControl
    {
        public ViewPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Marking every key except Tab as handled means typed keys never reach the date box, while
        /// Tab can still move focus on.
        /// </summary>
        private void DatePicker_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only allow Tab - block all other keyboard input
            if (e.Key != Key.Tab)
                e.Handled = true;
        }
      
        private void NumberOnlyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed chunk must consist entirely of digits, so "7" passes while "-" or "." is
            // marked handled and dropped.
            Regex regex = new Regex("^[0-9]+$"); // only digits
            e.Handled = !regex.IsMatch(e.Text);
        }

        // optional: prevent paste of non-numeric text
        private void NumberOnlyTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pasted = (string)e.DataObject.GetData(typeof(string));
                // The whole pasted string must be digits: "123" pastes, but "12 3" or an empty
                // string is cancelled, and data that is not text is cancelled as well.
                if (!Regex.IsMatch(pasted, "^[0-9]+$"))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
           

        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // If an analysis is running, ask the user before leaving the page
            if (MainViewModel.Instance != null && MainViewModel.Instance.IsProcessing)
            {
                var confirm = MessageBox.Show(
                    Application.Current.MainWindow,
                    "Analysis is currently in progress. If you go back, the process will stop. Do you want to stop?",
                    "PSTCompress",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Only Yes stops the work; No returns before navigation, so the page stays and
                // processing continues.
                if (confirm == MessageBoxResult.Yes)
                {
                    // Cancel conversion in the ViewModel (if any) and clear flag
                    if (DataContext is PSTCompress.ViewModels.ViewPageViewModel vm)
                    {
                        vm.CancelConversion();
                    }
                    // The flag is cleared even when DataContext is not a ViewPageViewModel and
                    // nothing was cancelled, so MainViewModel stops reporting processing once the
                    // user leaves.
                    MainViewModel.Instance.IsProcessing = false;
                }
                else
                {
                    // user chose to stay
                    return;
                }
            }
            
           // This line is reached when nothing was processing or the user confirmed; if Instance
           // is null, no navigation happens.
           MainViewModel.Instance?.GoBack(null);
            
        }

        private void VideoTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only nodes with a non-blank Path act here; the matching video is found by
            // case-insensitive path comparison, so "C:\Clips\A.MP4" matches "c:\clips\a.mp4".
            if (e.NewValue is SourceNode node && !string.IsNullOrWhiteSpace(node.Path) && DataContext is ViewPageViewModel vm)
            {
                var pst = vm.VideoFiles.FirstOrDefault(v => string.Equals(v.Path, node.Path, System.StringComparison.OrdinalIgnoreCase));
                if (pst != null)
                {
                    vm.SelectedVideo = pst;
                }

                // This call runs even when no entry in VideoFiles matched, and in that case
                // SelectedVideo keeps its previous value.
                vm.SelectNodeForAnalysis(node.Path);
            }
        }
    }
}
