/*
 * Restricts the summary view's number fields: typed characters other than digits and dots are
 * dropped, and pasted content is kept only if it is text that parses as a double.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PSTCompress.Views
{
    /// <summary>
    /// Interaction logic for SummaryView.xaml
    /// </summary>
    public partial class SummaryView : UserControl
    {
        public SummaryView()
        {
            InitializeComponent();
        }

        private static readonly Regex _numericRegex = new Regex("[^0-9.]"); // Allows 0-9 and decimal point

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Handled is true when the typed text contains any character outside digits and the
            // dot, which stops it from reaching the box; "5" or "." passes, "e" is dropped.
            e.Handled = _numericRegex.IsMatch(e.Text);
        }

        private void NumberOnly_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                var text = (string)e.DataObject.GetData(typeof(string));
                if (!double.TryParse(text, out _))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
