using System.Windows.Controls;

namespace PSTCompress.Views.Main
{
    /// <summary>
    /// Interaction logic for CompressPage.xaml
    /// </summary>
    public partial class CompressPage : UserControl
    {
        public CompressPage()
        {
            InitializeComponent();
        }
    }
}
