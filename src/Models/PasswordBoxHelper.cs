/*
 * Lets a PasswordBox take part in data binding through the attached BoundPassword property. A
 * change to the attached value is copied into the box's Password, and the box's PasswordChanged
 * event writes the typed text back into the attached value. The shared static _isUpdating flag
 * marks that write-back, so the change callback does not assign Password again while the user
 * types.
 */
using System.Windows;
using System.Windows.Controls;

namespace PSTCompress.Models
{
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty BoundPasswordProperty =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static string GetBoundPassword(DependencyObject obj) => (string)obj.GetValue(BoundPasswordProperty);
        public static void SetBoundPassword(DependencyObject obj, string value) => obj.SetValue(BoundPasswordProperty, value);

        private static bool _isUpdating;

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PasswordBox passwordBox)
            {
                // Unhooking before the assignment keeps it from raising this helper's handler, and
                // hooking again afterwards leaves exactly one subscription; the handler is first
                // attached only when the bound value first changes from its empty default.
                passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;
                if (!_isUpdating)
                    passwordBox.Password = e.NewValue?.ToString() ?? string.Empty;
                passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
            }
        }

        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                _isUpdating = true;
                SetBoundPassword(passwordBox, passwordBox.Password);
                _isUpdating = false;
            }
        }
    }
}
