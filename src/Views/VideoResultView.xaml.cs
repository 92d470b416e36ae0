/*
 * Code-behind for a video results view that only loads its markup; its click and selection
 * handlers contain no statements, so those events change nothing from this class.
 */
using System.Windows;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;

namespace PSTCompress.Views
{
    /// <summary>
    /// Interaction logic for VideoResultView.xaml
    /// </summary>
    public partial class VideoResultView : UserControl
    {
        public VideoResultView()
        {
            this.InitializeComponent();
           
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           
        }

        private void DataGrid_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
    
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
           
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
      
        }
    }
}
