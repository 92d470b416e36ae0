using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using LicenseApi;
using PSTCompress.Core;
using PSTCompress.loggers;
using PSTCompress.Models;
using PSTCompress.ToolDetails;
using PSTCompress.Views.Main;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using static PSTCompress.ViewModels.SummaryViewModel;
using Application = System.Windows.Application;
using Path = System.IO.Path;

namespace PSTCompress.ViewModels
{
    public class CompressViewModel : ViewModelBase
    {
        #region Fields
        private readonly HashSet<string> _duplicateChecker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<string>> _selectedDuplicateFields;

        private string _currentFileName = "";
        private string _destinationPath;

        private int _processedCount;
        private double _progress;
        private bool _setPasswordToPst;
        private string _status = "Processing...";

        private CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<SummaryViewModel.DateRangeModel> _dateRanges;

        private bool IsDateFilterApplied => _dateRanges != null && _dateRanges.Count > 0;

        private readonly List<PstFile> _selectedFiles;
        private readonly ObservableCollection<SourceNode> _nodes;

        private readonly bool _isRemoveAttachments;
        private readonly bool _isRemoveAndSaveAttachments;
        private readonly bool _isCompressAttachments;
        private readonly bool _isRemoveAndCompressAttachments;

        private readonly bool _emptyDeletedItemsFolder;
        private readonly bool _emptyJunkItemsFolder;

        private readonly bool _isMailChecked;
        private readonly bool _isCalendarChecked;
        private readonly bool _isContactChecked;
        private readonly bool _isTaskChecked;
        private readonly bool _isJournalChecked;

        private readonly bool _isFileSizeChecked;
        private readonly bool _isUpToChecked;
        private readonly bool _isMoreThanChecked;
        private readonly double _fileSizeValue;
        private readonly string _fileSizeUnit;

        private readonly bool _isFileTypeChecked;
        private readonly bool _isIncludeFileTypeChecked;
        private readonly bool _isExcludeFileTypeChecked;
        private readonly string _fileTypes;
        private readonly bool _skipDuplicateItems;
        private readonly bool _removeRepliedMailText;
        #endregion

        #region Properties
        public RelayCommand HomeCommand { get; set; }
        public RelayCommand OpenDestinationPathCommand { get; set; }
        public RelayCommand StopCommand { get; set; }
        public string DestinationPath
        {
            get => _destinationPath;
            set { _destinationPath = value; OnPropertyChanged(nameof(DestinationPath)); }
        }

        public string CurrentFileName
        {
            get => _currentFileName;
            set => SetProperty(ref _currentFileName, value);
        }
        public int ProcessedCount
        {
            get => _processedCount;
            set => SetProperty(ref _processedCount, value);
        }
        public double Progress
        {
            get => _progress;
            set => SetProperty(ref _progress, value);
        }
        public bool SetPasswordToPst
        {
            get => _setPasswordToPst;
            set => SetProperty(ref _setPasswordToPst, value);
        }
        public string Status
        {
            get => _status;
            set => SetProperty(ref _status, value);
        }
        private void LoadSelectedFilesInGrid()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProcessedFiles.Clear();

