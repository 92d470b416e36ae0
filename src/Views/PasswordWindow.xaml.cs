/*
 * Modal prompt that shows a file name and returns the typed password; Password stays empty unless
 * OK was pressed, so callers should check for a true dialog result first.
 */
using System.Windows;

namespace PSTCompress.Views
{
    public partial class PasswordWindow : Window
    {
        public string Password { get; private set; } = string.Empty;

        public PasswordWindow(string fileName)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            FileNameText.Text = fileName;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            Password = PstPasswordBox.Password;
            // Setting DialogResult closes a window opened with ShowDialog but throws for one
            // opened with Show, so this dialog must be shown modally.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
