/*
 * Holds one file's conversion data for binding. Status and Progress raise PropertyChanged on every
 * set, even when the value is unchanged, so a bound view refreshes. The name, path and format
 * properties are plain auto-properties and notify nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

public class ConversionResult : INotifyPropertyChanged
{
    private string _status;
    private int _progress;
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills name with the calling property's name, so Status's setter reports
    /// "Status" without a string literal.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged();
        }
    }

    public int Progress
    {
        get => _progress;
        set
        {
            _progress = value;
            OnPropertyChanged();
        }
    }

    public string FileName { get; set; }
    public string FilePath { get; set; }
    public string SourcePath { get; set; }
    public string DestinationPath { get; set; }
    public string SourceFormat { get; set; }
    public string TargetFormat { get; set; }
    private string _statusColor = "Blue";
}
