/*
 * Code-behind for a results view, plus a one-way binding converter that turns a status text into a
 * coloured brush for display.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PSTCompress.Views
{
    /// <summary>
    /// Interaction logic for RepairResultView.xaml
    /// </summary>
    public partial class RepairResultView : UserControl
    {
        public RepairResultView()
        {
            InitializeComponent();
        }
    }
    public class StatusToHealthBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The match is on exact, case-sensitive text: "Minor Corrupt" gives orange, while
            // "minor corrupt", an unknown status or a null value falls to the transparent default.
            return (value?.ToString()) switch
            {
                "Healthy" => Brushes.Green,
                "Minor Corrupt" => Brushes.Orange,
                "Major Corrupt" => Brushes.Red,
                "Analyzing..." => Brushes.Gray,
                _ => Brushes.Transparent
            };
        }

        /// <summary>
        /// Reverse conversion is not supported, so bindings that use this converter must not write
        /// back to their source.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
