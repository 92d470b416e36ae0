/*
 * Drives the page shown after file selection. It builds a tree of the selected video files and of
 * each PST's folder hierarchy, rates each video's health with ffprobe and a decode validator, and
 * runs either format conversion or a staged repair on the checked videos. PST compression is not
 * done here: the PST subset and the option flags go to SummaryViewModel. The health strings
 * "Healthy", "Minor Corrupt" and "Major Corrupt" are stored on each PstFile, and they drive the
 * tree badges, the repair-tab defaults and which repair stages run. Background analysis,
 * conversion and repair each replace the single _cts, so whichever started last owns the token
 * that the cancel commands and later analysis calls read.
 */
using Aspose.Email.Storage.Pst;
using PSTCompress.Core;
using PSTCompress.loggers;
using PSTCompress.Models;
using PSTCompress.Services;
using PSTCompress.ToolDetails;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Xabe.FFmpeg;
using Path = System.IO.Path;

namespace PSTCompress.ViewModels
{
    /// <summary>
    /// Properties follow the SetProperty pattern of ViewModelBase. Setters that test its result run
    /// their follow-up work only when it returns true, so assigning the value a property already
    /// holds raises nothing further.
    /// </summary>
    public class ViewPageViewModel : ViewModelBase
    {
        private readonly string _ffmpegFolder;
        /// <summary>
        /// The video, audio and device mode flags are kept mutually exclusive by their setters:
        /// turning one on turns the other two off. Video mode starts on through its field
        /// initializer, so the constructor never needs to set a mode.
        /// </summary>
        private bool _isAudioSelected;
        private bool _isDeviceSelected;

        /// <summary>
        /// One token source is shared by background analysis, the analysis of the selected video,
        /// conversion and repair. Each of those replaces it, and the cancel command cancels
        /// whichever instance is current when it is clicked.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The caller's list is held by reference and mixes PST and video entries. Every consumer
        /// filters it by Kind before use.
        /// </summary>
        private readonly List<PstFile> _selectedFiles;
        /// <summary>
        /// Keys are backslash-joined folder paths and values are checked states. Only
        /// UpdateChildSelectionInDictionary writes them.
        /// </summary>
        private readonly Dictionary<string, bool> _dictForFolderSelection;
        // selected folder into for compressed pst save
        private string _destinationPath;
        #region Properties
        /// <summary>
        /// Backing field for SelectedVideo. It is null when there are no video files.
        /// </summary>
        private PstFile _selectedVideo;
        public RelayCommand ConvertCommand { get; set; } = null;
        public RelayCommand CancelCommand { get; set; } = null;

        private bool _isVideoSelected = true;

        /// <summary>
        /// The first entry is the "Root" node, whose children are the existing video files. Each
        /// readable PST adds one more top node with its folder tree below it. Conversion and repair
        /// read the IsSelected state only from the direct children of these top nodes.
        /// </summary>
        public ObservableCollection<SourceNode> Nodes { get; set; } = new ObservableCollection<SourceNode>();

        public ObservableCollection<EmailIdItem> EmailIdItems { get; set; } = new ObservableCollection<EmailIdItem>();
        /// <summary>
        /// The list is filled twice: first by the tree load, which skips files missing on disk and
        /// de-duplicates by case-insensitive path, and then by the constructor loop, which
        /// de-duplicates with PstFile's own equality. The constructor loop does not check whether
        /// the file exists.
        /// </summary>
        public ObservableCollection<PstFile> VideoFiles { get; set; } = new ObservableCollection<PstFile>();
        /// <summary>
        /// The first entry, "mp4", is the format that switching to video mode selects.
        /// </summary>
        public List<string> VideoFormats { get; } = new List<string>
        {
             "mp4", "mkv", "avi", "mov", "wmv", "flv", "webm" , "mpeg" , "mpg",
             "ts" , "tp" , "m2ts" , "m2t" , "mts" , "vob" , "ogv" , "m2v" , "m1v",
             "dv" , "drc" , "f4v" , "m4v" , "wtv" , "3gp" , "3g2" , "asf" , "swf"
        };

        public List<string> AudioFormats { get; } = new List<string>
        {
             "mp3", "wav", "flac", "aac", "m4a", "m4b", "m4r", "mka", "aiff",
             "mp2", "ac3", "ogg", "wma", "opus", "amr"
        };

        /// <summary>
        /// Turning video mode on clears the other two modes and resets the format, which in turn
        /// resets the resolution to "Original". Turning it off does nothing more, so a mode is only
        /// left when another mode's setter runs. The nested assignments end because the other
        /// setters do nothing further when given false.
        /// </summary>
        public bool IsVideoSelected
        {
            get => _isVideoSelected;
            set
            {
                if (SetProperty(ref _isVideoSelected, value))
                {
                    if (value)
                    {
                        IsAudioSelected = false;
                        IsDeviceSelected = false;
                        // The fallback applies only to an empty list. With the list as declared,
                        // the result is "mp4".
                        SelectedFormat = VideoFormats.FirstOrDefault() ?? "mp4";
                        // These visibility properties are computed from the mode flags, so the
                        // view only refreshes them when they are raised here.
                        OnPropertyChanged(nameof(ShowOutputFormats));
                        OnPropertyChanged(nameof(ShowResolutionSettings));
                        OnPropertyChanged(nameof(ShowDvStandardSettings));
                        OnPropertyChanged(nameof(ShowFixedResolutionNotice));
                    }
                }
            }
        }
        /// <summary>
        /// This mirrors IsVideoSelected. Turning audio mode on clears video and device mode and
        /// picks "mp3", the first audio format, which also resets the resolution to "Original".
        /// </summary>
        public bool IsAudioSelected
        {
            get => _isAudioSelected;
            set
            {
                if (SetProperty(ref _isAudioSelected, value))
                {
                    if (value)
                    {
                        IsVideoSelected = false;
                        IsDeviceSelected = false;
                        SelectedFormat = AudioFormats.FirstOrDefault() ?? "mp3";
                        OnPropertyChanged(nameof(ShowOutputFormats));
                        OnPropertyChanged(nameof(ShowResolutionSettings));
                        OnPropertyChanged(nameof(ShowDvStandardSettings));
                        OnPropertyChanged(nameof(ShowFixedResolutionNotice));
                    }
                }
            }
        }

        /// <summary>
        /// The chosen label reaches ConvertAsync as the raw string, for example "192 Kbps" or
        /// "Auto". Any parsing happens inside the converter service.
        /// </summary>
        public List<string> AvailableBitrates { get; } = new List<string>
        {
            "Auto", "96 Kbps", "128 Kbps", "192 Kbps", "256 Kbps", "320 Kbps", "512 Kbps"
        };

        private string _selectedBitrate = "Auto";
        /// <summary>
        /// SelectedBitrate is only read when ConvertVideosAsync passes it to the converter. Repair
        /// never uses it.
        /// </summary>
        public string SelectedBitrate
        {
            get => _selectedBitrate;
            set => SetProperty(ref _selectedBitrate, value);
        }
        /// <summary>
        /// Maps each device name to the output format and resolution label that device mode
        /// applies. The resolution strings match entries of AvailableResolutions exactly, so a
        /// bound selector can show them.
        /// </summary>
        private static readonly Dictionary<string, (string Format, string Resolution)> DevicePresets = new Dictionary<string, (string, string)>
    {
        { "Apple",      ("mp4",  "1920x1080 (1080p)") },
        { "Android",    ("mp4",  "1920x1080 (1080p)") },
        { "Samsung",    ("mp4",  "1920x1080 (1080p)") },
        { "Google Pixel", ("mp4","1920x1080 (1080p)") },
        { "Xiaomi",     ("mp4",  "1920x1080 (1080p)") },
        { "Sony",       ("mp4",  "1920x1080 (1080p)") },
        { "LG",         ("mp4",  "1920x1080 (1080p)") },
        { "Smart TV",   ("mp4",  "3840x2160 (4K)")    },
        { "DVD",        ("mpeg", "854x480 (480p)")    },
        { "PlayStation", ("mp4",  "1920x1080 (1080p)") },
        { "Xbox",       ("mp4",  "1920x1080 (1080p)") },
        { "YouTube",    ("mp4",  "1920x1080 (1080p)") },
    };
        /// <summary>
        /// The names match the keys of DevicePresets. A name without a preset would leave the
        /// format and resolution unchanged when selected.
        /// </summary>
        public List<string> AvailableDevices { get; } = new List<string>
{
    "Apple", "Android", "Samsung", "Google Pixel", "Xiaomi", "Sony", "LG",
    "Smart TV", "DVD", "PlayStation", "Xbox", "YouTube"
};