                foreach (var pst in _selectedFiles.Where(x => x.IsSelected && x.Kind == FileKind.Pst))
                {
                    _duplicateChecker.Clear();
                    ProcessedFiles.Add(new ProcessedFileInfo
                    {
                        FileName = pst.FileName,
                        SuccessCount = 0,
                        FailCount = 0,
                        AttachmentCount = 0,
                        DuplicateItems = 0,
                        Status = "Pending"
                    });
                }
            });
        }
        public ObservableCollection<ProcessedFileInfo> ProcessedFiles { get; set; } = new ObservableCollection<ProcessedFileInfo>();

        public bool setPasswordToPst;

        public bool IsProcessing
        {
            get => _isProcessing;
            set => SetProperty(ref _isProcessing, value);
        }
        private bool _isProcessing = true;
        public bool IsCompleted
        {
            get => _isCompleted;
            set => SetProperty(ref _isCompleted, value);
        }
        private bool _isCompleted = false;
        #endregion

        #region Constructor
        public CompressViewModel(List<PstFile> selectedFiles, ObservableCollection<SourceNode> nodes, string destinationPath,
            bool isRemoveAttachments, bool isRemoveAndSaveAttachments, bool isCompressAttachments, bool isRemoveAndCompressAttachments,
            bool emptyDeletedItemsFolder, bool emptyJunkItemsFolder, bool isMailChecked, bool isCalendarChecked, bool isContactChecked, bool isTaskChecked, bool isJournalChecked,
            List<DateRangeModel> dateRanges, bool isFileSizeChecked, bool isUpToChecked, bool isMoreThanChecked, double fileSizeValue, string fileSizeUnit,
            bool isFileTypeChecked, bool isIncludeFileTypeChecked, bool isExcludeFileTypeChecked, string fileTypes,
            bool skipDuplicateItems, bool removeRepliedMailText, Dictionary<string, List<string>> selectedDuplicateFields)
        {
            _selectedFiles = selectedFiles;
            _nodes = nodes;
            _destinationPath = destinationPath;

            _isRemoveAttachments = isRemoveAttachments;
            _isRemoveAndSaveAttachments = isRemoveAndSaveAttachments;
            _isCompressAttachments = isCompressAttachments;
            _isRemoveAndCompressAttachments = isRemoveAndCompressAttachments;

            _emptyDeletedItemsFolder = emptyDeletedItemsFolder;
            _emptyJunkItemsFolder = emptyJunkItemsFolder;

            _isMailChecked = isMailChecked;
            _isCalendarChecked = isCalendarChecked;
            _isContactChecked = isContactChecked;
            _isTaskChecked = isTaskChecked;
            _isJournalChecked = isJournalChecked;

            _dateRanges = dateRanges ?? new List<SummaryViewModel.DateRangeModel>();

            _isFileSizeChecked = isFileSizeChecked;
            _isUpToChecked = isUpToChecked;
            _isMoreThanChecked = isMoreThanChecked;
            _fileSizeValue = fileSizeValue;
            _fileSizeUnit = fileSizeUnit;

            _isFileTypeChecked = isFileTypeChecked;
            _isIncludeFileTypeChecked = isIncludeFileTypeChecked;
            _isExcludeFileTypeChecked = isExcludeFileTypeChecked;
            _fileTypes = fileTypes;

            _skipDuplicateItems = skipDuplicateItems;
            _removeRepliedMailText = removeRepliedMailText;

            _selectedDuplicateFields = selectedDuplicateFields ?? new Dictionary<string, List<string>>();

            HomeCommand = new RelayCommand(o =>
            {
                var result = System.Windows.MessageBox.Show(
                    "Do you want to go back to Home?",
                    CToolDetails.ToolName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    MainViewModel.Instance.CurrentView = MainViewModel.Instance.HomePage;
                }

            });
            OpenDestinationPathCommand = new RelayCommand(OpenDestinationPath);

            StopCommand = new RelayCommand(o =>
            {
                var result = System.Windows.MessageBox.Show(
                    "Are you sure you want to stop the process?",
                    CToolDetails.ToolName,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    Status = "Stopping...";
                    _cts.Cancel();
                }
            });

            _ = Task.Run(ProcessCompressAsync);
            LoadSelectedFilesInGrid();
        }
        #endregion

        #region Helper Methods
        private int GetTotalSelectedItems()
        {
            try
            {
                int total = 0;
                foreach (var node in _nodes) { total += CountItems(node); }
                return total;
            }
            catch (Exception ex)
            {
                CLogger.GetObject().WriteLog(ex.Message);
                return 0;
            }
        }
        private int CountItems(SourceNode node)
        {
            int count = 0;
            if (!string.IsNullOrWhiteSpace(node.FolderPath) && node.IsSelected)
                count += node.ItemCount;

            foreach (var child in node.Children)
                count += CountItems(child);

            return count;
        }
        private void OpenDestinationPath(object obj)
        {
            try
            {
                if (!System.IO.Directory.Exists(DestinationPath))
                {
                    System.IO.Directory.CreateDirectory(DestinationPath);
                }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = DestinationPath,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show(
                    "Unable to open destination path.\n",
                    CToolDetails.ToolName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        #endregion

        #region Compress
        private async Task ProcessCompressAsync()
        {
            try
            {
                LicenseController ctrLicenceController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion eToolLicenceStatus = ctrLicenceController.GetLicenceStatus(150000);
                if (eToolLicenceStatus == ToolVersion.FULL_VERSION)
                {
                    ModuleStatus eModuleStatus = ctrLicenceController.GetModuleStatus(CToolDetails.ModuleId, CToolDetails.ModuleName);
                    if (eModuleStatus == ModuleStatus.MODULE_EXPIRED)
                    {
                        System.Windows.MessageBox.Show("Your Solrevo PST Compress license is no longer valid. Please renew your license to continue using the Software.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    else if (eModuleStatus == ModuleStatus.MODULE_DEMO)
                    {
                        System.Windows.MessageBox.Show("Renew now to restore full access and continue Compressing PST file(s) without interruption.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                }
                else if (eToolLicenceStatus == ToolVersion.TRIAL_VERSION)
                {
                    System.Windows.MessageBox.Show("You are using trial mode of the Software. It will Compress only 20 items per folder of PST file(s).", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                }

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    IsProcessing = true;
                    IsCompleted = false;
                    Status = "Processing...";
                    Progress = 0;
                    ProcessedCount = 0;
                });

                if (string.IsNullOrWhiteSpace(DestinationPath))
                {
                    System.Windows.MessageBox.Show("Please select destination path.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                    await Application.Current.Dispatcher.InvokeAsync(() => { Status = "Failed"; IsProcessing = false; IsCompleted = true; });
                    return;
                }

                if (!System.IO.Directory.Exists(DestinationPath))
                {
                    System.IO.Directory.CreateDirectory(DestinationPath);
                }
                
                int totalItems = GetTotalSelectedItems();
                if (totalItems <= 0)
                {
                    System.Windows.MessageBox.Show("Please select at least one folder or subfolder.", CToolDetails.ToolName, MessageBoxButton.OK, MessageBoxImage.Information);
                    await Application.Current.Dispatcher.InvokeAsync(() => { Status = "Failed"; IsProcessing = false; IsCompleted = true; });
                    return;
                }

                foreach (var pstFile in _selectedFiles.Where(x => x.IsSelected && x.Kind == FileKind.Pst))
                {
                    _cts.Token.ThrowIfCancellationRequested();
                    var gridRow = ProcessedFiles.FirstOrDefault(x => x.FileName == pstFile.FileName && x.Status == "Pending");
                    if (gridRow == null) continue;

                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        CurrentFileName = pstFile.FileName;
                        gridRow.Status = "Processing";
                    });

                    string outputPath = Path.Combine(DestinationPath, Path.GetFileNameWithoutExtension(pstFile.FileName) + $"Compressed_{DateTime.Now:yyyyMMdd_HHmmss}.pst");

                    if (System.IO.File.Exists(outputPath))
                    {
                        System.IO.File.Delete(outputPath);
                    }

                    try
                    {                    
                        using (var inputPst = PersonalStorage.FromFile(pstFile.Path))
                        using (var outputPst = PersonalStorage.Create(outputPath, FileFormatVersion.Unicode))
                        {
                            // Set PST Display Name to File Name
                            string pstDisplayName = Path.GetFileNameWithoutExtension(outputPath);
                            outputPst.Store.ChangeDisplayName(pstDisplayName);


                            var selectedFolderPaths = GetSelectedFolderPathsForPst(pstFile.Path);


                            foreach (var selectedPath in selectedFolderPaths)
                            {
                                _cts.Token.ThrowIfCancellationRequested();

                                string relativePath =
                                    selectedPath.Substring(pstFile.Path.Length)
                                    .TrimStart('\\');

                                var inputFolder = GetFolderByPath(inputPst.RootFolder, relativePath);

                                if (inputFolder == null) continue;

                                if (ShouldEmptyFolder(relativePath))
                                {
                                    string rootFolderName = relativePath.Split('\\')[0];
                                    GetOrCreateOutputFolder(outputPst.RootFolder, rootFolderName);
                                }
                                else
                                {
                                    var outputFolder =
                                        GetOrCreateOutputFolder(
                                            outputPst.RootFolder,
                                            relativePath);

                                    ProcessFolderItems(
                                        inputPst,
                                        inputFolder,
                                        outputFolder,
                                        gridRow,
                                        totalItems);
                                }
                            }
                        }

                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        GC.Collect();

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            gridRow.Status = "Completed";
                        });
                    }
                    catch (OperationCanceledException)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            gridRow.Status = "Stopped by User";
                        });

                        throw;
                    }
                    catch (Exception ex)
                    {
                        if (_cts.IsCancellationRequested)
                        {
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                gridRow.Status = "Stopped by User";
                            });

                            throw new OperationCanceledException();
                        }

                        await Application.Current.Dispatcher.InvokeAsync(() =>
                        {
                            gridRow.FailCount++;
                            gridRow.Status = "Failed";
                        });

                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }

                bool allFailed = ProcessedFiles.Any() && ProcessedFiles.All(x => x.Status == "Failed");

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Progress = 100;
                    IsProcessing = false;
                    IsCompleted = true;

                    if (allFailed)
                    {
                        Status = "Failed";

                        System.Windows.MessageBox.Show(
                            "Process failed. No PST file was compressed successfully.",
                            CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                    else
                    {
                        Status = "Completed";

                        System.Windows.MessageBox.Show(
                            "All PST File(s) compress successfully.",
                            CToolDetails.ToolName,
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);
                    }
                });
            }
            catch (OperationCanceledException)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Status = "Stopped by User";
                    IsProcessing = false;
                    IsCompleted = true;

                    foreach (var item in ProcessedFiles.Where(x => x.Status != "Completed" && x.Status != "Failed"))
                    {
                        item.Status = "Stopped by User";
                    }

                    System.Windows.MessageBox.Show("Process stopped by user.",
                        CToolDetails.ToolName,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    Status = "Failed";
                    IsProcessing = false;
                    IsCompleted = true;
                });
                CLogger.GetObject().WriteLog(ex.Message);
                System.Windows.MessageBox.Show(ex.Message, "Compress Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private List<string> GetSelectedFolderPathsForPst(string pstPath)
        {
            var result = new List<string>();

            foreach (var node in _nodes)
            {
                CollectSelectedFolders(node, pstPath, result);
            }

            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        private void CollectSelectedFolders(SourceNode node, string pstPath, List<string> result)
        {
            if (!string.IsNullOrWhiteSpace(node.FolderPath) &&
                node.FolderPath.StartsWith(pstPath, StringComparison.OrdinalIgnoreCase) &&
                node.IsSelected)
            {
                result.Add(node.FolderPath);
            }

            foreach (var child in node.Children)
            {
                CollectSelectedFolders(child, pstPath, result);
            }
        }
       
        private FolderInfo GetFolderByPath(FolderInfo rootFolder, string relativePath)
        {
            var current = rootFolder;
            var parts = relativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                current = current.GetSubFolder(part);
                if (current == null)
                    return null;
            }

            return current;
        }
        private FolderInfo GetOrCreateOutputFolder(FolderInfo rootFolder, string relativePath)
        {
            var current = rootFolder;
            var parts = relativePath.Split('\\', StringSplitOptions.RemoveEmptyEntries);

            foreach (var part in parts)
            {
                var next = current.GetSubFolder(part);

                current = next ?? current.AddSubFolder(part);
            }

            return current;
        }
        private void ProcessFolderItems(PersonalStorage inputPst, FolderInfo inputFolder, FolderInfo outputFolder, ProcessedFileInfo gridRow, int totalItems)
        {
            try
            {
                LicenseController ctrLicenceController = new LicenseController(CToolDetails.ToolId, CToolDetails.ToolName);
                ToolVersion eToolLicenceStatus = ctrLicenceController.GetLicenceStatus(150000);

                ApplyFolderContainerClass(inputFolder, outputFolder);

                HashSet<string> localDuplicateChecker = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                int compressedItemCount = 0;
                var messageInfos = inputFolder.EnumerateMessages().ToList();
                foreach (MessageInfo mi in messageInfos)
                {
                    try
                    {
                        // The trial version compresses at most 20 items per folder
                        if (eToolLicenceStatus == ToolVersion.TRIAL_VERSION && compressedItemCount >= 20)
                        {
                            break;
                        }

                        _cts.Token.ThrowIfCancellationRequested();

                        using (var msg = inputPst.ExtractMessage(mi))
                        {
                            if (IsDateFilterApplied && !IsWithinSelectedDateRange(msg)) continue;

                            if (_skipDuplicateItems)
                            {
                                string key = GetDuplicateKey(msg);

                                if (!string.IsNullOrWhiteSpace(key))
                                {
                                    if (localDuplicateChecker.Contains(key))
                                    {
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            gridRow.DuplicateItems++;
                                            ProcessedCount++;
                                            Progress = totalItems == 0 ? 0 :
                                                Math.Min(100.0, ProcessedCount * 100.0 / totalItems);
                                        });

                                        continue;
                                    }

                                    localDuplicateChecker.Add(key);
                                }
                            }

                            bool isTypeSelected = ShouldApplyAttachmentAction(msg);
                            int matchedAttachments = isTypeSelected ? GetMatchedAttachmentCount(msg) : 0;

                            if (isTypeSelected)
                            {
                                if (_removeRepliedMailText) RemoveReplyText(msg);

                                if (_isRemoveAttachments)
                                    RemoveOnlyMatchedAttachments(msg);
                                else if (_isRemoveAndSaveAttachments)
                                {
                                    SaveAttachments(msg, gridRow.FileName, false);
                                    RemoveOnlyMatchedAttachments(msg);
                                }
                                else if (_isCompressAttachments)
                                    CompressAttachmentsInsideMessage(msg);
                                else if (_isRemoveAndCompressAttachments)
                                {
                                    SaveAttachments(msg, gridRow.FileName, true);
                                    RemoveOnlyMatchedAttachments(msg);
                                }
                            }

                            outputFolder.AddMessage(msg);
                            compressedItemCount++;

                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                gridRow.SuccessCount++;
                                gridRow.AttachmentCount += matchedAttachments;
                                ProcessedCount++;
                                Progress = totalItems == 0 ? 0 :
                                    Math.Min(100.0, ProcessedCount * 100.0 / totalItems);
                            });
                        }


                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            gridRow.FailCount++;
                        });
                        CLogger.GetObject().WriteLog(ex.Message);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A folder that cannot be read counts as a failure on the file's row.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    gridRow.FailCount++;
                });
                CLogger.GetObject().WriteLog(ex.Message);
            }
        }

        private void SaveAttachments(MapiMessage msg, string pstFileName, bool compress)
        {
            if (msg.Attachments == null || msg.Attachments.Count == 0) return;

            string pstName = System.IO.Path.GetFileNameWithoutExtension(pstFileName);
            string rootFolder = System.IO.Path.Combine(DestinationPath, pstName + "_Attachments");
            System.IO.Directory.CreateDirectory(rootFolder);

            string subject = string.IsNullOrWhiteSpace(msg.Subject) ? "No_Subject" : msg.Subject;
            string emailFolder = System.IO.Path.Combine(rootFolder, MakeSafeFileName(subject));
            System.IO.Directory.CreateDirectory(emailFolder);

            // Messages with the same subject share a folder, so a name saved there before gets a
            // numbered neighbour instead of being replaced.
            for (int i = 0; i < msg.Attachments.Count; i++)
            {
                var att = msg.Attachments[i];

                string fileName = GetAttachmentFileName(att, i);

                string safeName = MakeSafeFileName(fileName);

                byte[] bytes = att.BinaryData;

                if (bytes == null || bytes.Length == 0)
                {
                    CLogger.GetObject().WriteLog(
                        "Attachment skipped because BinaryData is null/empty | Subject=" + msg.Subject + " | Attachment=" + safeName);
                    continue;
                }

                if (compress)
                {
                    string zipPath = ViewPageViewModel.GetUniqueOutputPath(System.IO.Path.Combine(
                        emailFolder,
                        System.IO.Path.GetFileNameWithoutExtension(safeName) + ".zip"));

                    CreateZipFromBytes(zipPath, safeName, bytes);
                }
                else
                {
                    string outputFilePath = ViewPageViewModel.GetUniqueOutputPath(System.IO.Path.Combine(emailFolder, safeName));
                    System.IO.File.WriteAllBytes(outputFilePath, bytes);
                }
            }
        }
        private void CompressAttachmentsInsideMessage(MapiMessage msg)
        {
            if (msg.Attachments == null || msg.Attachments.Count == 0) return;

            List<(string FileName, byte[] ZipBytes)> zipAttachments = new();

            for (int i = msg.Attachments.Count - 1; i >= 0; i--)
            {
                var att = msg.Attachments[i];

                string fileName = GetAttachmentFileName(att, i);
                string safeFileName = MakeSafeFileName(fileName);

                byte[] originalBytes = att.BinaryData;

                // Skip invalid attachments
                if (originalBytes == null || originalBytes.Length == 0)
                {
                    CLogger.GetObject().WriteLog(
                        "Attachment skipped from compression because BinaryData is null/empty | Subject=" + msg.Subject + " | Attachment=" + safeFileName);
                    continue;
                }

                byte[] zipBytes = CreateZipBytes(safeFileName, originalBytes);

                string zipFileName = System.IO.Path.GetFileNameWithoutExtension(safeFileName) + ".zip";

                zipAttachments.Add((zipFileName, zipBytes));

                msg.Attachments.RemoveAt(i);
            }

            // Add zip files back
            foreach (var zip in zipAttachments)
            {
                msg.Attachments.Add(zip.FileName, zip.ZipBytes);
            }
        }
        private byte[] CreateZipBytes(string fileName, byte[] fileBytes)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("File name is required.", nameof(fileName));

            if (fileBytes == null || fileBytes.Length == 0)
                throw new ArgumentException("File bytes are null or empty.", nameof(fileBytes));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                {
                    ZipArchiveEntry entry = archive.CreateEntry(fileName, CompressionLevel.Optimal);

                    using (Stream entryStream = entry.Open())
                    {
                        entryStream.Write(fileBytes, 0, fileBytes.Length);
                    }
                }

                return memoryStream.ToArray();
            }
        }
        void CreateZipFromBytes(string zipPath, string fileName, byte[] fileBytes)
        {
            using (var zipStream = new System.IO.FileStream(zipPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            using (var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create))
            {
                var entry = archive.CreateEntry(fileName, System.IO.Compression.CompressionLevel.Optimal);

                using (var entryStream = entry.Open())
                {
                    entryStream.Write(fileBytes, 0, fileBytes.Length);
                }
            }
        }
        private string GetAttachmentFileName(MapiAttachment attachment, int index)
        {
            string fileName = null;

            // LongFileName = original attachment name like abc.pdf
            if (!string.IsNullOrWhiteSpace(attachment.LongFileName))
            {
                fileName = attachment.LongFileName;
            }

            // Some PST attachments keep original name in FileName instead
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = attachment.FileName;
            }

            // Final fallback only if no original name exists
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = $"Attachment_{index + 1}";
            }

            return fileName;
        }
        private string MakeSafeFileName(string name)
        {
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }

            return name;
        }
        private bool ShouldEmptyFolder(string relativePath)
        {
            string path = relativePath.Trim().ToLowerInvariant();

            if (_emptyDeletedItemsFolder)
            {
                if (path == "deleted items" ||
                    path.StartsWith("deleted items\\") ||
                    path == "deleted" ||
                    path.StartsWith("deleted\\"))
                    return true;
            }

            if (_emptyJunkItemsFolder)
            {
                if (path == "junk email" ||
                    path.StartsWith("junk email\\") ||
                    path == "junk items" ||
                    path.StartsWith("junk items\\") ||
                    path == "junk" ||
                    path.StartsWith("junk\\"))
                    return true;
            }

            return false;
        }
        private bool ShouldApplyAttachmentAction(MapiMessage msg)
        {
            if (msg == null) return false;

            return msg.SupportedType switch
            {
                MapiItemType.Message => _isMailChecked,
                MapiItemType.Calendar => _isCalendarChecked,
                MapiItemType.Contact => _isContactChecked,
                MapiItemType.Task => _isTaskChecked,
                MapiItemType.Journal => _isJournalChecked,
                _ => false
            };
        }
        private bool IsWithinSelectedDateRange(MapiMessage msg)
        {
            if (_dateRanges == null || _dateRanges.Count == 0) return true;

            DateTime itemDate = GetItemDate(msg);

            foreach (var range in _dateRanges)
            {
                DateTime start =
                    range.StartDate.Date;

                DateTime end =
                    range.EndDate.Date
                       .AddDays(1)
                       .AddTicks(-1);

                if (itemDate >= start && itemDate <= end)
                    return true;
            }

            return false;
        }
        private DateTime GetItemDate(MapiMessage msg)
        {
            if (msg == null) return DateTime.MinValue;

            try
            {
                switch (msg.SupportedType)
                {
                    case MapiItemType.Message:
                        if (msg.DeliveryTime != DateTime.MinValue) return msg.DeliveryTime;
                        if (msg.ClientSubmitTime != DateTime.MinValue) return msg.ClientSubmitTime;
                        break;

                    case MapiItemType.Calendar:
                        if (msg.ToMapiMessageItem() is MapiCalendar cal && cal.StartDate != DateTime.MinValue) return cal.StartDate;
                        break;

                    case MapiItemType.Task:
                        if (msg.ToMapiMessageItem() is MapiTask task)
                        {
                            if (task.StartDate != DateTime.MinValue) return task.StartDate;
                            if (task.DueDate != DateTime.MinValue) return task.DueDate;
                        }
                        break;

                    case MapiItemType.Journal:
                        if (msg.ToMapiMessageItem() is MapiJournal journal && journal.StartTime != DateTime.MinValue) return journal.StartTime;
                        break;
                }
            }
            catch { }

            if (msg.DeliveryTime != DateTime.MinValue) return msg.DeliveryTime;
            if (msg.ClientSubmitTime != DateTime.MinValue) return msg.ClientSubmitTime;
            return DateTime.MinValue;
        }
        private long GetSizeLimitBytes()
        {
            double value = _fileSizeValue;

            if (_fileSizeUnit.Equals("GB", StringComparison.OrdinalIgnoreCase))
                return (long)(value * 1024 * 1024 * 1024);

            return (long)(value * 1024 * 1024);
        }
        private string GetDuplicateKey(MapiMessage msg)
        {
            if (msg == null)
                return "";

            List<string> parts = new List<string>();

            switch (msg.SupportedType)
            {
                case MapiItemType.Message:
                    parts.Add("MAIL");

                    if (IsDupFieldSelected("Mail", "Subject"))
                        parts.Add("SUB:" + NormalizeDuplicateValue(msg.Subject));

                    if (IsDupFieldSelected("Mail", "Mail Body"))
                        parts.Add("BODY:" + NormalizeDuplicateValue(msg.Body));

                    if (IsDupFieldSelected("Mail", "To"))
                        parts.Add("TO:" + NormalizeDuplicateValue(msg.Headers?["To"]));

                    if (IsDupFieldSelected("Mail", "From"))
                        parts.Add("FROM:" + NormalizeDuplicateValue(msg.SenderEmailAddress));

                    if (IsDupFieldSelected("Mail", "CC"))
                        parts.Add("CC:" + NormalizeDuplicateValue(msg.Headers?["CC"]));

                    if (IsDupFieldSelected("Mail", "BCC"))
                        parts.Add("BCC:" + NormalizeDuplicateValue(msg.Headers?["BCC"]));
                    
                    if (IsDupFieldSelected("Mail", "Attachment"))
                        parts.Add("ATT:" + (msg.Attachments?.Count.ToString() ?? "0"));

                    if (IsDupFieldSelected("Mail", "Sent Date"))
                        parts.Add("DATE:" + msg.DeliveryTime.ToString("yyyy-MM-dd HH:mm:ss"));

                    if (IsDupFieldSelected("Mail", "Sender Name"))
                        parts.Add("SENDER:" + NormalizeDuplicateValue(msg.SenderName));

                    if (IsDupFieldSelected("Mail", "Internet Message ID"))
                        parts.Add("MSGID:" + NormalizeDuplicateValue(msg.Headers?["Message-ID"]));

                    break;

                case MapiItemType.Contact:
                    parts.Add("CONTACT");

                    if (IsDupFieldSelected("Contact", "Full Name"))
                        parts.Add("NAME:" + NormalizeDuplicateValue(msg.Subject));

                    if (IsDupFieldSelected("Contact", "Email Address"))
                        parts.Add("EMAIL:" + NormalizeDuplicateValue(msg.Headers?["Email1Address"]));

                    if (IsDupFieldSelected("Contact", "Mobile Number"))
                        parts.Add("PHONE:" + NormalizeDuplicateValue(msg.Headers?["MobileTelephoneNumber"]));

                    if (IsDupFieldSelected("Contact", "Job Title"))
                        parts.Add("JOB:" + NormalizeDuplicateValue(msg.Headers?["JobTitle"]));

                    if (IsDupFieldSelected("Contact", "Company"))
                        parts.Add("COMPANY:" + NormalizeDuplicateValue(msg.Headers?["CompanyName"]));

                    if (IsDupFieldSelected("Contact", "Birthday"))
                        parts.Add("BIRTHDAY:" + NormalizeDuplicateValue(msg.Headers?["Birthday"]));

                    if (IsDupFieldSelected("Contact", "Categories"))
                    {
                        parts.Add("CAT:" + NormalizeDuplicateValue(msg.Categories != null ? string.Join(";", msg.Categories) : string.Empty));
                    }
                    break;

                case MapiItemType.Calendar:
                    parts.Add("CALENDAR");

                    if (IsDupFieldSelected("Calendar", "Subject"))
                        parts.Add("SUB:" + NormalizeDuplicateValue(msg.Subject));

                    if (IsDupFieldSelected("Calendar", "Start Date"))
                        parts.Add("START:" + GetItemDate(msg).ToString("yyyy-MM-dd HH:mm:ss"));

                    if (IsDupFieldSelected("Calendar", "Attachment"))
                        parts.Add("ATT:" + (msg.Attachments?.Count.ToString() ?? "0"));

                    if (IsDupFieldSelected("Calendar", "To"))
                        parts.Add("TO:" + NormalizeDuplicateValue(msg.Headers?["To"]));

                    if (IsDupFieldSelected("Calendar", "CC"))
                        parts.Add("CC:" + NormalizeDuplicateValue(msg.Headers?["CC"]));

                    if (IsDupFieldSelected("Calendar", "BCC"))
                        parts.Add("BCC:" + NormalizeDuplicateValue(msg.Headers?["BCC"]));

                    if (IsDupFieldSelected("Calendar", "From"))
                        parts.Add("FROM:" + NormalizeDuplicateValue(msg.SenderEmailAddress));

                    if (IsDupFieldSelected("Calendar", "Location"))
                        parts.Add("LOC:" + NormalizeDuplicateValue(msg.Headers?["Location"]));

                    if (IsDupFieldSelected("Calendar", "Categories"))
                    {
                        parts.Add("CAT:" + NormalizeDuplicateValue(msg.Categories != null ? string.Join(";", msg.Categories) : string.Empty));
                    }
                    break;

                case MapiItemType.Task:
                    parts.Add("TASK");

                    if (IsDupFieldSelected("Task", "Subject"))
                        parts.Add("SUB:" + NormalizeDuplicateValue(msg.Subject));

                    if (IsDupFieldSelected("Task", "Start Date"))
                        parts.Add("START:" + GetItemDate(msg).ToString("yyyy-MM-dd HH:mm:ss"));

                    if (IsDupFieldSelected("Task", "Body"))
                        parts.Add("BODY:" + NormalizeDuplicateValue(msg.Body));

                    if (IsDupFieldSelected("Task", "Due Date"))
                        parts.Add("DUE:" + NormalizeDuplicateValue(msg.Headers?["DueDate"]));

                    if (IsDupFieldSelected("Task", "Companies"))
                        parts.Add("COMPANY:" + NormalizeDuplicateValue(msg.Headers?["Companies"]));

                    if (IsDupFieldSelected("Task", "Status"))
                        parts.Add("STATUS:" + NormalizeDuplicateValue(msg.Headers?["Status"]));

                    if (IsDupFieldSelected("Task", "Attachment"))
                        parts.Add("ATT:" + (msg.Attachments?.Count.ToString() ?? "0"));

                    if (IsDupFieldSelected("Task", "Categories"))
                    {
                        parts.Add("CAT:" + NormalizeDuplicateValue(msg.Categories != null ? string.Join(";", msg.Categories) : string.Empty));
                    }
                    break;

                case MapiItemType.Note:
                    parts.Add("NOTE");

                    if (IsDupFieldSelected("Notes", "Body"))
                        parts.Add("BODY:" + NormalizeDuplicateValue(msg.Body));

                    if (IsDupFieldSelected("Notes", "Creation Date"))
                        parts.Add("DATE:" + msg.DeliveryTime.ToString("yyyy-MM-dd HH:mm:ss"));

                    if (IsDupFieldSelected("Notes", "Categories"))
                    {
                        parts.Add("CAT:" + NormalizeDuplicateValue(msg.Categories != null ? string.Join(";", msg.Categories) : string.Empty));
                    }

                    if (IsDupFieldSelected("Notes", "Size"))
                        parts.Add("SIZE:" + msg.Body?.Length.ToString());

                    break;

                case MapiItemType.Journal:
                    parts.Add("JOURNAL");

                    if (IsDupFieldSelected("Journals", "Subject"))
                        parts.Add("SUB:" + NormalizeDuplicateValue(msg.Subject));

                    if (IsDupFieldSelected("Journals", "Start"))
                        parts.Add("START:" + GetItemDate(msg).ToString("yyyy-MM-dd HH:mm:ss"));

                    if (IsDupFieldSelected("Journals", "Attachment"))
                        parts.Add("ATT:" + (msg.Attachments?.Count.ToString() ?? "0"));

                    if (IsDupFieldSelected("Journals", "Company"))
                        parts.Add("COMPANY:" + NormalizeDuplicateValue(msg.Headers?["Company"]));

                    if (IsDupFieldSelected("Journals", "Body"))
                        parts.Add("BODY:" + NormalizeDuplicateValue(msg.Body));

                    if (IsDupFieldSelected("Journals", "Categories"))
                    {
                        parts.Add("CAT:" + NormalizeDuplicateValue(msg.Categories != null ? string.Join(";", msg.Categories) : string.Empty));
                    }

                    if (IsDupFieldSelected("Journals", "Entry Types"))
                        parts.Add("ENTRY:" + NormalizeDuplicateValue(msg.Headers?["EntryType"]));

                    break;

                default:
                    return "";
            }

            if (parts.Count == 1)
                return "";

            return string.Join("|", parts).Trim().ToLowerInvariant();
        }
        private string NormalizeDuplicateValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();
        }
        private void RemoveReplyText(MapiMessage msg)
        {
            if (string.IsNullOrWhiteSpace(msg.Body)) return;

            string body = msg.Body;
            string[] markers = { "-----Original Message-----", "From:", "On ", "Sent:" };

            foreach (var marker in markers)
            {
                // A reply header starts a line, so "reason " or a quoted "From:" mid-line is kept.
                int index = body.IndexOf("\n" + marker, StringComparison.OrdinalIgnoreCase);

                if (index > 0)
                {
                    msg.Body = body.Substring(0, index).Trim();
                    break;
                }
            }
        }
        private void ApplyFolderContainerClass(FolderInfo sourceFolder, FolderInfo targetFolder)
        {
            try
            {
                string name = sourceFolder.DisplayName?.Trim().ToLower() ?? "";
                string containerClass = sourceFolder.ContainerClass;

                if (name.Contains("calendar") || name.Contains("appointment"))
                    containerClass = "IPF.Appointment";

                else if (name.Contains("contact"))
                    containerClass = "IPF.Contact";

                else if (name.Contains("task") || name.Contains("to-do"))
                    containerClass = "IPF.Task";

                else if (name.Contains("note"))
                    containerClass = "IPF.StickyNote";

                else if (name.Contains("journal"))
                    containerClass = "IPF.Journal";

                else if (string.IsNullOrWhiteSpace(containerClass))
                    containerClass = "IPF.Note";

                targetFolder.ChangeContainerClass(containerClass);
            }
            catch (Exception ex) { CLogger.GetObject().WriteLog(ex.Message); }
        }
        private void RemoveOnlyMatchedAttachments(MapiMessage msg)
        {
            if (msg.Attachments == null || msg.Attachments.Count == 0) return;

            //  Agar File Size / File Type checked nahi hai,
            // to Apply Related Action Mail, Calendar, etc mein sab attachments remove honge
            if (!_isFileSizeChecked && !_isFileTypeChecked)
            {
                msg.Attachments.Clear();
                return;
            }

            for (int i = msg.Attachments.Count - 1; i >= 0; i--)
            {
                var att = msg.Attachments[i];

                bool sizeMatch = true;
                bool typeMatch = true;

                if (_isFileSizeChecked)
                {
                    long limit = GetSizeLimitBytes();
                    long attachmentSize = att.BinaryData?.Length ?? 0;

                    if (_isUpToChecked)
                        sizeMatch = attachmentSize <= limit;

                    if (_isMoreThanChecked)
                        sizeMatch = attachmentSize > limit;
                }

                if (_isFileTypeChecked)
                {
                    string fileName = GetAttachmentFileName(att, i);

                    string extension = System.IO.Path.GetExtension(fileName)
                                        .TrimStart('.')
                                        .ToLowerInvariant();

                    List<string> extensions =
                        _fileTypes
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x =>
                            x.Replace(".", "")
                             .Trim()
                             .ToLowerInvariant())
                         .ToList();

                    bool found = extensions.Contains(extension);

                    if (_isIncludeFileTypeChecked)
                        typeMatch = found;

                    if (_isExcludeFileTypeChecked)
                        typeMatch = !found;
                }

                if (sizeMatch && typeMatch)
                {
                    msg.Attachments.RemoveAt(i);
                }
            }
        }
        private int GetMatchedAttachmentCount(MapiMessage msg)
        {
            if (msg.Attachments == null || msg.Attachments.Count == 0) return 0;

            if (!_isFileSizeChecked && !_isFileTypeChecked)
                return msg.Attachments.Count;

            int count = 0;

            for (int i = 0; i < msg.Attachments.Count; i++)
            {
                var att = msg.Attachments[i];

                bool sizeMatch = true;
                bool typeMatch = true;

                if (_isFileSizeChecked)
                {
                    long limit = GetSizeLimitBytes();
                    long attachmentSize = att.BinaryData?.Length ?? 0;

                    if (_isUpToChecked)
                        sizeMatch = attachmentSize <= limit;

                    if (_isMoreThanChecked)
                        sizeMatch = attachmentSize > limit;
                }

                if (_isFileTypeChecked)
                {
                    string fileName = GetAttachmentFileName(att, i);

                    string extension = System.IO.Path.GetExtension(fileName)
                                        .TrimStart('.')
                                        .ToLowerInvariant();

                    List<string> extensions =
                        _fileTypes
                        .Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(x =>
                            x.Replace(".", "")
                             .Trim()
                             .ToLowerInvariant())
                         .ToList();

                    bool found = extensions.Contains(extension);

                    if (_isIncludeFileTypeChecked)
                        typeMatch = found;

                    if (_isExcludeFileTypeChecked)
                        typeMatch = !found;
                }

                if (sizeMatch && typeMatch)
                    count++;
            }

            return count;
        }
        private bool IsDupFieldSelected(string category, string fieldName)
        {
            return _selectedDuplicateFields.ContainsKey(category) &&
                   _selectedDuplicateFields[category].Any(x => x.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
        }
        #endregion
    }
}
