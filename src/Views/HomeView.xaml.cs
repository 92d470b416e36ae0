/*
 * Code-behind for the home view, which loads its XAML layout through InitializeComponent.
 */
using PSTCompress.ViewModels;
using System.Windows.Controls;

namespace PSTCompress.Views
{
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            InitializeComponent();
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
