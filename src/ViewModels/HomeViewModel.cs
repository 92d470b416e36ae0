/*
 * Builds the list of input files for the first page and hands the checked ones to the next page.
 * Files come from a multi-select file dialog or from a recursive folder scan, and both paths use
 * the same steps. A path already in the list is skipped, whatever its case. A PstFile is built
 * with a formatted size and date. For a .pst file, Aspose opens it to check that it loads, and a
 * password is asked for and checked if the file needs one. Each added item is hooked so that its
 * IsSelected changes recompute IsAllSelected, while setting IsAllSelected pushes the value to
 * every item. The _isUpdatingSelection flag keeps those two from driving each other.
 */
using Aspose.Email.Storage.Pst;
using PSTCompress.Core;
using PSTCompress.loggers;
using PSTCompress.Models;
using PSTCompress.Services;
using PSTCompress.ToolDetails;
using PSTCompress.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PSTCompress.ViewModels
{
    public class HomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Video, audio and PST extensions. Only the folder scan filters by this list; the file
        /// dialog has its own filter and an All Files option, so other extensions can still arrive
        /// that way.
        /// </summary>
        private static readonly string[] SupportedExtensions =
        {
            ".mp4", ".mkv", ".avi",".mov", ".wmv", ".flv", ".webm",
           ".mpeg", ".mpg", ".ts", ".tp", ".m2ts", ".m2t", ".mts",
            ".vob", ".ogv", ".m2v", ".m1v", ".dv", ".drc",
            ".f4v", ".m4v", ".wtv", ".3gp", ".3g2", ".asf", ".swf", ".mp3", ".wav",
            ".flac", ".aac", ".m4a", ".m4b", ".m4r", ".mka", ".aiff", ".aif", ".mp2",
            ".ac3", ".ogg", ".wma", ".opus", ".amr", ".dts", ".pst"
        };
        /// <summary>
        /// Raised from the CollectionChanged handler that the constructor attaches, so bindings
        /// refresh on each add or remove.
        /// </summary>
        public bool IsFilesEmpty =>
                        PstFiles == null || PstFiles.Count == 0;
        /// <summary>
        /// The constructor assigns a new collection and hooks its CollectionChanged event, so the
        /// notifications follow that instance.
        /// </summary>
        public ObservableCollection<PstFile> PstFiles { get; set; } = new ObservableCollection<PstFile>();
        public RelayCommand AddFilesCommand { get; set; } = null;
        public RelayCommand AddFolderCommand { get; set; } = null;

        public RelayCommand RemoveCommand { get; set; } = null;

        public RelayCommand RemoveAllCommand { get; set; } = null;

        public RelayCommand NextCommand { get; set; } = null;

        /// <summary>
        /// This class adds no entries itself; it only passes the dictionary to ViewPageViewModel on
        /// Next.
        /// </summary>
        public Dictionary<string, bool> m_dictForFolderSelection = new Dictionary<string, bool>();

        public HomeViewModel()
        {
            PstFiles = new ObservableCollection<PstFile>();

            // The outer try logs dialog failures. The inner try around each file logs that file's
            // failure and lets the loop go on to the next name.
            AddFilesCommand = new RelayCommand(o =>
            {
                try
                {
                    // The Supported Files filter lists video extensions and .pst. Audio extensions
                    // from SupportedExtensions can be chosen here only through All Files.
                    var dialog = new Microsoft.Win32.OpenFileDialog

                    {
                        Title = "Select Files",
                        Filter =
                        "Supported Files|*.mp4;*.mkv;*.avi;*.swf;*.mov;*.wmv;*.flv;*.webm;*.mpeg;*.mpg;*.ts;*.tp;*.m2ts;*.m2t;*.mts;*.vob;*.ogv;*.m2v;*.m1v;*.dv;*.drc;*.f4v;*.m4v;*.wtv;*.3gp;*.3g2;*.asf;*.pst" +
                        "|All Files (*.*)|*.*",

                        Multiselect = true,


                    };

                    // ShowDialog returns a nullable bool, so cancel and null are treated alike and
                    // nothing is added.
                    if (dialog.ShowDialog() == true)
                    {
                        foreach (var fileName in dialog.FileNames)
                        {
                            try
                            {
                                // Full paths are compared without case, so C:\A.pst and c:\a.pst
                                // count as one file.
                                if (PstFiles.Any(x =>
                                    x.Path.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                                    continue;

                                var info = new FileInfo(fileName);

                                // Lowercased so that .PST and .Pst are also handled as PST files.
                                string ext =
                                    Path.GetExtension(fileName).ToLower();

                                // New files start checked. Every extension other than .pst, audio
                                // included, gets FileKind.Video. The date uses a 12-hour clock
                                // with AM/PM, so 14:30 shows as 02:30:00 PM.
                                var newFile = new PstFile
                                {
                                    Path = fileName,
                                    FileName = info.Name,
                                    Size = FormatFileSize(info.Length),
                                    ModificationDate =
                                        info.LastWriteTime
                                            .ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    IsSelected = true,
                                    Kind = (ext == ".pst")
                                ? FileKind.Pst
                                : FileKind.Video
                                };

                                // Only PST files are validated
                                if (ext == ".pst")
                                {
                                    // IsValidPstFile opens and closes the file once. It is opened
                                    // again below for the password check. A file that fails to
                                    // open is reported and is not added.
                                    if (!IsValidPstFile(fileName))
                                    {
                                        MessageBox.Show(
                                            "Corrupted PST file:\n" +
                                            Path.GetFileName(fileName),
                                            CToolDetails.ToolName,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);

                                        continue;
                                    }

                                    // PST password
                                    using (var pst =
                                            PersonalStorage.FromFile(fileName))
                                    {
                                        if (pst.Store.IsPasswordProtected)
                                        {
                                            newFile.IsPasswordProtected = true;

                                            string pwd =
                                                AskPstPassword(
                                                    Path.GetFileName(fileName));

                                            // A cancelled dialog (null) or a blank entry skips the
                                            // file, and it is not added.
                                            if (string.IsNullOrWhiteSpace(pwd))
                                            {
                                                MessageBox.Show(
                                                    "Password required.",
                                                    CToolDetails.ToolName,
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Information);

                                                continue;
                                            }

                                            // A wrong password is not retried. The file is
                                            // skipped, and the user must add it again.
                                            if (!pst.Store.IsPasswordValid(pwd))
                                            {
                                                MessageBox.Show(
                                                    "Invalid password.",
                                                    CToolDetails.ToolName,
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Information);

                                                continue;
                                            }

                                            // Only a password that passed IsPasswordValid is
                                            // stored on the item for later stages.
                                            newFile.Passwordnew = pwd;
                                        }
                                    }
                                }

                                // Add raises CollectionChanged, which updates IsFilesEmpty and
                                // command states. The item is then hooked, and IsAllSelected is
                                // recomputed to take the new checked item into account.
                                PstFiles.Add(newFile);
                                SubscribeFileSelection(newFile);
                                RefreshIsAllSelected();
                            }
                            catch (Exception ex)
                            {
                                // Only the message is logged; the file is left out of the list.
                                CLogger.GetObject().WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            });

            // Runs the same per-file steps as AddFilesCommand, on every supported file found under
            // the chosen folder.
            AddFolderCommand = new RelayCommand(o =>
            {
                try
                {
                    var dialog = new Microsoft.Win32.OpenFolderDialog();

                    if (dialog.ShowDialog() == true)
                    {
                        // Searches every subfolder, hidden ones included; an unreadable folder is
                        // skipped and the scan goes on with the rest.
                        var files =
                            Directory.GetFiles(dialog.FolderName, "*.*",
                                new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 })
                            .Where(f =>
                                SupportedExtensions.Contains(
                                    Path.GetExtension(f).ToLower()));



                        // Directory.GetFiles has already returned the full array, so adding to
                        // PstFiles inside the loop does not disturb the enumeration.
                        foreach (var fileName in files)
                        {
                            try
                            {
                                if (PstFiles.Any(x =>
                                    x.Path.Equals(fileName,
                                        StringComparison.OrdinalIgnoreCase)))
                                    continue;

                                var info = new FileInfo(fileName);

                                string ext =
                                    Path.GetExtension(fileName).ToLower();

                                var newFile = new PstFile
                                {
                                    Path = fileName,
                                    FileName = info.Name,
                                    Size = FormatFileSize(info.Length),
                                    ModificationDate =
                                        info.LastWriteTime
                                            .ToString("dd-MM-yyyy hh:mm:ss tt"),
                                    IsSelected = true,
                                    Kind = (ext == ".pst")
                                ? FileKind.Pst
                                : FileKind.Video
                                };

                                // Same validation and password steps as in AddFilesCommand; a file
                                // that fails them is skipped and the scan continues.
                                if (ext == ".pst")
                                {
                                    if (!IsValidPstFile(fileName))
                                    {
                                        MessageBox.Show(
                                            "Corrupted PST file:\n" +
                                            Path.GetFileName(fileName),
                                            CToolDetails.ToolName,
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);

                                        continue;
                                    }

                                    using (var pst =
                                           PersonalStorage.FromFile(fileName))
                                    {
                                        if (pst.Store.IsPasswordProtected)
                                        {
                                            newFile.IsPasswordProtected = true;

                                            string pwd =
                                                AskPstPassword(
                                                    Path.GetFileName(fileName));

                                            if (string.IsNullOrWhiteSpace(pwd))
                                            {
                                                MessageBox.Show(
                                                    "Password required.",
                                                    CToolDetails.ToolName,
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Information);

                                                continue;
                                            }

                                            if (!pst.Store.IsPasswordValid(pwd))
                                            {
                                                MessageBox.Show(
                                                    "Invalid password.",
                                                    CToolDetails.ToolName,
                                                    MessageBoxButton.OK,
                                                    MessageBoxImage.Information);

                                                continue;
                                            }

                                            newFile.Passwordnew = pwd;
                                        }
                                    }
                                }

                                PstFiles.Add(newFile);
                                SubscribeFileSelection(newFile);
                                RefreshIsAllSelected();
                            }
                            catch (Exception ex)
                            {
                                CLogger.GetObject().WriteLog(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CLogger.GetObject().WriteLog(ex.Message);
                }
            });

            // Remove is enabled only while at least one file is checked, and RemoveAll while the
            // list has any file. The handler below asks WPF to requery these states on each
            // collection change.
            RemoveCommand = new RelayCommand(o => Remove(), o => PstFiles.Any(x => x.IsSelected));
            RemoveAllCommand = new RelayCommand(o => RemoveAll(), o => PstFiles.Any());

            NextCommand = new RelayCommand(o =>
            {
                // Only checked files are handed on, as a new list.
                var selected = PstFiles.Where(x => x.IsSelected).ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show("Please select at least one video file.",
                        CToolDetails.ToolTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else
                {
                    // A new ViewPageViewModel is built on each Next, so no earlier page state is
                    // reused. Setting CurrentView pushes this page onto MainViewModel's history.
                    MainViewModel.Instance.ViewPage = new ViewPageViewModel(selected, m_dictForFolderSelection);
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.ViewPage;
                }
            });

            // Attached to the collection assigned at the top of the constructor.
            PstFiles.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(IsFilesEmpty));
                CommandManager.InvalidateRequerySuggested();
            };
        }

        private void Remove()
        {
            // Copied to a list first, because removing from PstFiles while the LINQ query still
            // reads it would throw InvalidOperationException.
            var selectedFiles = PstFiles.Where(x => x.IsSelected).ToList();

            foreach (var item in selectedFiles)
                PstFiles.Remove(item);
            // The files left are all unchecked or none remain, so IsAllSelected becomes false.
            RefreshIsAllSelected();
        }

        private void RemoveAll()
        {
            PstFiles.Clear();
            // With a count of zero, RefreshIsAllSelected sets IsAllSelected to false.
            RefreshIsAllSelected();
        }

        /// <summary>
        /// Steps by 1024 and shows up to two decimals, dropping trailing zeros. For example, 1023
        /// gives "1023 Bytes", 1536 gives "1.5 KB" and 5242880 gives "5 MB". Sizes above the GB
        /// range stay in GB, so 2 TiB shows as "2048 GB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} Bytes";

            double kb = bytes / 1024.0;
            if (kb < 1024)
                return $"{kb:0.##} KB";

            double mb = kb / 1024.0;
            if (mb < 1024)
                return $"{mb:0.##} MB";

            double gb = mb / 1024.0;
            return $"{gb:0.##} GB";
        }

        /// <summary>
        /// Any exception while opening counts as invalid. The store is disposed at once either way.
        /// </summary>
        private bool IsValidPstFile(string filePath)
        {
            try
            {
                using (var pst = PersonalStorage.FromFile(filePath))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns null when the dialog is cancelled, which the callers treat like an empty entry.
        /// </summary>
        private string AskPstPassword(string fileName)
        {
            var dlg = new PasswordWindow(fileName);
            return dlg.ShowDialog() == true ? dlg.Password : null;
        }
        /// <summary>
        /// Set only for the span of a bulk update, so that RefreshIsAllSelected and the
        /// IsAllSelected setter do not re-enter each other.
        /// </summary>
        private bool _isUpdatingSelection;

        /// <summary>
        /// Any later IsSelected change on this item recomputes IsAllSelected; other property
        /// changes are ignored.
        /// </summary>
        private void SubscribeFileSelection(PstFile fileItem)
        {
            fileItem.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(PstFile.IsSelected))
                    RefreshIsAllSelected();
            };
        }
        private bool _isAllSelected;

        /// <summary>
        /// The flag also shields the files from the setter. Say three files are checked and one is
        /// unchecked: IsAllSelected becomes false here with the flag set, so the setter returns
        /// before its loop and does not uncheck the other two. While the setter loops, each file's
        /// change reaches this method and returns at once.
        /// </summary>
        private void RefreshIsAllSelected()
        {
            if (_isUpdatingSelection)
                return;

            _isUpdatingSelection = true;

            // The Count test is needed because All returns true on an empty list.
            IsAllSelected =
                PstFiles.Count > 0 &&
                PstFiles.All(x => x.IsSelected);

            _isUpdatingSelection = false;
        }

        /// <summary>
        /// Set from a header checkbox, this pushes the value to every file, but only when
        /// SetProperty reports a change and no recompute is under way.
        /// </summary>
        public bool IsAllSelected
        {
            get => _isAllSelected;
            set
            {
                if (SetProperty(ref _isAllSelected, value))
                {
                    if (_isUpdatingSelection)
                        return;

                    _isUpdatingSelection = true;

                    foreach (var file in PstFiles)
                        file.IsSelected = value;

                    _isUpdatingSelection = false;
                }
            }
        }
    }
}
