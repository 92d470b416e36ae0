/*
 * Lets the user switch item categories in a field window. Each tab handler passes a fixed category
 * name to the FieldCategoryViewModel created in the constructor, which does the switching.
 */
using PSTCompress.ViewModels;
using System.Windows;

namespace PSTCompress.Views
{
    public partial class CategoryFieldWindow : Window
    {
        /// <summary>
        /// Reads DataContext on each access. If it has been replaced by anything other than a
        /// FieldCategoryViewModel, this yields null and the handlers' ?. calls do nothing.
        /// </summary>
        private FieldCategoryViewModel ViewModel => DataContext as FieldCategoryViewModel;

        public CategoryFieldWindow()
        {
            InitializeComponent();
            DataContext = new FieldCategoryViewModel();
        }

        // Tab Click Handlers
        private void MailTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Mail");
        }

        private void ContactTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Contact");
        }

        private void CalendarTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Calendar");
        }

        private void TaskTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Task");
        }

        private void NotesTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Notes");
        }

        private void JournalsTab_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.ShowCategory("Journals");
        }
    }

}
