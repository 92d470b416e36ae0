/*
 * Describes one listed file, a PST or a video by FileKind, with selection, display, password and
 * health fields for UI binding. Each setter raises PropertyChanged unconditionally, even for an
 * unchanged value. Health starts as "Unknown" and can be set directly or forced through
 * ForceMinorCorrupt.
 */
using PSTCompress.Core;

namespace PSTCompress.Models
{
    public enum FileKind
    {
        Pst,
        Video,
    }
    public class PstFile : ObservableObject
    {
        private bool _isSelected;
        private bool _isPasswordProtected;
        /// <summary>
        /// _passwordNew and _referenceFilePath start null, unlike the other strings here, which
        /// start empty; Passwordnew and Password are separate values with no link between them.
        /// </summary>
        private string _passwordNew;
        private FileKind _kind;
        private string _referenceFilePath;

        private bool _forceMinorCorrupt;
        public bool ForceMinorCorrupt
        {
            get => _forceMinorCorrupt;
            set
            {
                _forceMinorCorrupt = value;
                OnPropertyChanged(nameof(ForceMinorCorrupt));
                // Only turning the flag on writes Health; turning it off leaves "Minor Corrupt" in
                // place until something else assigns Health.
                if (value)
                    Health = "Minor Corrupt"; // instant UI update
            }
        }

        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        private string _fileName = string.Empty;
        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(nameof(FileName)); } }

        /// <summary>
        /// Size and ModificationDate are held as display strings, not as numeric or date values.
        /// </summary>
        private string _size = string.Empty;
        public string Size { get => _size; set { _size = value; OnPropertyChanged(nameof(Size)); } }


        private string _modificationDate = string.Empty;
        public string ModificationDate { get => _modificationDate; set { _modificationDate = value; OnPropertyChanged(nameof(ModificationDate)); } }

        private string _password = string.Empty;
        public string Password { get => _password; set { _password = value; OnPropertyChanged(nameof(Password)); } }

        private string _path = string.Empty;
        public string Path { get => _path; set { _path = value; OnPropertyChanged(nameof(Path)); } }


        public bool IsPasswordProtected { get => _isPasswordProtected; set { _isPasswordProtected = value; OnPropertyChanged(nameof(IsPasswordProtected)); } }
        public string Passwordnew { get => _passwordNew; set { _passwordNew = value; OnPropertyChanged(nameof(Passwordnew)); } }
        public FileKind Kind { get => _kind; set { _kind = value; OnPropertyChanged(nameof(Kind)); } }
                   

        // Health status of the file, "Unknown" until determined
        private string _health = "Unknown";
        public string Health
        {
            get => _health;
            set { _health = value; OnPropertyChanged(nameof(Health)); }
        }

        /// <summary>
        /// Path of the reference file associated with this entry.
        /// </summary>
        public string ReferenceFilePath
        {
            get => _referenceFilePath;
            set { _referenceFilePath = value; OnPropertyChanged(nameof(ReferenceFilePath)); }
        }
    }
}
