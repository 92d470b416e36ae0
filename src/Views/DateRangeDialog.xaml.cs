/*
 * Modal dialog that collects a start date and an end date; callers read StartDate and EndDate
 * after ShowDialog returns true.
 */
using PSTCompress.ToolDetails;
using System;
using System.Windows;

namespace PSTCompress.Views
{
    public partial class DateRangeDialog : Window
    {
        public DateTime StartDate { get; private set; }
        public DateTime EndDate { get; private set; }

        public DateRangeDialog()
        {
            InitializeComponent();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // Both pickers must have a value or the dialog stays open. No order between the two
            // dates is enforced here.
            if (StartDatePicker.SelectedDate == null || EndDatePicker.SelectedDate == null)
            {
                MessageBox.Show("Please select start date and end date.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            StartDate = StartDatePicker.SelectedDate.Value;
            EndDate = EndDatePicker.SelectedDate.Value;

            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
