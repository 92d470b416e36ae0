/*
 * Represents one node of a selectable source tree, a file or a PST folder, with child nodes, an
 * item-count label and a health colour. Setting IsSelected fires SelectionChanged and then pushes
 * the same value to each child, which fires its own callback and passes it on down.
 * DisplayNameWithCount and HealthBrush are computed from Name, ItemCount, ShowCount and Health, so
 * those setters raise an extra notification for the derived value.
 */
using Aspose.Email.Storage.Pst;
using PSTCompress.Core;
using System.Collections.ObjectModel;
using System.Windows.Media;

namespace PSTCompress.Models
{
    public class SourceNode : ObservableObject
    {
        public Action<SourceNode, bool> SelectionChanged { get; set; }
        // Bound in XAML as "IsSelected"
        private bool _isSelected = true;
        public string FolderPath { get; set; } = string.Empty;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SetProperty returns false for an unchanged value, which ends the cascade: a
                // child already holding the value fires nothing and leaves its own children as
                // they are.
                if (SetProperty(ref _isSelected, value))
                {
                    // The callback runs before the children are updated, so a handler still sees
                    // their previous selection states.
                    SelectionChanged?.Invoke(this, value);
                    foreach (var child in Children)
                    {
                        child.IsSelected = value;
                    }
                }
            }
        }

        private string _name = string.Empty;
        public string Name { get => _name; set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(DisplayNameWithCount)); } }

        private string _path = string.Empty;
        public string Path { get => _path; set { _path = value; OnPropertyChanged(nameof(Path)); } }

        // Number of items shown next to the name
        private int _itemCount;
        public int ItemCount { get => _itemCount; set { if (SetProperty(ref _itemCount, value)) OnPropertyChanged(nameof(DisplayNameWithCount)); } }

        // Toggles the count badge on or off
        private bool _showCount = true;
        public bool ShowCount
        {
            get => _showCount;
            set { if (SetProperty(ref _showCount, value)) OnPropertyChanged(nameof(DisplayNameWithCount)); }
        }

        // Leaf nodes without items show only the name
        public string DisplayNameWithCount
        {
            get
            {
                // Example with ShowCount true: a leaf named "Inbox" with ItemCount 0 shows
                // "Inbox", but the same node with any child shows "Inbox (0)", and with ItemCount
                // 5 it shows "Inbox (5)".
                if (!ShowCount || (Children.Count == 0 && ItemCount == 0))
                    return Name;

                return $"{Name} ({ItemCount})";
            }
        }

        private bool _isExpanded = true;
        public bool IsExpanded { get => _isExpanded; set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); } }

        public ObservableCollection<SourceNode> Children { get; set; } = new();

        public string IconPath { get; set; } = "/Assets/Video 1.png";
        /// <summary>
        /// Absolute file system path of the file this node represents.
        /// </summary>
        public string? FilePath { get; set; }
        /// <summary>
        /// The PST folder this node stands for; null for file nodes.
        /// </summary>
        public FolderInfo FolderInfo { get; set; }

        // Recursive item count of a folder and its subfolders
        private int GetFolderTotalItemCount(FolderInfo folder)
        {
            // Adds the folder's ContentCount and, recursively, each subfolder's total; an
            // exception at any level is swallowed and the partial sum for that level is returned,
            // so one failing branch never fails the caller.
            int total = 0;
            try
            {
                total += folder.ContentCount;
                foreach (var sub in folder.GetSubFolders())
                {
                    total += GetFolderTotalItemCount(sub);
                }
            }
            catch { }
            return total;
        }

        private string _health = "Unknown";
        public string Health
        {
            get => _health;
            set
            {
                if (SetProperty(ref _health, value))
                {
                    OnPropertyChanged(nameof(HealthBrush));
                }
            }
        }

        public System.Windows.Media.Brush HealthBrush
        {
            get
            {
                // Any other Health text, including the initial "Unknown", maps to light gray.
                return Health switch
                {
                    "Healthy" => System.Windows.Media.Brushes.MediumSeaGreen,      // Green for PASS
                    "Minor Corrupt" => System.Windows.Media.Brushes.Orange,        // Yellow/Orange for REPAIRED
                    "Major Corrupt" => System.Windows.Media.Brushes.Crimson,
                    _ => System.Windows.Media.Brushes.LightGray
                };
            }
        }

        private string _status = "Pending";
        public string Status { get => _status; set { _status = value; OnPropertyChanged(nameof(Status)); } }
    }
}
