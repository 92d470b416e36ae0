/*
 * Supplies property-change notification for bindable models: setters either call OnPropertyChanged
 * to notify every time, or SetProperty, which assigns and notifies only when the value differs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace PSTCompress.Core
{
    public class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returning false on an equal value lets callers raise notifications for dependent
            // properties only on real changes.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; OnPropertyChanged(propertyName); return true;
        }
    }
}