        private string _selectedDevice = "Apple";
        public string SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                if (SetProperty(ref _selectedDevice, value))
                {
                    // A preset is applied whenever the device changes, even when device mode is
                    // off, so choosing a device also changes SelectedFormat in video mode.
                    ApplyDevicePreset(value);
                }
            }
        }
        /// <summary>
        /// The format is set before the resolution because the SelectedFormat setter resets
        /// SelectedResolution to "Original". For "Smart TV" with "mp4" already selected, the format
        /// assignment changes nothing and the resolution becomes "3840x2160 (4K)". For "DVD", the
        /// format becomes "mpeg", the resolution resets, and then "854x480 (480p)" is set.
        /// </summary>
        private void ApplyDevicePreset(string device)
        {
            if (DevicePresets.TryGetValue(device, out var preset))
            {
                SelectedFormat = preset.Format;
                SelectedResolution = preset.Resolution;
            }
        }
        /// <summary>
        /// Turning device mode on clears the other two modes. It also hides the free format list,
        /// because ShowOutputFormats is false while this flag is set.
        /// </summary>
        public bool IsDeviceSelected
        {
            get => _isDeviceSelected;
            set
            {
                if (SetProperty(ref _isDeviceSelected, value))
                {
                    if (value)
                    {
                        // Device mode applies the shown device's preset; a later device change
                        // applies its own.
                        IsVideoSelected = false;
                        IsAudioSelected = false;
                        ApplyDevicePreset(SelectedDevice);
                        OnPropertyChanged(nameof(ShowOutputFormats));
                        OnPropertyChanged(nameof(ShowResolutionSettings));
                        OnPropertyChanged(nameof(ShowDvStandardSettings));
                        OnPropertyChanged(nameof(ShowFixedResolutionNotice));
                    }
                }
            }
        }

        /// <summary>
        /// "Original" comes first and is the value that every format change resets the selection
        /// to.
        /// </summary>
        public List<string> AvailableResolutions { get; } = new List<string>
        {
            "Original", "3840x2160 (4K)", "2560x1440 (1440p)", "1920x1080 (1080p)", "1280x720 (720p)", "854x480 (480p)"
        };

        /// <summary>
        /// This value is passed to the converter on every conversion, whether or not a 3gp-family
        /// format is chosen.
        /// </summary>
        private string _selected3gpResolution = "176x144 (QCIF)";
        public string Selected3gpResolution
        {
            get => _selected3gpResolution;
            set => SetProperty(ref _selected3gpResolution, value);
        }
        /// <summary>
        /// This value is passed to the converter on every conversion, whether or not the "dv"
        /// format is chosen.
        /// </summary>
        private string _selectedDvStandard = "NTSC";
        public string SelectedDvStandard
        {
            get => _selectedDvStandard;
            set => SetProperty(ref _selectedDvStandard, value);
        }
        private string _selectedFormat = "mp4";
        private string _selectedResolution = "Original";
        /// <summary>
        /// The output format picker is hidden in device mode, where the device preset fixes the
        /// format.
        /// </summary>
        public bool ShowOutputFormats => !IsDeviceSelected;

        // 1080p max formats 
        private static readonly HashSet<string> Max1080pFormats = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
{
    "mpeg", "mpg", "ts", "m2t", "m2ts", "mts", "tp", "vob",
    "m2v", "avi", "wmv", "asf", "wtv", "ogv", "m1v"
};
        /// <summary>
        /// False for formats listed in the case-insensitive Max1080pFormats set. For example,
        /// "mpeg" gives false and "mp4" gives true. It is raised from the SelectedFormat setter.
        /// </summary>
        public bool Is4KAllowed => !Max1080pFormats.Contains(SelectedFormat);

        /// <summary>
        /// The resolution picker is shown only in video mode, and not for "dv", "3gp" or "3g2".
        /// Those three get their own DV-standard or fixed-resolution panels below. These
        /// comparisons are case-sensitive, and the format lists are all lower case.
        /// </summary>
        public bool ShowResolutionSettings =>
    IsVideoSelected && SelectedFormat != "dv" && SelectedFormat != "3gp" && SelectedFormat != "3g2";

        public bool ShowDvStandardSettings =>
            IsVideoSelected && SelectedFormat == "dv";

        /// <summary>
        /// In video mode with "3gp" or "3g2", a fixed-resolution notice replaces the resolution
        /// picker.
        /// </summary>
        public bool ShowFixedResolutionNotice =>
            IsVideoSelected && (SelectedFormat == "3gp" || SelectedFormat == "3g2");
        /// <summary>
        /// Every real change raises the four dependent flags and sets the resolution back to
        /// "Original". Code that wants a specific resolution must therefore set it after the
        /// format, as ApplyDevicePreset does.
        /// </summary>
        public string SelectedFormat
        {
            get => _selectedFormat;
            set
            {
                if (SetProperty(ref _selectedFormat, value))
                {
                    OnPropertyChanged(nameof(Is4KAllowed));
                    OnPropertyChanged(nameof(ShowResolutionSettings));
                    OnPropertyChanged(nameof(ShowDvStandardSettings));
                    OnPropertyChanged(nameof(ShowFixedResolutionNotice));
                    SelectedResolution = "Original";
                }
            }
        }
        public string SelectedResolution
        {
            get => _selectedResolution;
            set => SetProperty(ref _selectedResolution, value);
        }
        /// <summary>
        /// This is raised once in the constructor after VideoFiles is filled. Adding to VideoFiles
        /// later does not raise it from this class.
        /// </summary>
        public bool HasVideoFiles => VideoFiles.Count > 0;
        /// <summary>
        /// No equality check is made, so every assignment raises both notifications.
        /// ReferenceFilePath is raised too because it reads through SelectedVideo.
        /// </summary>
        public PstFile SelectedVideo
        {
            get => _selectedVideo;
            set
            {
                _selectedVideo = value;
                OnPropertyChanged(nameof(SelectedVideo));
                OnPropertyChanged(nameof(ReferenceFilePath));
            }
        }
        /// <summary>
        /// The converter, probe, validator and both repair services all look for their executables
        /// in the ffmpeg folder under the application base directory.
        /// </summary>
        private readonly IVideoConverterService _videoConverter
            = new FFmpegConverterService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"));

        /// <summary>
        /// Only CreateDemoOutputAsync uses this direct path, and it checks that the file exists
        /// before launching it.
        /// </summary>
        private readonly string _ffmpegPath
            = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ffmpeg",
                "ffmpeg.exe");

        /// <summary>
        /// Used both to produce the JSON and stderr diagnostics for health rating and to read
        /// durations during repair.
        /// </summary>
        private readonly FFprobeService _ffprobe
            = new FFprobeService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"));

        /// <summary>
        /// ValidateAsync supplies the decode error count that EnsureFileAnalyzedAsync compares with
        /// its thresholds of 0 and 50.
        /// </summary>
        private readonly FFmpegValidationService _ffmpegValidator
            = new FFmpegValidationService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"));

        /// <summary>
        /// Runs the deep and standard FFmpeg stages of the repair pipeline, identified by the
        /// health string passed to it.
        /// </summary>
        private readonly VideoRepairService _videoRepair
            = new VideoRepairService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"));

        /// <summary>
        /// The first repair stage. It needs a reference video and runs only when the file has one
        /// that exists on disk.
        /// </summary>
        private readonly ReferenceRepairService _referenceRepair
            = new ReferenceRepairService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "untrunc"),  // untrunc exe in untrunc/
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg")); // ffprobe in ffmpeg/

        /// <summary>
        /// The second repair stage. It is tried only for "Major Corrupt" files when the reference
        /// stage produced nothing usable.
        /// </summary>
        private readonly RawNalRecoveryService _avccRecovery
            = new RawNalRecoveryService(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg"));

        /// <summary>
        /// Compared case-insensitively against trimmed folder display names. A matching folder is
        /// left out of the tree together with its whole subtree, and its items are not counted in
        /// the PST total.
        /// </summary>
        private  readonly HashSet<string> UnwantedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NON_IPM_SUBTREE",
            "~MAPISP",
            "Finder",
            "Views",
            "RSS Feeds",
            "Sync Issues"
        };  // end
        #region Command 
        public RelayCommand BackCommand { get; set; } = null;
        public RelayCommand NextCommand { get; set; } = null;
        public RelayCommand BrowseCommand { get; set; } = null; // select folder for save destination path
        #endregion
        #endregion

        // track which files have been charged this session
        private readonly HashSet<string> CheckedLicenseFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gives the quota id for a file, for example "C:\Videos\Clip 01.MP4" becomes "clip 01".
        /// Two files that differ only by folder or extension produce the same id. The
        /// CheckedLicenseFiles set above it is keyed by full path instead, so each path is checked
        /// at most once per view-model instance.
        /// </summary>
        private string GetLicenseItemId(PstFile video)
        {
            // stable item id for SDK: filename without extension
            return Path.GetFileNameWithoutExtension(video.Path).Trim().ToLowerInvariant();
        }
        /// <summary>
        /// The order of steps matters. The tree load fills VideoFiles and starts background
        /// analysis, which creates _cts. Then the remaining videos are added, the first video is
        /// selected and analysed, and the conversion and repair commands are created last.
        /// </summary>
        public ViewPageViewModel(List<PstFile> selectedFiles, Dictionary<string, bool> dictForFolderSelection, string destinationPath)
        {
            // The list and dictionary are stored by reference, so the caller and this view model
            // see the same instances.
            _selectedFiles = selectedFiles;
            _dictForFolderSelection = dictForFolderSelection;
            _destinationPath = destinationPath;


            // back button click 
            BackCommand = new RelayCommand(o =>
            {
                // Returns to the home page and leaves the selections and options of this page as
                // they are.
                MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
            });

            // next button click
            NextCommand = new RelayCommand(o =>
            {
                try
                {
                    // Separate PST files from video files
                    var pstFiles = _selectedFiles.Where(f => f.Kind == FileKind.Pst).ToList();

                    // Next handles only the PST compression flow. If only videos are selected, the
                    // user is pointed to the Convert button and the view stays here.
                    if (pstFiles.Count == 0)
                    {
                        MessageBox.Show("No PST files selected for compression. Use the Convert button above for video files.");
                        return;
                    }

                    // An empty path and a path that no longer exists get different messages, for
                    // example a destination on a disconnected drive. Both stop navigation.
                    if (string.IsNullOrWhiteSpace(DestinationPath) || !System.IO.Directory.Exists(DestinationPath))
                    {
                        if (!string.IsNullOrWhiteSpace(DestinationPath))
                        {
                           
                            MessageBox.Show( "Destination path is not available. Please connect the drive or select a valid path.",CToolDetails.ToolName,MessageBoxButton.OK,MessageBoxImage.Information);
                        }
                        else
                        {
                            MessageBox.Show( "Please select destination path.",CToolDetails.ToolName,MessageBoxButton.OK,MessageBoxImage.Information);
                        }

                        return;
                    }

                    // Continue with compress flow for selected PST files only
                    MainViewModel.Instance.SummaryPage = new SummaryViewModel(
     pstFiles, Nodes, this._destinationPath,
     IsRemoveAttachments,
     IsRemoveAndSaveAttachments,
     IsCompressAttachments,
     IsRemoveAndCompressAttachments,
     EmptyDeletedItemsFolder,
     EmptyJunkItemsFolder);
                    // The summary page is built just above from the PST subset, the whole Nodes
                    // collection (including the video root node), the destination and the six
                    // option flags. The bool flags are copied at click time, so toggling them
                    // afterwards does not affect that summary.
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.SummaryPage;
                }
                catch (Exception ex)
                {
                    // The exception message is logged and shown, and the view stays on this page.
                    CLogger.GetObject().WriteLog(ex.Message);
                    MessageBox.Show("An unexpected error occurred: " + ex.Message);
                }
            });

            // browse button click
            BrowseCommand = new RelayCommand(o =>
            {
                try
                {
                    // The dialog opens at the current destination if it exists, and on the Desktop
                    // otherwise.
                    var dialog = new OpenFolderDialog
                    {
                        Title = "Select Destination Folder",
                        InitialDirectory = System.IO.Directory.Exists(DestinationPath)
                            ? DestinationPath
                            : Environment.GetFolderPath(Environment.SpecialFolder.Desktop)
                    };
                    if (dialog.ShowDialog() == true)
                    {
                        var selectedFolder = dialog.FolderName;

                        // Folders inside or equal to the Windows or system directory are refused.
                        // The previous destination is kept.
                        if (IsInvalidDestinationPath(selectedFolder))
                        {
                            MessageBox.Show(
                                "Invalid destination path. Please select another folder.",
                                "Invalid Path",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

                            return;
                        }

                        // Assigning through the property raises the change notification that a
                        // bound text box needs.
                        DestinationPath = selectedFolder;
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            });
            // This must run before the loop below. The tree load already adds the videos that
            // exist on disk, and the loop then adds only entries it does not yet contain,
            // including files that are missing on disk.
            LoadSelectedFilesInTreeView();
            // track video files
            foreach (var vFile in _selectedFiles.Where(f => f.Kind == FileKind.Video))
            {
                // Contains uses PstFile's own equality, not the case-insensitive path comparison
                // that the tree load uses.
                if (!VideoFiles.Contains(vFile))
                    VideoFiles.Add(vFile);
            }

            // Null when there are no video files. The repair-tab bindings then read null through
            // ReferenceFilePath.
            SelectedVideo = VideoFiles.FirstOrDefault();
            // The lambda finds "mp4" in VideoFormats, so this selects "mp4" and also resets the
            // resolution to "Original".
            SelectedFormat = VideoFormats.FirstOrDefault(v => v.Equals("mp4"));
            OnPropertyChanged(nameof(HasVideoFiles));

            // Fire-and-forget analysis of the first video. When the tree load found videos, the
            // background pass has already created _cts before its first await, so this call shares
            // that token and is cancelled with it.
            _ = AnalyzeVideoAsync();
            // The can-execute check only tests that VideoFiles is non-empty. Whether any node is
            // checked is tested inside ConvertVideosAsync.
            ConvertCommand = new RelayCommand(o => { _ = ConvertVideosAsync(); }, o => VideoFiles.Any());
            // After confirmation, whatever _cts currently refers to is cancelled: the running
            // conversion, repair or background analysis.
            CancelCommand = new RelayCommand(o =>
            {
                var confirmResult = MessageBox.Show(
                    "Do you want to cancel video conversion?",
                    "Confirm Cancel",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmResult == MessageBoxResult.Yes)
                {
                    _cts?.Cancel();
                }
            });

            // Stores a reference video on the selected file, or on the first file if none is
            // selected. RepairVideosAsync reads it from each PstFile later.
            BrowseReferenceCommand = new RelayCommand(o =>
            {
                try
                {
                    var video = SelectedVideo ?? VideoFiles.FirstOrDefault();

                    if (video == null)
                    {
                        MessageBox.Show("Please select a video file in the tree first.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    var dlg = new OpenFileDialog
                    {
                        Title = "Select a healthy reference video (same device/settings if possible)",
                        Filter = "Supported Files|*.mp4;*.mkv;*.avi;*.swf;*.mov;*.wmv;*.flv;*.webm;*.mpeg;*.mpg;*.ts;*.tp;*.m2ts;*.m2t;*.mts;*.vob;*.ogv;*.m2v;*.m1v;*.dv;*.drc;*.f4v;*.m4v;*.wtv;*.3gp;*.3g2;*.asf;|All Files (*.*)|*.*"
                    };
                    if (dlg.ShowDialog() == true)
                    {
                        // The path is kept on the PstFile itself, so every video keeps its own
                        // reference across selection changes.
                        video.ReferenceFilePath = dlg.FileName;
                        OnPropertyChanged(nameof(SelectedVideo));
                        // Setting false and then true forces a change notification on IsSelected,
                        // so observers of that property react even if the file was already
                        // selected.
                        video.IsSelected = false;
                        video.IsSelected = true;
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            }, o => VideoFiles.Any());

            // Repair runs fire-and-forget. RepairVideosAsync catches and logs its own failures, so
            // none escape to the command.
            RepairCommand = new RelayCommand(o =>
            {
                _ = RepairVideosAsync();
            }, o => VideoFiles.Any());
        }
        /// <summary>
        /// When no destination is given, the Desktop becomes _destinationPath. The Next command
        /// later checks it with Directory.Exists like any other path.
        /// </summary>
        public ViewPageViewModel(List<PstFile> selectedFiles, Dictionary<string, bool> dictForFolderSelection)
            : this(selectedFiles, dictForFolderSelection, Environment.GetFolderPath(Environment.SpecialFolder.Desktop))
        {
            // delegate to the main constructor, defaulting to Desktop
        }

        #region Video Properties
        /// <summary>
        /// Rebuilds Nodes from _selectedFiles. Video files go under one root node, each PST gets a
        /// node holding its folder tree, and background health analysis of the videos starts at the
        /// end.
        /// </summary>
        private void LoadSelectedFilesInTreeView()
        {
            try
            {
                // Clearing first keeps a repeated call from duplicating top nodes.
                Nodes.Clear();

                // Create Root node
                var rootNode = new SourceNode()
                {
                    Name = "Root",
                    IsSelected = true,
                    ShowCount = false,
                    IconPath = "/assets/root.png",
                    IsExpanded = true

                };

                // Only include video files in the tree
                foreach (var file in _selectedFiles.Where(f => f.Kind == FileKind.Video))
                {
                    // Files missing on disk get no node and are not added to VideoFiles here.
                    if (!File.Exists(file.Path))
                        continue;

                    // Compared case-insensitively by path, so the same file selected twice with
                    // different casing appears once in VideoFiles.
                    if (!VideoFiles.Any(v => string.Equals(v.Path, file.Path, StringComparison.OrdinalIgnoreCase)))
                    {
                        VideoFiles.Add(file);
                    }

                    SourceNode child = new SourceNode()
                    {
                        Name = file.FileName,
                        Path = file.Path,
                        IsSelected = true,
                        IconPath = "/assets/Video 1.png",
                        IsExpanded = false
                    };

                    rootNode.Children.Add(child);
                }

                // The root is added even when there are no video children, so Nodes always starts
                // with it.
                Nodes.Add(rootNode);

                // Each PST gets a node of its own, with its folders below it for the compress page.
                foreach (var pst in _selectedFiles.Where(f => f.Kind == FileKind.Pst && File.Exists(f.Path)))
                {
                    // Each PST has its own try block, so one unreadable store is logged and
                    // skipped while the others still load.
                    try
                    {
                        // The store is disposed when this block ends. Counts and display names are
                        // read inside it. The FolderInfo objects kept on the nodes come from this
                        // store.
                        using (var storage = PersonalStorage.FromFile(pst.Path))
                        {
                            // ItemCount is the recursive total from GetFolderTotalItemCount.
                            // Passing null as the folder name selects the root icon.
                            var pstNode = new SourceNode()
                            {
                                Name = pst.FileName,
                                Path = pst.Path,
                                ItemCount = GetFolderTotalItemCount(storage.RootFolder),
                                IconPath = GetFolderIconPath(null)
                            };
                            // The PST path starts each folder's FolderPath, for example
                            // "C:\Mail\a.pst\Inbox".
                            AddPstFolderNodes(pstNode, storage.RootFolder, pst.Path);
                            Nodes.Add(pstNode);
                        }
                    }
                    catch (Exception ex)
                    {
                        CLogger.GetObject().WriteLog($"{pst.FileName}: unable to read folders: {ex.Message}");
                    }
                }
                // Not awaited. The constructor continues while analysis runs, and results arrive
                // through UpdateNodeHealth.
                AnalyzeAllNodesInBackgroundAsync();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }
        /// <summary>
        /// Builds the folder tree depth-first. Each node's children are added before the node is
        /// attached to its parent. FolderPath grows with a backslash per level, for example
        /// "a.pst\Inbox" then "a.pst\Inbox\Projects". Unwanted folders are skipped together with
        /// their whole subtree.
        /// </summary>
        private void AddPstFolderNodes(SourceNode parent, FolderInfo folder, string folderPath)
        {
            foreach (var subFolder in GetSafeSubFolders(folder))
            {
                if (IsUnwantedFolder(subFolder.DisplayName))
                    continue;

                var node = new SourceNode()
                {
                    Name = subFolder.DisplayName,
                    FolderInfo = subFolder,
                    FolderPath = folderPath + "\\" + subFolder.DisplayName,
                    ItemCount = subFolder.ContentCount,
                    IconPath = GetFolderIconPath(subFolder.DisplayName)
                };
                // The recursion ends at folders that GetSafeSubFolders reports as having no
                // subfolders, or whose subfolders cannot be read.
                AddPstFolderNodes(node, subFolder, node.FolderPath);
                parent.Children.Add(node);
            }
        }
        /// <summary>
        /// The first substring that matches wins, so the order of the checks decides the icon.
        /// "Deleted Items" gives the delete icon. "Junk Email" matches "junk" before "mail" and
        /// gets the folder icon. "Sent Mail" matches "sent" before "mail". A blank name or a name
        /// with no match gets the root icon.
        /// </summary>
        private string GetFolderIconPath(string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return "/Assets/root.png";

                string lower = folderName.Trim().ToLower();

                if (lower.Contains("deleted")) return "/Assets/delete.png";
                if (lower.Contains("junk")) return "/Assets/folder.png";
                if (lower.Contains("inbox")) return "/Assets/inbox.png";
                if (lower.Contains("sent")) return "/Assets/sent.png";
                if (lower.Contains("calendar")) return "/Assets/calendar.png";
                if (lower.Contains("contact")) return "/Assets/contacts.png";
                if (lower.Contains("task")) return "/Assets/task.png";
                if (lower.Contains("mail")) return "/Assets/mail.png";
                if (lower.Contains("note")) return "/Assets/notes.png";

                return "/Assets/root.png";
            }
            catch (Exception oEx)
            {
                CLogger.GetObject().WriteLog(oEx.Message);
                return "/Assets/root.png";
            }
        }

        /// <summary>
        /// Blank or whitespace names count as unwanted, so nameless folders are hidden. Other names
        /// are trimmed and then looked up case-insensitively.
        /// </summary>
        private bool IsUnwantedFolder(string folderName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderName))
                    return true;

                return UnwantedFolders.Contains(folderName.Trim());
            }
            catch (Exception oEx)
            {
                CLogger.GetObject().WriteLog(oEx.Message);
                return false;
            }
        }
        /// <summary>
        /// Adds a folder's own ContentCount to the recursive totals of its wanted subfolders. For
        /// example, a root with 0 items, Inbox with 10 and a child of 5, and "Sync Issues" with 3
        /// gives 15. If a count cannot be read, that folder adds 0, but its subfolders are still
        /// visited.
        /// </summary>
        private int GetFolderTotalItemCount(FolderInfo folder)
        {
            if (folder == null) return 0;

            int total = 0;

            try
            {
                total = folder.ContentCount;
            }
            catch (Exception e)
            {
                CLogger.GetObject().WriteLog("Unable to read count: " + e.Message);
            }

            foreach (var subFolder in GetSafeSubFolders(folder))
            {
                if (IsUnwantedFolder(subFolder.DisplayName))
                    continue;

                total += GetFolderTotalItemCount(subFolder);
            }

            return total;
        }
        /// <summary>
        /// Marks a folder and every descendant with the same checked state. A child's key uses the
        /// FolderInfo display name when present and the node name otherwise. For example, with
        /// "a.pst\Inbox" and a child "Projects", the key "a.pst\Inbox\Projects" is set. A child
        /// with a blank name is skipped together with its subtree.
        /// </summary>
        private void UpdateChildSelectionInDictionary(SourceNode node, bool isSelected, string currentFolderPath)
        {
            try
            {
                if (node == null) return;

                // The current path is written before the descendants, so even a folder without
                // children gets an entry.
                _dictForFolderSelection[currentFolderPath] = isSelected;

                foreach (var childNode in node.Children)
                {
                    if (childNode == null)
                        continue;

                    // Falling back to Name lets nodes without FolderInfo, such as file nodes,
                    // still produce a key.
                    string childName = childNode.FolderInfo?.DisplayName ?? childNode.Name;

                    if (string.IsNullOrWhiteSpace(childName))
                        continue;

                    string childPath = currentFolderPath + "\\" + childName;
                    _dictForFolderSelection[childPath] = isSelected;
                    UpdateChildSelectionInDictionary(childNode, isSelected, childPath);
                }
            }
            catch (Exception oEx)
            {
                CLogger.GetObject().WriteLog(oEx.Message);
            }
        }
        #endregion

        #region Empty Options  

        /// <summary>
        /// The four attachment options are independent bools, and nothing here keeps them
        /// exclusive. Removing attachments is on by default. All six flags are read only when Next
        /// builds the summary page.
        /// </summary>
        private bool _isRemoveAttachments = true;
        public bool IsRemoveAttachments
        {
            get => _isRemoveAttachments;
            set => SetProperty(ref _isRemoveAttachments, value);
        }

        private bool _isRemoveAndSaveAttachments;

        public bool IsRemoveAndSaveAttachments
        {
            get => _isRemoveAndSaveAttachments;
            set => SetProperty(ref _isRemoveAndSaveAttachments, value);
        }

        private bool _isCompressAttachments;

        public bool IsCompressAttachments
        {
            get => _isCompressAttachments;
            set => SetProperty(ref _isCompressAttachments, value);
        }

        private bool _isRemoveAndCompressAttachments;
        public bool IsRemoveAndCompressAttachments
        {
            get => _isRemoveAndCompressAttachments;
            set => SetProperty(ref _isRemoveAndCompressAttachments, value);
        }

        private bool _emptyDeletedItemsFolder;
        public bool EmptyDeletedItemsFolder
        {
            get => _emptyDeletedItemsFolder;
            set => SetProperty(ref _emptyDeletedItemsFolder, value);
        }

        private bool _emptyJunkItemsFolder;
        public bool EmptyJunkItemsFolder
        {
            get => _emptyJunkItemsFolder;
            set => SetProperty(ref _emptyJunkItemsFolder, value);
        }


        /// <summary>
        /// Normalises both sides to a full path in lower case without a trailing separator, then
        /// tests for equality or for a prefix followed by a separator. "C:\Windows\Temp" becomes
        /// "c:\windows\temp", which starts with "c:\windows\", so it is refused. "C:\WindowsBackup"
        /// does not match the prefix and is accepted.
        /// </summary>
        private bool IsInvalidDestinationPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;

            // GetFullPath can throw on malformed input. The browse command's catch block handles
            // that by logging it.
            string fullPath = Path.GetFullPath(path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();

            string windowsFolder = Environment
                .GetFolderPath(Environment.SpecialFolder.Windows)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();

            string systemFolder = Environment.SystemDirectory
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                .ToLowerInvariant();

            // Adding the separator to the prefix test keeps sibling folders whose names merely
            // start the same way from being refused.
            return fullPath == windowsFolder ||
                   fullPath.StartsWith(windowsFolder + Path.DirectorySeparatorChar) ||
                   fullPath == systemFolder ||
                   fullPath.StartsWith(systemFolder + Path.DirectorySeparatorChar);
        }
        /// <summary>
        /// A lazy iterator, so none of these checks run until the caller enumerates it. Each
        /// failure ends the sequence quietly, and a failure to list subfolders is logged with the
        /// folder's entry id.
        /// </summary>
        private IEnumerable<FolderInfo> GetSafeSubFolders(FolderInfo folder)
        {
            if (folder == null)
                yield break;

            try
            {
                // Reading HasSubFolders can itself throw on a damaged folder. That is treated the
                // same as having no subfolders.
                if (!folder.HasSubFolders)
                    yield break;
            }
            catch
            {
                yield break;
            }

            FolderInfoCollection subFolders;

            try
            {
                subFolders = folder.GetSubFolders();
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(
                    $"Failed folder: {folder.DisplayName} | EntryId: {folder.EntryIdString} | {ex}");

                yield break;
            }

            if (subFolders == null)
                yield break;

            // The yielding loop sits outside any try block because C# does not allow yield return
            // inside a try that has a catch. An exception while enumerating subFolders therefore
            // reaches the caller, whose own try block logs it.
            foreach (FolderInfo subFolder in subFolders)
            {
                if (subFolder != null)
                    yield return subFolder;
            }
        }
        #endregion

        /// <summary>
        /// Cancels the current token and then ends every running process named ffmpeg or ffprobe,
        /// together with its child processes. Errors from processes that have already exited or
        /// cannot be opened are ignored.
        /// </summary>
        public void CancelConversion()
        {
            _cts?.Cancel();

            try
            {
                // Kill FFmpeg
                foreach (var process in Process.GetProcessesByName("ffmpeg"))
                {
                    try
                    {
                        // Passing true kills the whole process tree, not just the top process.
                        process.Kill(true);
                    }
                    catch
                    {
                    }
                }

                // Kill FFprobe
                foreach (var process in Process.GetProcessesByName("ffprobe"))
                {
                    try
                    {
                        process.Kill(true);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the path unchanged if it is free. Otherwise it appends " (n)" with n starting at
        /// 1. If "out.mp4" and "out (1).mp4" both exist, the result is "out (2).mp4".
        /// </summary>
        internal static string GetUniqueOutputPath(string outputPath)
        {
            if (!File.Exists(outputPath))
                return outputPath;

            string directory = Path.GetDirectoryName(outputPath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(outputPath);
            string extension = Path.GetExtension(outputPath);

            // The counter keeps the original extension and folder, so only the base name changes.
            int fileCounter = 1;

            while (true)
            {
                string newFilePath = Path.Combine(
                    directory,
                    $"{fileNameWithoutExtension} ({fileCounter}){extension}");

                if (!File.Exists(newFilePath))
                    return newFilePath;

                fileCounter++;
            }
        }
        //Video Convert Tab

        private async Task ConvertVideosAsync()
        {
            // Converts each checked video in VideoFiles order into the selected format. Each file
            // is written to the destination, or to the Desktop if none is set, under a unique
            // name. Every file appears on the result page as it starts and is marked Success,
            // Failed or Aborted by User. A summary is shown only when no cancellation occurred.
            try
            {
                bool isCancelled = false;
                // A fresh token source replaces the current one, so the cancel command now stops
                // this conversion. The previous instance is not cancelled here, and a background
                // analysis that already holds its token keeps running.
                _cts = new CancellationTokenSource();
                if (VideoFiles.Count == 0)
                {
                    MessageBox.Show("No video files selected.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(SelectedFormat))
                {
                    MessageBox.Show(
                        "Please select an output format.",
                        "Solrevo Video Converter",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // Demo detection
                bool isDemo = IsDemoVersion();
                // The demo notice is shown once per run. Choosing Cancel ends the run before the
                // page changes. isDemo is later passed to the converter for each file.
                if (isDemo)
                {
                    // show warning only once, not per file
                    var result = MessageBox.Show(
                        "Due to limitation of the demo version, output file will run for 30 seconds only.\n\nTo remove these limitations please buy the Professional Version.",
                        "Solrevo Video Converter",
                        MessageBoxButton.OKCancel,
                        MessageBoxImage.Information);

                    if (result != MessageBoxResult.OK)
                        return;
                }

                // Switch to result page immediately
                var resultViewModel = new VideoResultViewModel(new List<ConversionResult>());
                // The result page is shown before the checked files are matched, and each
                // ConversionResult is added to its Results as that file starts, so progress
                // appears live.
                MainViewModel.Instance.CurrentView = resultViewModel;

                // Only the direct children of the top nodes are consulted, and paths are compared
                // case-insensitively. A video is converted only if its node under the root is
                // checked.
                var checkedPaths = Nodes
                    .SelectMany(root => root.Children)
                    .Where(node => node.IsSelected)
                    .Select(node => node.Path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (checkedPaths.Count == 0)
                {
                    MessageBox.Show("No files selected for conversion. Please check at least one file.");
                    return;
                }

                // The loop walks VideoFiles, not the tree, so conversion order follows the order
                // in which files were added.
                foreach (var video in VideoFiles)
                {
                    if (video == null || string.IsNullOrWhiteSpace(video.Path))
                        continue;
                    if (!checkedPaths.Contains(video.Path))
                    {
                        continue;
                    }

                    // For "clip.mov" the source format shows as "MOV". A file without an extension
                    // yields an empty string here, not "UNKNOWN".
                    var sourceExtension = Path.GetExtension(video.Path)?.TrimStart('.') ?? "UNKNOWN";
                    var videoName = video.FileName ?? "UnknownVideo";
                    // The source base name is combined with the new extension, so "holiday.avi"
                    // with "mkv" selected becomes "holiday.mkv".
                    var outFileName = Path.GetFileNameWithoutExtension(videoName) + "." + (SelectedFormat ?? "mp4");
                    var outFullPath = string.IsNullOrWhiteSpace(DestinationPath)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), outFileName)
                        : Path.Combine(DestinationPath, outFileName);

                    // Existing files are never overwritten. A name clash produces "holiday
                    // (1).mkv" and so on.
                    outFullPath = GetUniqueOutputPath(outFullPath);
                    bool replaceAfterConversion = false;
                    string actualOutputPath = outFullPath;

                    var result = new ConversionResult
                    {
                        FileName = videoName,
                        FilePath = video.Path,
                        Status = "Processing",
                        Progress = 0,
                        SourcePath = video.Path,
                        DestinationPath = actualOutputPath,
                        SourceFormat = sourceExtension.ToUpperInvariant(),
                        TargetFormat = SelectedFormat.ToUpperInvariant()
                    };

                    // Show file in result list immediately
                    resultViewModel.Results.Add(result);

                    // Progress bar update for this file
                    var progress = new Progress<int>(value =>
                    {
                        // Progress<int> posts to the synchronization context captured when it was
                        // created, here the UI thread, so the bound progress bar is updated there.
                        result.Progress = value;
                    });

                    // In audio mode, a file with no audio stream is marked Failed and skipped. If
                    // probing itself throws, the error is logged and the conversion is still
                    // attempted.
                    if (IsAudioSelected)
                    {
                        try
                        {
                            var mediaInfo = await FFmpeg.GetMediaInfo(video.Path);
                            if (!mediaInfo.AudioStreams.Any())
                            {
                                result.Status = "Failed";
                                result.Progress = 0;

                                CLogger.GetObject().WriteLog(
                                    $"{videoName}: No audio track found, cannot extract audio.");

                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            CLogger.GetObject().WriteLog(
                                $"{videoName}: Failed to inspect media info: {ex.Message}");
                        }
                    }

                    try
                    {
                        // SelectedFormat is not passed directly. It travels only as the extension
                        // of actualOutputPath, and the remaining options, isDemo and the token are
                        // handed over as they stand.
                        await _videoConverter.ConvertAsync(
                            video.Path,
                            actualOutputPath,
                            SelectedResolution,
                            SelectedBitrate,
                            SelectedDvStandard,
                            isDemo,
                            Selected3gpResolution,
                            progress,
                            _cts.Token);

                        if (replaceAfterConversion)
                        {
                            File.Delete(outFullPath);
                            File.Move(actualOutputPath, outFullPath);
                        }

                        result.Status = "Success";
                        result.Progress = 100;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation stops the whole loop. Later files never appear in the
                        // results, and the completion summary is skipped.
                        result.Status = "Aborted by User";
                        result.Progress = 0;
                        isCancelled = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (replaceAfterConversion && File.Exists(actualOutputPath))
                        {
                            File.Delete(actualOutputPath);
                        }
                        CLogger.GetObject().WriteLog($"Conversion failed for {videoName}: {ex}");
                        result.Status = "Failed";
                        result.Progress = 0;
                    }
                }

                // Counts come from the statuses on the result page. With 3 results, 2 Success and
                // 1 Failed, the message reports issues and uses the warning icon.
                if (!isCancelled)
                {
                    var successCount = resultViewModel.Results.Count(r => r.Status == "Success");
                    var failedCount = resultViewModel.Results.Count(r => r.Status == "Failed");
                    var totalCount = resultViewModel.Results.Count;

                    string message;

                    // Only "Success" and "Failed" are counted. A file still marked "Processing"
                    // would count in the total but in neither group.
                    if (failedCount == 0)
                        message = $"Conversion completed successfully. {successCount} of {totalCount} file(s) converted.";
                    else
                        message = $"Conversion completed with issues. {successCount} succeeded, {failedCount} failed out of {totalCount}.";

                    MessageBox.Show(
                        message,
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        failedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    resultViewModel.SwitchToCloseMode();
                }
            }
            catch (Exception ex)
            {
                // The outer catch shows the message without logging it.
                MessageBox.Show("An unexpected error occurred: " + ex.Message);
            }
        }

        // Video Repair Tab  
        #region Video Repair Properties

        private string _videoContainer = "-";
        /// <summary>
        /// These back the repair-tab details of the analysed video. They start as "-", and health
        /// starts as the analysing text until AnalyzeVideoAsync sets a real value.
        /// </summary>
        private string _videoCodec = "-";
        private string _audioCodec = "-";
        private string _resolution = "-";
        private string _duration = "-";
        private string _frameRate = "-";
        private string _videoHealth = "Analyzing......";
        private string _detectedIssue = "-";
        public RelayCommand BrowseReferenceCommand { get; set; } = null;
        public RelayCommand RepairCommand { get; set; } = null;

        /// <summary>
        /// The setter does no equality check, so every assignment raises the notification.
        /// </summary>
        public string DestinationPath
        {
            get => _destinationPath;
            set
            {
                _destinationPath = value;
                OnPropertyChanged(nameof(DestinationPath));
            }
        }
        public string VideoContainer
        {
            get => _videoContainer;
            set => SetProperty(ref _videoContainer, value);
        }

        public string VideoCodec
        {
            get => _videoCodec;
            set => SetProperty(ref _videoCodec, value);
        }

        public string AudioCodec
        {
            get => _audioCodec;
            set => SetProperty(ref _audioCodec, value);
        }

        public string Resolution
        {
            get => _resolution;
            set => SetProperty(ref _resolution, value);
        }

        public string Duration
        {
            get => _duration;
            set => SetProperty(ref _duration, value);
        }

        public string FrameRate
        {
            get => _frameRate;
            set => SetProperty(ref _frameRate, value);
        }

        /// <summary>
        /// A real change raises every dependent flag, clears both repair modes and then picks a
        /// default. "Healthy" selects quick repair, and either corrupt rating selects reference
        /// repair. Any other text, such as the initial analysing value, leaves both modes off.
        /// </summary>
        public string VideoHealth
        {
            get => _videoHealth;
            set
            {
                if (SetProperty(ref _videoHealth, value))
                {
                    OnPropertyChanged(nameof(HealthBrush));
                    OnPropertyChanged(nameof(ShowRepairOptions));
                    OnPropertyChanged(nameof(IsQuickRepairEnabled));
                    OnPropertyChanged(nameof(IsReferenceRepairRequired));

                    // Clearing both first makes the default independent of what the user had
                    // chosen for the previous video.
                    IsQuickRepair = false;
                    IsReferenceRepair = false;

                    if (value == "Healthy")
                    {
                        // Always default to Quick
                        IsQuickRepair = true;
                    }
                    else if (value == "Minor Corrupt" || value == "Major Corrupt")
                    {
                        //user can select quick or ref
                        IsReferenceRepair = true;

                    }
                    // Raised last because it depends on both IsReferenceRepair and
                    // IsReferenceRepairRequired, which have just been set.
                    OnPropertyChanged(nameof(ShowReferenceFileBox));
                }
            }
        }

        public string DetectedIssue
        {
            get => _detectedIssue;
            set => SetProperty(ref _detectedIssue, value);
        }

        private bool _isAnalyzing;

        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set => SetProperty(ref _isAnalyzing, value);
        }

        /// <summary>
        /// Re-evaluated whenever the VideoHealth setter raises it. Unknown or intermediate text
        /// shows grey.
        /// </summary>
        public Brush HealthBrush => VideoHealth switch
        {
            "Healthy" => Brushes.Green,
            "Minor Corrupt" => Brushes.Orange,
            "Major Corrupt" => Brushes.Red,
            _ => Brushes.Gray
        };
        #endregion

        /// <summary>
        /// Matched as substrings against the lower-cased ffprobe stderr in EnsureFileAnalyzedAsync.
        /// A single hit rates the file "Major Corrupt", whatever the decode result.
        /// </summary>
        private static readonly string[] MajorErrorKeywords = new string[]
{
    "invalid data found",
    "moov atom not found",
    "could not find codec parameters",
    "invalid nal unit size",
    "header missing"
};

        private static readonly string[] MinorWarningKeywords = new string[]
        {
    "estimating duration from bitrate",
    "non-monotonic",
    "timestamp",
    "corrupt",
    "packet corrupt",
    "end of file"
        };

        /// <summary>
        /// Public entry for a node selection. The analysis runs fire-and-forget and updates the
        /// repair-tab properties when it finishes.
        /// </summary>
        public void SelectNodeForAnalysis(string filePath)
        {
            _ = AnalyzeVideoAsync(filePath);
        }

        /// <summary>
        /// With a path, the matching video is found case-insensitively, and an unknown path does
        /// nothing. Without a path, the first video is used. The health rating is ensured first,
        /// and then the file is probed again to fill the display properties and derive
        /// DetectedIssue from the health, the codecs, the format and the extension.
        /// </summary>
        private async Task AnalyzeVideoAsync(string filePath = null)
        {
            PstFile file;
            if (filePath != null)
            {
                file = VideoFiles.FirstOrDefault(v => string.Equals(v.Path, filePath, StringComparison.OrdinalIgnoreCase));

                if (file == null)
                    return;
            }
            else
            {
                if (VideoFiles.Count == 0)
                    return;

                file = VideoFiles.First();
            }

            // Cleared in the finally block, so the busy indicator goes away on success,
            // cancellation or error.
            IsAnalyzing = true;

            try
            {
                // The token is read from _cts at call time. If _cts is replaced later, this
                // analysis keeps the old token.
                await EnsureFileAnalyzedAsync(file, _cts?.Token ?? CancellationToken.None);

                var probeResult = await _ffprobe.AnalyzeWithDiagnosticsAsync(file.Path, _cts?.Token ?? CancellationToken.None);
                JsonDocument json = probeResult.Json;
                string stderr = probeResult.StdErr ?? string.Empty;

                bool hasFormat = json.RootElement.TryGetProperty("format", out JsonElement format);
                bool hasStreams = json.RootElement.TryGetProperty("streams", out JsonElement streams);

                // The container label comes from the extension, not the probe. ".mkv" shows "MKV"
                // even if the contents differ.
                VideoContainer = Path.GetExtension(file.Path).TrimStart('.').ToUpper();

                double seconds = 0;

                // Parsed with the invariant culture so a decimal point works under every locale.
                // "125.48" becomes "00:02:05".
                if (hasFormat &&
                    format.TryGetProperty("duration", out JsonElement durationProp) &&
                    double.TryParse(durationProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out seconds))
                {
                    Duration = TimeSpan.FromSeconds(seconds).ToString(@"hh\:mm\:ss");
                }
                else
                {
                    Duration = "-";
                }

                // Resetting the codecs to null lets the loop below keep only the first video and
                // audio stream it meets. A file with neither shows empty codec fields.
                VideoCodec = null;
                AudioCodec = null;
                Resolution = "-";
                FrameRate = "-";

                if (hasStreams)
                {
                    foreach (var stream in streams.EnumerateArray())
                    {
                        if (!stream.TryGetProperty("codec_type", out JsonElement codecTypeProp))
                            continue;

                        string codecType = codecTypeProp.GetString();

                        // The first video stream supplies the codec, the resolution and the frame
                        // rate. Later video streams are ignored.
                        if (codecType == "video" && VideoCodec == null)
                        {
                            VideoCodec = stream.TryGetProperty("codec_name", out JsonElement vCodec)
                                ? vCodec.GetString()
                                : null;

                            if (stream.TryGetProperty("width", out JsonElement w) &&
                                stream.TryGetProperty("height", out JsonElement h))
                            {
                                // Displayed as "1920 x 1080", with spaces. This is a separate
                                // format from the resolution preset labels.
                                Resolution = $"{w.GetInt32()} x {h.GetInt32()}";
                            }

                            // avg_frame_rate is shown as ffprobe's raw fraction, for example
                            // "30000/1001". It is not converted to a decimal.
                            FrameRate = stream.TryGetProperty("avg_frame_rate", out JsonElement fr)
                                ? fr.GetString()
                                : "-";
                        }

                        if (codecType == "audio" && AudioCodec == null)
                        {
                            AudioCodec = stream.TryGetProperty("codec_name", out JsonElement aCodec)
                                ? aCodec.GetString()
                                : null;
                        }
                    }
                }

                // Assigning the health drives HealthBrush, the repair options and the default
                // repair mode through the VideoHealth setter.
                VideoHealth = file.Health;

                // Raw elementary streams have no container, so a missing "format" section is not
                // blamed on a broken header for these extensions.
                bool isRawStream = string.Equals(Path.GetExtension(file.Path), ".m2v", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(Path.GetExtension(file.Path), ".h264", StringComparison.OrdinalIgnoreCase);

                // For "Major Corrupt", a missing video codec wins. Otherwise a missing format on a
                // non-raw file is reported as a header problem, and anything else as unreadable
                // metadata. For example, an mp4 with an h264 stream and a format section but more
                // than 50 decode errors shows "Unreadable Metadata (Duration/Format)".
                if (file.Health == "Major Corrupt")
                {
                    if (string.IsNullOrEmpty(VideoCodec))
                        DetectedIssue = "Video Stream Missing";
                    else if (!hasFormat && !isRawStream)
                        DetectedIssue = "Corrupted Container/Header";
                    else
                        DetectedIssue = "Unreadable Metadata (Duration/Format)";

                    CLogger.GetObject().WriteLog($"{file.FileName}: Major corruption detected.");
                }
                else if (file.Health == "Minor Corrupt")
                {
                    // A raw .m2v or .h264 without a format section, rated minor because of decode
                    // errors, is reported as a raw bitstream. Every other minor case is reported
                    // as timestamp or frame warnings.
                    DetectedIssue = (isRawStream && !hasFormat) ? "Raw Video Bitstream (Container Missing)" : "Timestamp / Frame Decoding Warnings";
                    CLogger.GetObject().WriteLog($"{file.FileName}: Minor corruption detected.");
                }
                else
                {
                    // A healthy file with no audio stream still counts as healthy, and the label
                    // only notes the missing track.
                    DetectedIssue = string.IsNullOrEmpty(AudioCodec)
                        ? "No Issues Found (No Audio Track)"
                        : "No Issues Found";
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation only a log entry is written. Fields updated before the cancel
                // keep their new values.
                CLogger.GetObject().WriteLog($"{file?.FileName}: Analysis was cancelled.");
            }
            catch (Exception ex)
            {
                // Any other failure, such as a JSON read error, marks the file "Major Corrupt" on
                // both the PstFile and the display. This overrides a rating
                // EnsureFileAnalyzedAsync may already have stored.
                CLogger.GetObject().WriteLog($"{file?.FileName}: ffprobe/validator failed to run: {ex.Message}");

                if (file != null)
                {
                    file.Health = "Major Corrupt";
                    VideoHealth = "Major Corrupt";
                }

                DetectedIssue = "Unable to Analyze File";
            }
            finally
            {
                IsAnalyzing = false;
            }
        }
        /// <summary>
        /// Rates a file once and stores the result in file.Health. Null, empty and "Unknown" count
        /// as not yet rated. A stored rating skips both external tools but still refreshes the node
        /// badge.
        /// </summary>
        private async Task EnsureFileAnalyzedAsync(PstFile file, CancellationToken cancellationToken)
        {
            // If already analyzed and health is known, no need to re-run
            if (!string.IsNullOrEmpty(file.Health) && file.Health != "Unknown")
            {
                UpdateNodeHealth(file.Path, file.Health);
                return;
            }

            try
            {
                var probeResult = await _ffprobe.AnalyzeWithDiagnosticsAsync(file.Path, cancellationToken);
                // Checked right after the probe, so a cancel requested during probing stops the
                // work before the longer decode validation starts.
                cancellationToken.ThrowIfCancellationRequested();

                // Lower-cased because every entry of MajorErrorKeywords is lower case.
                string stderr = probeResult.StdErr?.ToLowerInvariant() ?? string.Empty;
                var root = probeResult.Json.RootElement;

                bool hasFormat = root.TryGetProperty("format", out JsonElement format);
                bool hasStreams = root.TryGetProperty("streams", out _);
                bool hasMajorStderrIssue = MajorErrorKeywords.Any(k => stderr.Contains(k));

                int decodeErrors = 0;
                double probedDuration = 0;

                if (hasFormat && format.TryGetProperty("duration", out JsonElement durProp) &&
                    double.TryParse(durProp.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    probedDuration = d;
                }

                // A missing, zero or negative duration is replaced by the large fallback, so the
                // validator always receives a positive value.
                if (probedDuration <= 0)
                {
                    probedDuration = 999999; // fallback for unknown
                }

                var decodeResult =
                    await _ffmpegValidator.ValidateAsync(file.Path, probedDuration, cancellationToken);

                // A null result leaves decodeErrors at 0, so it counts as a clean decode.
                if (decodeResult != null)
                {
                    decodeErrors = decodeResult.ErrorCount;
                }

                // --- Classification ---
                bool isMkv = string.Equals(Path.GetExtension(file.Path), ".mkv", StringComparison.OrdinalIgnoreCase);
                bool isRawStream = string.Equals(Path.GetExtension(file.Path), ".m2v", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(Path.GetExtension(file.Path), ".h264", StringComparison.OrdinalIgnoreCase);

                // The first matching rule wins. No streams, a major stderr keyword, or 51 or more
                // decode errors gives Major. A missing format on a non-raw file gives Minor.
                // Between 1 and 50 errors gives Minor. Everything else is Healthy, including a raw
                // .m2v with no format section and no errors.
                if (!hasStreams || hasMajorStderrIssue || decodeErrors > 50)
                {
                    file.Health = "Major Corrupt";
                }
                else if (!hasFormat && !isRawStream)
                {
                    file.Health = "Minor Corrupt";
                }
                else if (decodeErrors > 0)
                {
                    file.Health = "Minor Corrupt";
                }
                else
                {
                    file.Health = "Healthy";
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown before any health is stored, so the next call rates the
                // file again.
                throw;
            }
            catch
            {
                // Any other failure, from either tool, counts as severe corruption.
                file.Health = "Major Corrupt";
            }

            // Not reached on cancellation, so a cancelled file keeps its old badge.
            UpdateNodeHealth(file.Path, file.Health);
        }

        private void UpdateNodeHealth(string filePath, string healthStatus)
        {
            // Must run on UI thread because Nodes is an ObservableCollection bound to TreeView
            if (Application.Current == null) return;

            // Invoke blocks the calling thread until the UI thread has applied the badge. Outside
            // a running WPF application the method returns without doing anything.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var node = FindNodeByPath(Nodes, filePath);
                if (node != null)
                {
                    node.Health = healthStatus;
                    CLogger.GetObject().WriteLog($"[SUCCESS] Node found for {filePath}, set Health to: {healthStatus}");
                }
                else
                {
                    CLogger.GetObject().WriteLog($"[FAILED] Node NOT found for path: {filePath}");
                }
            });
        }

        /// <summary>
        /// A depth-first, pre-order search comparing Path case-insensitively. It returns the first
        /// match, or null. Folder nodes set FolderPath rather than Path, so video lookups match
        /// only the file nodes under the root.
        /// </summary>
        private SourceNode FindNodeByPath(IEnumerable<SourceNode> nodes, string path)
        {
            foreach (var node in nodes)
            {
                if (string.Equals(node.Path, path, StringComparison.OrdinalIgnoreCase))
                    return node;

                if (node.Children != null && node.Children.Count > 0)
                {
                    var found = FindNodeByPath(node.Children, path);
                    if (found != null) return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Rates every video one after another while MainViewModel shows a busy state. It runs from
        /// the tree load without being awaited.
        /// </summary>
        private async Task AnalyzeAllNodesInBackgroundAsync()
        {
            if (VideoFiles == null || VideoFiles.Count == 0)
                return;

            // Cancelling the previous source stops any earlier background pass before this one
            // takes over the shared field.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // Reset in the finally block, so the busy flag clears on completion, cancellation or
            // error.
            MainViewModel.Instance.IsProcessing = true;

            try
            {
                // Create a snapshot of files to analyze, in case Nodes changes
                var filesToAnalyze = VideoFiles.ToList();

                // A copy of the list is enumerated, so adding to VideoFiles during the awaits does
                // not invalidate the loop.
                foreach (var video in filesToAnalyze)
                {
                    // _cts is read again on each pass. If conversion or repair replaces it, the
                    // remaining files are rated under that newer token.
                    if (_cts.Token.IsCancellationRequested) break;

                    await EnsureFileAnalyzedAsync(video, _cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Background analysis was canceled
            }
            finally
            {
                MainViewModel.Instance.IsProcessing = false;
            }
        }
        private void CancelProcess()
        {
            _cts?.Cancel();
        }



        #region Video Repair Tab

        /// <summary>
        /// The two repair modes are kept exclusive by their setters, although both can be off at
        /// the same time.
        /// </summary>
        private bool _isQuickRepair;
        private bool _isReferenceRepair;

        /// <summary>
        /// Repair choices are offered only for the two corrupt ratings.
        /// </summary>
        public bool ShowRepairOptions =>
            VideoHealth == "Minor Corrupt" ||
            VideoHealth == "Major Corrupt";

        public bool IsQuickRepairEnabled => true;

        /// <summary>
        /// Reference repair is required only for "Major Corrupt". This also keeps the reference
        /// file box visible through ShowReferenceFileBox.
        /// </summary>
        public bool IsReferenceRepairRequired => VideoHealth == "Major Corrupt";
        /// <summary>
        /// Turning quick repair on clears reference repair. Turning it off leaves both off.
        /// </summary>
        public bool IsQuickRepair
        {
            get => _isQuickRepair;
            set
            {
                if (SetProperty(ref _isQuickRepair, value))
                {
                    if (value && IsReferenceRepair)
                        IsReferenceRepair = false;
                    OnPropertyChanged(nameof(ShowReferenceFileBox));
                }
            }
        }

        public bool IsReferenceRepair
        {
            get => _isReferenceRepair;
            set
            {
                if (SetProperty(ref _isReferenceRepair, value))
                {
                    if (value && IsQuickRepair)
                        IsQuickRepair = false;
                    OnPropertyChanged(nameof(ShowReferenceFileBox));
                }
            }
        }

        /// <summary>
        /// The box stays visible for a "Major Corrupt" file even after quick repair is chosen.
        /// </summary>
        public bool ShowReferenceFileBox =>
           IsReferenceRepair || IsReferenceRepairRequired;

        /// <summary>
        /// Reads and writes through SelectedVideo, so each video keeps its own reference. Setting
        /// it with no selected video does nothing, and no notification is raised.
        /// </summary>
        public string ReferenceFilePath
        {
            get
            {
                return SelectedVideo?.ReferenceFilePath;
            }
            set
            {
                if (SelectedVideo != null)
                {
                    SelectedVideo.ReferenceFilePath = value;
                    OnPropertyChanged(nameof(ReferenceFilePath));
                }
            }
        }

        /// <summary>
        /// Cuts the first 30 seconds of a repaired file into a new working folder by stream copy.
        /// It returns the new path, or null when the input or FFmpeg is missing or the cut fails.
        /// The folder is deleted on every failure, and cancellation is rethrown after cleanup.
        /// </summary>
        private async Task<string> CreateDemoOutputAsync(string repairedFilePath, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(repairedFilePath) || !File.Exists(repairedFilePath))
            {
                return null;
            }

            // A missing FFmpeg executable ends the demo cut with null. The caller then treats the
            // file as failed.
            if (!File.Exists(_ffmpegPath))
            {
                CLogger.GetObject().WriteLog("FFmpeg not found: " + _ffmpegPath);
                return null;
            }

            // Files without an extension get ".mp4", which also decides the muxer FFmpeg picks for
            // the output.
            string extension = Path.GetExtension(repairedFilePath);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".mp4";
            }

            // Each call gets its own working folder. On success the caller owns it and deletes it
            // once the file has been moved.
            string demoFolder = WorkingFolder.Create();

            string demoOutputPath = Path.Combine(demoFolder, "demo_repaired" + extension);

            var startInfo = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each element as its own argument, so paths with spaces need no
            // quoting. The "?" on the maps lets files without audio or video still succeed. "-c
            // copy" avoids re-encoding, and "-y" lets FFmpeg overwrite the output path.
            foreach (var argument in new[]
            {
                "-y", "-hide_banner", "-loglevel", "error",
                "-i", repairedFilePath,
                "-t", "30", "-map", "0:v?", "-map", "0:a?",
                "-c", "copy", "-movflags", "+faststart",
                demoOutputPath
            })
            {
                startInfo.ArgumentList.Add(argument);
            }

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    if (process == null)
                        return null;

                    // The registration kills the FFmpeg tree when the token is cancelled.
                    // Disposing it after the block stops a later cancel from touching a finished
                    // process.
                    using (cancellationToken.Register(() =>
                    {
                        try
                        {
                            if (!process.HasExited)
                            {
                                process.Kill(true);
                            }
                        }
                        catch
                        {
                        }
                    }))
                    {
                        // Stderr is read to the end before waiting, so FFmpeg cannot stall on a
                        // full stderr pipe before it exits.
                        string error = await process.StandardError.ReadToEndAsync();
                        await process.WaitForExitAsync(cancellationToken);

                        // Success needs exit code 0 and an output file that exists and is not
                        // empty.
                        if (process.ExitCode != 0 ||
                            !File.Exists(demoOutputPath) ||
                            new FileInfo(demoOutputPath).Length <= 0)
                        {
                            CLogger.GetObject().WriteLog(
                                $"Demo trimming failed. " +
                                $"ExitCode={process.ExitCode}, Error={error}");
                            // The failure path removes the whole working folder, not just the
                            // output file.
                            WorkingFolder.Delete(demoFolder);
                            return null;
                        }

                        return demoOutputPath;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                WorkingFolder.Delete(demoFolder);
                // Cleanup runs before rethrowing, so a cancelled cut leaves no working folder
                // behind.
                throw;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog($"CreateDemoOutputAsync failed: {ex}");
                WorkingFolder.Delete(demoFolder);
                return null;
            }
        }

        /// <summary>
        /// Best-effort delete. Failures are ignored because the caller has nothing to do about
        /// them.
        /// </summary>
        private static void TryDeleteRepairFile(string filePath)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// First validates the selection, any required reference files and the licence quota, and
        /// rates each file. Then, for each file, it tries repair stages in order until one produces
        /// output: reference repair, raw NAL recovery and deep repair for "Major Corrupt" files,
        /// and standard repair as the last resort. A demo build trims the result to 30 seconds, and
        /// the output is moved to the destination as name_repaired with the source extension.
        /// Intermediate files are cleaned up in every case.
        /// </summary>
        private async Task RepairVideosAsync()
        {
            try
            {
                if (VideoFiles.Count == 0)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No video files selected.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);

                    return;
                }

                bool isDemo = IsDemoVersion();
                // The demo notice adds the duration limit. Both variants end the run unless the
                // box returns OK.
                string noticeMessage = isDemo
                    ? "Due to limitations of the demo version, the repaired output will run for only 20-30 seconds. Purchase the Professional version to remove this limitation.\n\nIf process failed and no output file is created , then contact us at support@solrevo.example and we will try to repair the file manually in our lab ."
                    : "If process failed and no output file is created , then contact us at support@solrevo.example and we will try to repair the file manually in our lab .";

                var noticeResult = MessageBox.Show(Application.Current.MainWindow, noticeMessage, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                if (noticeResult != MessageBoxResult.OK)
                    return;

                // This is the same checked-node collection as in conversion: direct children of
                // the top nodes, matched case-insensitively by path.
                var checkedPaths = Nodes
                    .SelectMany(root => root.Children)
                    .Where(node => node.IsSelected)
                    .Select(node => node.Path)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (checkedPaths.Count == 0)
                {
                    MessageBox.Show(Application.Current.MainWindow, "Please select at least one file for repair.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Duplicates by case-insensitive path are reduced to their first occurrence, so no
                // file is repaired or charged twice in one run. Order follows VideoFiles.
                var repairQueue = VideoFiles
                    .Where(video => video != null && !string.IsNullOrWhiteSpace(video.Path) && checkedPaths.Contains(video.Path))
                    .GroupBy(video => video.Path, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToList();

                if (repairQueue.Count == 0)
                {
                    MessageBox.Show(Application.Current.MainWindow, "No valid video files were selected for repair.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // In reference mode, a single queued file without an existing reference blocks the
                // whole run, before any licence item is registered.
                if (IsReferenceRepair)
                {
                    var missingReferences = repairQueue
                        .Where(video => string.IsNullOrWhiteSpace(video.ReferenceFilePath) || !File.Exists(video.ReferenceFilePath))
                        .ToList();

                    if (missingReferences.Count > 0)
                    {
                        MessageBox.Show(Application.Current.MainWindow, "Reference Video Repair is selected.\n\nA healthy reference video is required to repair the selected file(s).\n\nPlease add a healthy reference video and try again.", CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }

                // In demo mode no quota is registered. IsNewLicenseWithLimit decides whether
                // non-demo users are counted.
                var license = new LicenseApi.LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                // IsDemoVersion returns true on errors and IsNewLicenseWithLimit returns false on
                // errors, so a failing licence check leads to demo output without quota
                // registration.
                bool applyLicenseLimit = !isDemo && IsNewLicenseWithLimit();
                bool needsReferenceWarning = false;

                foreach (var video in repairQueue)
                {
                    // A path is checked once per view-model instance. A second repair run of the
                    // same file here skips the licence call entirely.
                    if (!CheckedLicenseFiles.Contains(video.Path))
                    {
                        string itemId = GetLicenseItemId(video);
                        string licenseMessage = string.Empty;

                        if (applyLicenseLimit)
                        {
                            // The status decides the outcome. LimitReached stops the run.
                            // AlreadyExists allows the repair without using another item. Any
                            // other status is logged as a newly accepted item.
                            var itemStatus = license.GetItemStatusOnAddItem(CToolDetails.ModuleId, CToolDetails.ModuleName, itemId, ref licenseMessage);

                            CLogger.GetObject().WriteLog(
                                $"Video Repair license check: " +
                                $"ToolId={CToolDetails.ToolId}, " +
                                $"ModuleId={CToolDetails.ModuleId}, " +
                                $"ModuleName='{CToolDetails.ModuleName}', " +
                                $"File='{video.FileName}', " +
                                $"ItemId='{itemId}', " +
                                $"Status={itemStatus}, " +
                                $"Message='{licenseMessage}'");

                            // Returning here aborts the whole run. Files checked earlier in this
                            // loop remain registered, and this path is not added to
                            // CheckedLicenseFiles, so it is checked again next time.
                            if (itemStatus == LicenseApi.ItemStatus.LimitReached)
                            {
                                string limitMessage = string.IsNullOrWhiteSpace(licenseMessage)
                                    ? "Your video repair limit has been reached. Please upgrade your license to continue."
                                    : licenseMessage;

                                CLogger.GetObject().WriteLog(
                                    $"Video repair blocked by license key. " +
                                    $"File='{video.FileName}', " +
                                    $"ItemId='{itemId}', " +
                                    $"Message='{limitMessage}'");

                                MessageBox.Show(Application.Current.MainWindow, limitMessage, CToolDetails.ToolTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }

                            if (itemStatus == LicenseApi.ItemStatus.AlreadyExists)
                            {
                                CLogger.GetObject().WriteLog(
                                    $"Video repair item already exists. " +
                                    $"Repair allowed without consuming another item. " +
                                    $"File='{video.FileName}', " +
                                    $"ItemId='{itemId}'.");
                            }
                            else
                            {
                                CLogger.GetObject().WriteLog(
                                    $"New video repair item accepted by license key. " +
                                    $"File='{video.FileName}', " +
                                    $"ItemId='{itemId}'.");
                            }
                        }
                        else
                        {
                            CLogger.GetObject().WriteLog(
                                $"Unlimited video repair license detected. " +
                                $"Skipping quota registration for " +
                                $"File='{video.FileName}'.");
                        }

                        // Added after the check whether or not limits apply, so unlimited and
                        // accepted files are both treated as checked.
                        CheckedLicenseFiles.Add(video.Path);
                    }

                    // Rating happens before the result page opens, so the reference warning below
                    // can use fresh health values. A cancellation thrown here reaches the outer
                    // catch and is only logged.
                    await EnsureFileAnalyzedAsync(video, _cts?.Token ?? CancellationToken.None);

                    bool isSeverelyCorrupt = string.Equals(video.Health, "Major Corrupt", StringComparison.OrdinalIgnoreCase);
                    bool hasReferenceFile = !string.IsNullOrWhiteSpace(video.ReferenceFilePath) && File.Exists(video.ReferenceFilePath);

                    // Only "Major Corrupt" files without an existing reference trigger the
                    // warning.
                    if (isSeverelyCorrupt && !hasReferenceFile)
                    {
                        needsReferenceWarning = true;
                    }
                }

                // One prompt covers every flagged file. Answering No ends the run with nothing
                // repaired.
                if (needsReferenceWarning)
                {
                    var continueResult = MessageBox.Show(Application.Current.MainWindow, "Some selected files are severely corrupted.\n\nA healthy reference video is recommended for the best recovery. Without it, recovery may be incomplete.\n\nDo you want to continue?", CToolDetails.ToolTitle, MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (continueResult != MessageBoxResult.Yes)
                    {
                        CLogger.GetObject().WriteLog("Repair canceled by user to attach missing reference files.");
                        return;
                    }
                }

                // The repair gets a fresh token source. The result page's cancel event and the
                // cancel command both cancel it.
                _cts = new CancellationTokenSource();
                var repairResults = new List<RepairResultItem>();
                var resultViewModel = new RepairResultViewModel(repairResults);
                // The lambda reads _cts when it fires, so it cancels whichever source is current
                // at that moment.
                resultViewModel.CancelRequested += () => _cts?.Cancel();
                MainViewModel.Instance.CurrentView = resultViewModel;
                bool isCancelledByUser = false;

                foreach (var video in repairQueue)
                {
                    string videoName = video.FileName ?? "UnknownVideo";
                    string sourceExtension = Path.GetExtension(video.Path);
                    // For "clip.mp4" the output is "clip_repaired.mp4" in the destination, or on
                    // the Desktop when no destination is set.
                    string outFileName = Path.GetFileNameWithoutExtension(videoName) + "_repaired" + sourceExtension;
                    string outFullPath = string.IsNullOrWhiteSpace(DestinationPath)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), outFileName)
                        : Path.Combine(DestinationPath, outFileName);

                    // Existing files are not overwritten, for example "clip_repaired (1).mp4". The
                    // later move therefore only replaces a file created after this check.
                    outFullPath = GetUniqueOutputPath(outFullPath);

                    var item = new RepairResultItem
                    {
                        FileName = videoName,
                        SourcePath = video.Path,
                        DestinationPath = outFullPath,
                        Status = "Processing",
                        Progress = 0
                    };
                    resultViewModel.RepairResults.Add(item);

                    // Holds the current intermediate output. Null means no usable result yet,
                    // which is what lets the next stage run. The finally block deletes whatever is
                    // still recorded here.
                    string tempPathToCleanup = null;
                    int highestProgress = 0;

                    // Progress only moves forward. Values are clamped to 0..100, and anything not
                    // above the highest shown value is ignored, so each stage's reset to 25 never
                    // moves the bar back. Updates are marshalled to the UI thread when called from
                    // another thread.
                    void UpdateProgress(int p)
                    {
                        p = Math.Clamp(p, 0, 100);
                        // For example, after the reference stage reaches 25, UpdateProgress(25)
                        // from the next stage is ignored, and only that stage's own progress above
                        // 25 shows.
                        if (p <= highestProgress) return;
                        highestProgress = p;

                        // Without an Application, or when already on the UI thread, the item is
                        // updated directly.
                        var dispatcher = Application.Current?.Dispatcher;

                        if (dispatcher == null)
                        {
                            item.Progress = p;
                        }
                        else if (dispatcher.CheckAccess())
                        {
                            item.Progress = p;
                        }
                        else
                        {
                            dispatcher.Invoke(() => item.Progress = p);
                        }
                    }

                    // map 0-100 of a repair stage into the overall progress starting at 25
                    void MapStageProgress(int percentage, double scale)
                    {
                        // Maps a stage's 0..100 onto 25 plus the stage's share. Raw NAL recovery
                        // at 50% gives 25 + 27 = 52, and at 100% it gives 80. The FFmpeg stages at
                        // 100% give 85, matching the fixed values set after each of them.
                        UpdateProgress(25 + (int)(Math.Clamp(percentage, 0, 100) * scale));
                    }

                    try
                    {
                        // --- REPAIR PIPELINE ---

                        UpdateProgress(1); // Start

                        // 1. REF / UNTRUNC REPAIR
                        string effectiveRefPath = video.ReferenceFilePath;
                        // The reference is checked again here. A reference deleted since the
                        // earlier check simply skips the first stage.
                        bool hasReference = !string.IsNullOrWhiteSpace(effectiveRefPath) && File.Exists(effectiveRefPath);
                        bool isMajorCorrupt = string.Equals(video.Health, "Major Corrupt", StringComparison.OrdinalIgnoreCase);

                        // Reference repair is tried for any health rating whenever a usable
                        // reference exists.
                        if (hasReference)
                        {
                            UpdateProgress(5);
                            CLogger.GetObject().WriteLog($"Running Untrunc reference repair on: {videoName} using ref: {effectiveRefPath}");

                            // The service runs on the thread pool while this loop advances the bar
                            // by one every 500 ms, up to 24. Going from 5 to 24 takes 19 ticks,
                            // about 9.5 seconds. The cancel check on each tick ends the wait
                            // promptly.
                            var refTask = Task.Run(async () =>
                            {
                                return await _referenceRepair.RepairAsync(
                                    video.Path,
                                    effectiveRefPath,
                                    false,
                                    _cts.Token);
                            }, _cts.Token);

                            int currentProgress = 5;
                            while (!refTask.IsCompleted)
                            {
                                _cts.Token.ThrowIfCancellationRequested();
                                if (currentProgress < 24)
                                {
                                    currentProgress++;
                                    UpdateProgress(currentProgress);
                                }
                                await Task.Delay(500, _cts.Token);
                            }

                            // Awaiting the task gets its result path, or rethrows its exception
                            // into the per-file catch.
                            tempPathToCleanup = await refTask;

                            UpdateProgress(25);

                            if (!string.IsNullOrWhiteSpace(tempPathToCleanup) && File.Exists(tempPathToCleanup))
                            {
                                var fileInfo = new FileInfo(tempPathToCleanup);
                                // Output of 1024 bytes or less, or with no positive probed
                                // duration, is discarded, and the next stage gets its turn.
                                bool isUseful = fileInfo.Length > 1024;

                                if (isUseful)
                                {
                                    try
                                    {
                                        // The default token means this duration probe cannot be
                                        // cancelled.
                                        var durationSec = await _ffprobe.GetDurationSecondsAsync(tempPathToCleanup, default);
                                        if (!durationSec.HasValue || durationSec.Value <= 0)
                                            isUseful = false;
                                    }
                                    catch
                                    {
                                        isUseful = false;
                                    }
                                }

                                // A rejected file is deleted right away and the path is cleared,
                                // so the later stages see null.
                                if (!isUseful)
                                {
                                    CLogger.GetObject().WriteLog($"Untrunc output rejected: {tempPathToCleanup}");
                                    try { File.Delete(tempPathToCleanup); } catch { }
                                    tempPathToCleanup = null;
                                }
                            }
                            else
                            {
                                tempPathToCleanup = null;
                            }
                        }

                        // 2. AVCC Recovery
                        if (tempPathToCleanup == null && isMajorCorrupt)
                        {
                            // Runs only for "Major Corrupt" files with no usable output yet. It
                            // gets the reference path even when that path is empty or missing.
                            UpdateProgress(25);
                            CLogger.GetObject().WriteLog($"Running AVCC recovery on: {videoName}");

                            var avccProgress = new Progress<int>(percentage => MapStageProgress(percentage, 0.55));

                            tempPathToCleanup = await Task.Run(async () =>
                            {
                                return await _avccRecovery.RecoverAsync(
                                    video.Path,
                                    effectiveRefPath,
                                    null,
                                    avccProgress,
                                    _cts.Token);
                            }, _cts.Token);

                            UpdateProgress(80);
                        }

                        // 3. Deep Repair
                        if (tempPathToCleanup == null && isMajorCorrupt)
                        {
                            // Runs only if the previous stage also gave null. It forces the "Major
                            // Corrupt" mode and passes no duration and false in the last argument,
                            // where the standard stage passes isDemo.
                            UpdateProgress(25);
                            CLogger.GetObject().WriteLog($"Running FFmpeg deep repair on: {videoName}");

                            var deepProgress = new Progress<int>(percentage => MapStageProgress(percentage, 0.6));

                            tempPathToCleanup = await _videoRepair.RepairAsync(
                                video.Path,
                                "Major Corrupt",
                                null,
                                deepProgress,
                                _cts.Token,
                                false);

                            UpdateProgress(85);
                        }

                        // 4. Standard Repair
                        if (tempPathToCleanup == null)
                        {
                            // The last resort. It runs for any rating, including "Healthy",
                            // whenever no earlier stage produced output.
                            UpdateProgress(25);
                            CLogger.GetObject().WriteLog($"Running FFmpeg standard repair on: {videoName}");

                            // A blank health is passed as "Unknown", so the service always
                            // receives some rating.
                            string effectiveHealth = string.IsNullOrWhiteSpace(video.Health) ? "Unknown" : video.Health;
                            // The duration is probed with CancellationToken.None, so this probe
                            // cannot be cancelled.
                            double? totalDuration = await _ffprobe.GetDurationSecondsAsync(video.Path, CancellationToken.None);

                            var standardProgress = new Progress<int>(percentage => MapStageProgress(percentage, 0.6));

                            tempPathToCleanup = await _videoRepair.RepairAsync(
                                video.Path,
                                effectiveHealth,
                                totalDuration,
                                standardProgress,
                                _cts.Token,
                                isDemo);

                            UpdateProgress(85);
                        }

                        UpdateProgress(88);

                        // Reached only when some stage left an existing file. Otherwise the item
                        // is marked Failed below.
                        if (!string.IsNullOrWhiteSpace(tempPathToCleanup) && File.Exists(tempPathToCleanup))
                        {
                            // 5. Demo Restricted 30 seconds
                            if (isDemo)
                            {
                                // The demo cut replaces the full result. If the cut fails, the
                                // full output and its managed folder are deleted and the item
                                // fails, so a demo build never delivers an uncut file.
                                UpdateProgress(90);
                                string fullOutputPath = tempPathToCleanup;
                                CLogger.GetObject().WriteLog($"Applying 30-second demo limit to: {videoName}");

                                // The cut lands in its own working folder, separate from the stage
                                // output.
                                string demoOutputPath = await CreateDemoOutputAsync(fullOutputPath, _cts.Token);

                                // Null or a missing demo file is treated the same way: the full
                                // output is removed and the path cleared.
                                if (string.IsNullOrWhiteSpace(demoOutputPath) || !File.Exists(demoOutputPath))
                                {
                                    CLogger.GetObject().WriteLog($"Unable to create a 30-second demo output for: {videoName}");
                                    TryDeleteRepairFile(fullOutputPath);

                                    string fullOutputFolder = Path.GetDirectoryName(fullOutputPath);
                                    if (WorkingFolder.IsManagedFolder(fullOutputFolder))
                                    {
                                        WorkingFolder.Delete(fullOutputFolder);
                                    }

                                    tempPathToCleanup = null;
                                }
                                else
                                {
                                    // The full output is deleted only when it is a different file,
                                    // and its folder only when it is managed and differs from the
                                    // demo folder, so the demo file survives.
                                    if (!string.Equals(fullOutputPath, demoOutputPath, StringComparison.OrdinalIgnoreCase))
                                    {
                                        TryDeleteRepairFile(fullOutputPath);

                                        string fullOutputFolder = Path.GetDirectoryName(fullOutputPath);
                                        string demoOutputFolder = Path.GetDirectoryName(demoOutputPath);
                                        if (WorkingFolder.IsManagedFolder(fullOutputFolder) &&
                                            !string.Equals(fullOutputFolder, demoOutputFolder, StringComparison.OrdinalIgnoreCase))
                                        {
                                            WorkingFolder.Delete(fullOutputFolder);
                                        }
                                    }

                                    tempPathToCleanup = demoOutputPath;
                                    CLogger.GetObject().WriteLog($"Demo restriction applied successfully: {demoOutputPath}");
                                }
                            }

                            // Whatever output is left, full or demo, is moved to the unique
                            // destination, overwriting a file there if one appeared since the
                            // uniqueness check.
                            if (!string.IsNullOrWhiteSpace(tempPathToCleanup) && File.Exists(tempPathToCleanup))
                            {
                                UpdateProgress(95);
                                var tempPath = tempPathToCleanup;
                                string tempFolder = Path.GetDirectoryName(tempPath);

                                // Moving on the thread pool keeps large cross-drive copies off the
                                // UI thread.
                                await Task.Run(() => File.Move(tempPath, outFullPath, true), _cts.Token);
                                tempPathToCleanup = null; // successfully moved, don't cleanup

                                // The temporary folder is removed only if WorkingFolder manages
                                // it.
                                if (WorkingFolder.IsManagedFolder(tempFolder))
                                {
                                    WorkingFolder.Delete(tempFolder);
                                }

                                UpdateProgress(98);
                                item.DestinationPath = outFullPath;
                                item.Status = "Success";
                                UpdateProgress(100);

                                CLogger.GetObject().WriteLog($"{videoName}: Repair succeeded -> {outFullPath}");
                            }
                            else
                            {
                                // Reached when the demo cut failed and cleared the path.
                                item.Status = "Failed";
                                UpdateProgress(100);

                                CLogger.GetObject().WriteLog($"{videoName}: Permitted output creation failed.");
                            }
                        }
                        else
                        {
                            item.Status = "Failed";
                            UpdateProgress(100);

                            CLogger.GetObject().WriteLog($"{videoName}: Repair failed.");
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation marks this item aborted and stops the queue. Later files
                        // are never added, the completion summary is skipped, and the finally
                        // block still deletes the intermediate output.
                        item.Status = "Aborted by User";
                        isCancelledByUser = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        item.Status = "Failed";
                        UpdateProgress(100);
                        CLogger.GetObject().WriteLog($"{videoName}: Repair threw an exception: {ex}");
                    }
                    finally
                    {
                        // Always clean up stray intermediate outputs (e.g. if canceled)
                        if (!string.IsNullOrWhiteSpace(tempPathToCleanup))
                        {
                            // The path is copied before tempPathToCleanup is cleared at the end of
                            // this block.
                            var pathToClean = tempPathToCleanup; // The intermediate path we want to delete
                            string pathDir = Path.GetDirectoryName(pathToClean);
                            try
                            {
                                // Never deletes the final destination, even if a stage happened to
                                // write there.
                                if (File.Exists(pathToClean) &&
                                    !string.Equals(pathToClean, outFullPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    File.Delete(pathToClean);
                                    CLogger.GetObject().WriteLog($"Deleted remaining temporary file: {pathToClean}");
                                }
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog($"Unable to delete remaining temporary file " +
                                                             $"'{pathToClean}': {ex.Message}");
                            }

                            // The directory is deleted only when WorkingFolder manages it, so
                            // other folders holding a stage's output are left alone.
                            if (WorkingFolder.IsManagedFolder(pathDir))
                            {
                                WorkingFolder.Delete(pathDir);
                            }

                            tempPathToCleanup = null;
                        }
                    }
                }

                // As in conversion, the summary counts only "Success" and "Failed" statuses, and
                // the result page switches to close mode afterwards.
                if (!isCancelledByUser)
                {
                    var successCount = resultViewModel.RepairResults.Count(r => r.Status == "Success");
                    var failedCount = resultViewModel.RepairResults.Count(r => r.Status == "Failed");
                    var totalCount = resultViewModel.RepairResults.Count;

                    // With 4 results, 3 Success and 1 Failed, the text reports issues and the
                    // warning icon is used.
                    string message = failedCount == 0
                        ? $"Repair completed successfully. {successCount} of {totalCount} file(s) repaired."
                        : $"Repair completed with issues. {successCount} succeeded, {failedCount} failed out of {totalCount}.";

                    MessageBox.Show(
                        Application.Current.MainWindow,
                        message,
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        failedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);

                    resultViewModel.SwitchToCloseMode();
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-file loop, such as a cancellation during rating, are
                // logged without telling the user.
                CLogger.GetObject().WriteLog($"RepairVideosAsync failed: {ex}");
            }
        }
        #endregion

        #region Licensing Helpers
        /// <summary>
        /// Returns true when repairs must be counted against a quota. Every non-professional status
        /// counts. A professional licence counts only if its registry key exists and has a
        /// TotalItems value. A missing key or value means unlimited, and any error returns false.
        /// </summary>
        private bool IsNewLicenseWithLimit()
        {
            try
            {
                var license = new LicenseApi.LicenseController( CToolDetails.ToolId,  CToolDetails.ToolName);

                // The same status query with the same argument is used in IsDemoVersion, so both
                // decisions rest on one licence status.
                var status = license.GetLicenceStatus(15);

                // Trial and Basic users receive the default repair limit.
                if (status != LicenseApi.ToolVersion.Proffessional)
                {
                    CLogger.GetObject().WriteLog(
                        $"Non-professional license detected. " +
                        $"ToolId={CToolDetails.ToolId}, " +
                        $"ModuleId={CToolDetails.ModuleId}. " +
                        $"Applying limits.");

                    return true;
                }

                // The registry prefix is a fixed string followed by the tool id.
                string prefix = "70853DA720B04569A54E" + CToolDetails.ToolId;

                string shortName = license.GetShotName(CToolDetails.ModuleName)?.Trim().ToUpperInvariant() ?? "SVR";
                string licenseKey = $"{shortName}{CToolDetails.ModuleId}"; // e.g. "SVR1"

                // The lookup is under HKEY_CURRENT_USER, so the result is per Windows user.
                string subKey = @"SOFTWARE\" + prefix + @"\" + licenseKey;

                CLogger.GetObject().WriteLog("Checking license registry key: HKEY_CURRENT_USER\\" + subKey);

                // The key is only opened, never created. A missing key ends in the unlimited
                // branch.
                using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (regKey == null)
                    {
                        // user has professional but no key ⇒ legacy professional
                        CLogger.GetObject().WriteLog(
                            $"Legacy Professional User: '{licenseKey}' was not found under LicHistory. Granting unlimited repairs.");
                        return false;
                    }

                    // Only whether TotalItems exists matters. Its value is logged but never
                    // compared.
                    object totalValue = regKey.GetValue("TotalItems");
                    if (totalValue == null)
                    {
                        CLogger.GetObject().WriteLog(
                            $"Legacy Professional User: 'TotalItems' is missing in '{licenseKey}'. Granting unlimited repairs.");
                        return false;
                    }

                    CLogger.GetObject().WriteLog(
                        $"New Professional User: " +
                        $"'{licenseKey}' detected with TotalItems={totalValue}. Applying limits.");

                    return true;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged with the tool and module ids and return false, so the caller
                // then registers no quota items.
                CLogger.GetObject().WriteLog(
                    $"License limit check error. " +
                    $"ToolId={CToolDetails.ToolId}, " +
                    $"ModuleId={CToolDetails.ModuleId}, " +
                    $"ModuleName={CToolDetails.ModuleName}. " +
                    $"Error={ex}");

                // Fail safe
                return false;
            }
        }
        /// <summary>
        /// Returns true for demo output. That covers any non-professional status, a professional
        /// licence whose module status is Expired, and any exception during the check.
        /// </summary>
        private bool IsDemoVersion()
        {
            try
            {
                var license = new LicenseApi.LicenseController( CToolDetails.ToolId,  CToolDetails.ToolName);
                var status = license.GetLicenceStatus(15);

                // Any status other than professional means demo, whatever the module state.
                if (status != LicenseApi.ToolVersion.Proffessional)
                {
                    return true;
                }

                // The module status is checked only for professional licences, and only Expired
                // switches to demo. Every other module status counts as full.
                var moduleStatus = license.GetModuleStatus( CToolDetails.ModuleId,  CToolDetails.ModuleName);
                if (moduleStatus == LicenseApi.ModuleStatus.Expired)
                {
                    CLogger.GetObject().WriteLog("Professional license expired. Switching to demo mode.");
                    CLogger.GetObject().WriteLog($"Status={status}, ModuleStatus={moduleStatus}");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Errors log only the message and fall back to demo output.
                CLogger.GetObject().WriteLog("IsDemoVersion check error: " + ex.Message);
                return true;
            }
        }
        #endregion
    }

}
