/*
 * Keeps the main window's list of files to scan. Paths come from a drop, or from the executables
 * of all services or running processes, and each becomes a row in FilesDropped. The row is then
 * hashed and checked through IIrisService, and uploaded when the hash is unknown. Each DropFiles
 * call handles its queued rows one at a time. All calls share CurrentInProgressCount, which holds
 * the number of rows being checked at five or fewer, and IsAbortAll, which AbortAllProcess sets to
 * stop every loop. A row's status is the service's outcome text mapped by GetFileStatusValue.
 * Deleting or clearing rows renumbers them through ArrangeIds and swaps in a new collection.
 */
namespace IRIS.ViewModels
{
    using IRIS.Commands;
    using IRIS.Enum;
    using IRIS.Helpers;
    using IRIS.Helpers.Security;
    using IRIS.Models;
    using IRIS.Models.Api;
    using IRIS.Services;
    using IRIS.Views;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Input;

    public class MainWindowViewModel : ObservableObjectHelpers
    {
        #region Properties

        private readonly IIrisService _irisService;

        /// <summary>
        /// A new command is built on each read. Its string argument is ignored and the selected Row
        /// is deleted.
        /// </summary>
        public ICommand DeleteItemSelectedCommand => new GalaSoft.MvvmLight.Command.RelayCommand<string>((s) => DeleteSelectedItem(Row));

        public ICommand RemoveLinesCommand { get; }
        public ICommand AbortProcessesCommand { get; }
        public ICommand CheckAllServicesCommand { get; }
        public ICommand CheckAllProcessesCommand { get; }

        public GalaSoft.MvvmLight.Command.RelayCommand<DragEventArgs> DroppedFileCommand { get; }

        public ObservableCollection<FileDropped> _filesDropped;

        public ObservableCollection<FileDropped> FilesDropped
        {
            get { return _filesDropped; }
            set { SetProperty(ref _filesDropped, value); }
        }

        private FileDropped row;

        public FileDropped Row
        {
            get { return row; }
            set { SetProperty(ref row, value); }
        }

        /// <summary>
        /// Set by AbortAllProcess and read by every running DropFiles loop. A new drop clears it
        /// through this field, so no change notice is raised for that.
        /// </summary>
        private bool isAbortAll;

        public bool IsAbortAll
        {
            get { return isAbortAll; }
            set { SetProperty(ref isAbortAll, value); }
        }

        /// <summary>
        /// Counts rows being checked across all DropFiles calls. It is raised when a row starts and
        /// lowered when the row finishes, is skipped for size or fails to open. AbortAllProcess
        /// resets it to zero.
        /// </summary>
        private int currentInProgressCount;

        public int CurrentInProgressCount
        {
            get { return currentInProgressCount; }
            set { SetProperty(ref currentInProgressCount, value); }
        }

        private string _imagePath;

        public string ImagePath
        {
            get { return _imagePath; }
            set { SetProperty(ref _imagePath, value); }
        }

        private string statusProgress;

        public string StatusProgress
        {
            get { return statusProgress; }
            set { SetProperty(ref statusProgress, value); }
        }

        #endregion Properties

        /// <summary>
        /// Leaves FilesDropped and every command null, since only the other constructor sets them
        /// up.
        /// </summary>
        public MainWindowViewModel()
        {
        }

        public MainWindowViewModel(IIrisService irisService)
        {
            ImagePath = "../resources/brasavio.png";

            _irisService = irisService;
            FilesDropped = new ObservableCollection<FileDropped>();
            DroppedFileCommand = new GalaSoft.MvvmLight.Command.RelayCommand<DragEventArgs>(DropFiles);

            RemoveLinesCommand = new CommandHandler(ClearLines);
            AbortProcessesCommand = new CommandHandler((parameter) => AbortAllProcess());
            CheckAllServicesCommand = new CommandHandler((parameter) => AddAllServices());

            CheckAllProcessesCommand = new CommandHandler((parameter) => AddAllProcesses());
        }

        #region Methods

        /// <summary>
        /// Takes either the drag event of a drop or a string array of paths, as AddAllServices and
        /// AddAllProcesses pass. It is async void, so callers don't wait for it, and exceptions in
        /// the scan loop end in the empty catch. It returns only once every row in the list is
        /// finished.
        /// </summary>
        public async void DropFiles(object parameter)
        {
            try
            {
                // With no settings, duplicate paths are skipped.
                var skipDuplicateEntries = SettingsHelper.GetSettings() != null
               ? SettingsHelper.GetSettings().AvoidIdenticalEntries
               : true;

                // One response object is shared by every row of this call. Each row sets its
                // outcome, by upload or by copying the hash answer, before that outcome is read
                // for the row's status.
                var scanFileResponse = new ScanFileResponse();

                string[] files = (parameter as DragEventArgs) is { } e
               ? e.Data.GetData(DataFormats.FileDrop) as string[]
               : parameter as string[];

                if (files is null)
                    return;

                foreach (var file in files)
                {
                    // A path counts as a duplicate when any existing row's path contains it as a
                    // substring. For example, C:\a.exe is skipped when a row for C:\a.exe.bak
                    // exists.
                    if (skipDuplicateEntries && FilesDropped.Any(a => a.Path.Contains(file)))
                        continue;

                    // RowId is zero-based and Id one-based, so the fourth row gets RowId 3 and Id
                    // 4.
                    var filedropped = new FileDropped
                    {
                        RowId = FilesDropped.Count,
                        Id = FilesDropped.Count + 1,
                        Path = file,
                        IsFinished = false,
                        Progress = "",
                        Status = FileStatus.Queued,
                    };

                    FilesDropped.Add(filedropped);
                    isAbortAll = false;
                }

                UpdateStatus();

                // OrderBy gathers and sorts the matching rows when the loop starts. Rows still
                // queued by other drops at that moment are included, and rows added afterwards are
                // not.
                var files_queue = FilesDropped.Where(a => a.Status == FileStatus.Queued && !a.IsFinished).OrderBy(a => a.Id);
                foreach (var data in files_queue)
                {
                    // Waits at least one second before every row, then keeps waiting while five or
                    // more rows are in progress across all drops.
                    do
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    } while (CurrentInProgressCount >= 5);
                    if (IsAbortAll)
                        break;

                    CurrentInProgressCount++;
                    UpdateStatus();

                    data.Status = FileStatus.Pending;
                    data.Progress = "Hash Checking";

                    using FileStream localFileStream = OpenForScan(data);
                    // When OpenForScan gives null it has already finished the row and lowered the
                    // counter.
                    if (localFileStream is null)
                        continue;

                    // Computing the hash reads the whole stream, so even files over the limit are
                    // read once. Length still gives the full size afterwards.
                    var localFileHash = CryptoHelper.CalcSHA256HashString(localFileStream);
                    var localFileSize = localFileStream.Length;

                    // The limit is ten units of 1,048,576 bytes. A file of 10,485,760 bytes gives
                    // exactly 10 and is scanned, while one byte more is skipped.
                    if (ConvertBytesToMegabytes(localFileStream.Length) > 10)
                    {
                        data.IsFinished = true;
                        data.Progress = "Skipped Scanning due to filesize";
                        data.Status = FileStatus.Error;
                        CurrentInProgressCount--;
                        continue;
                    }
                    // Any abort check ends the whole drop, and the wait and the report still run; the
                    // in-flight counter is not decremented for this row, AbortAllProcess resets it.
                    if (IsAbortAll)
                        break;

                    // Asks up to 11 times while the answer stays HASH_CHECK_PENDING.
                    var checkHash = await _irisService.CheckHashRepeat(new CheckHashRequest { hash = localFileHash }, 10);
                    if (IsAbortAll)
                        break;

                    // Only HASH_CHECKED_UNKNOWN leads to an upload. Any other answer, errors
                    // included, becomes the row's final status.
                    if (GetFileStatusValue(checkHash.outcome) == FileStatus.Unknown)
                    {
                        data.Progress = "Uploading File";

                        // Writes the row back where it is now so the collection raises a change for
                        // it; a row deleted meanwhile is not written.
                        if (FilesDropped.IndexOf(data) is var index and >= 0)
                            FilesDropped[index] = data;

                        // Uploads by the stream's full path and names the file by its last path
                        // segment.
                        scanFileResponse = await _irisService.ScanFile(new ScanFileRequest
                        {
                            hash = localFileHash,
                            filesize = localFileSize.ToString(),
                            filename = Path.GetFileName(localFileStream.Name),
                            path = localFileStream.Name
                        });
                        if (IsAbortAll)
                            break;

                        // Pending covers HASH_CHECK_PENDING and FILE_SCAN_PENDING. The row then
                        // waits three minutes before the repeated upload, which tries up to ten
                        // more times at the settings pause.
                        if (GetFileStatusValue(scanFileResponse.outcome) == FileStatus.Pending)
                        {
                            data.Progress = "Rechecking hash";
                            if (FilesDropped.IndexOf(data) is var indexNow and >= 0)
                                FilesDropped[indexNow] = data;
                            if (IsAbortAll)
                                break;
                            await Task.Delay(TimeSpan.FromMinutes(3));
                            scanFileResponse = await _irisService.ScanFileRepeat(new ScanFileRequest
                            {
                                hash = localFileHash,
                                filesize = localFileSize.ToString(),
                                filename = Path.GetFileName(localFileStream.Name),
                                path = localFileStream.Name
                            }, 10);
                        }
                    }
                    else
                        scanFileResponse.outcome = checkHash.outcome;

                    if (IsAbortAll)
                        break;

                    // Worked case: HASH_CHECKED_CLEAN gives Clean. RESPONSE_IS_NULL matches no
                    // case, so the row is marked finished but its status stays Queued.
                    data.IsFinished = true;
                    data.Progress = "Finished";
                    data.Status = GetFileStatusValue(scanFileResponse.outcome);
                    CurrentInProgressCount--;
                    UpdateStatus();
                    // The setting named AutomaticallyDeleteInfectedFiles removes the row from the
                    // list, after a one-second pause so the result can be seen, as deleting the row
                    // does, so the rest are renumbered.
                    if (SettingsHelper.GetSettings() != null && SettingsHelper.GetSettings().AutomaticallyDeleteInfectedFiles && data.Status == FileStatus.Dirty)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1));
                        DeleteSelectedItem(data);
                    }

                    UpdateStatus();
                }
            }
            catch { }

            // Waits until every row in the list is finished, rows from other drops included.
            do
                await Task.Delay(TimeSpan.FromSeconds(1));
            while (FilesDropped.Where(a => !a.IsFinished).Any());

            // The report only opens when an abort has happened, the list still holds rows (Clear
            // all empties it) and no window named ScanReport is already open.
            if (!IsWindowOpen<Window>("ScanReport") && IsAbortAll && FilesDropped.Any())
            {
                // The counts go in the order ScanReportViewModel reads them: finished, Dirty,
                // Clean, Cancelled.
                ScanReportViewModel scanReportViewModel = new ScanReportViewModel(new int[] {
                FilesDropped.Where(a=>a.IsFinished).Count(),
                FilesDropped.Where(a => a.IsFinished && a.Status == FileStatus.Dirty).Count(),
                FilesDropped.Where(a => a.IsFinished && a.Status == FileStatus.Clean).Count(),
                FilesDropped.Where(a => a.IsFinished && a.Status == FileStatus.Cancelled).Count() });

                ScanReport win = new ScanReport
                {
                    DataContext = scanReportViewModel,
                    Topmost = true
                };
                win.Show();
            }
        }

        /// <summary>
        /// Null and unlisted text map to Queued. Text containing "exception" in any case, such as
        /// the answers IrisService builds from a caught exception, maps to ErrorUnknown.
        /// </summary>
        private FileStatus GetFileStatusValue(string outcome)
        {
            return outcome switch
            {
                "HASH_CHECK_PENDING" => FileStatus.Pending,
                "FILE_SCAN_PENDING" => FileStatus.Pending,
                "HASH_CHECKED_CLEAN" => FileStatus.Clean,
                "HASH_CHECKED_DIRTY" => FileStatus.Dirty,
                "HASH_CHECKED_UNKNOWN" => FileStatus.Unknown,
                "ERROR_HASH_INVALID" => FileStatus.Invalid,
                "ERROR_HASH_MISMATCH" => FileStatus.Mismatch,
                "ERROR_FILE_UPLOAD" => FileStatus.Error,
                "ERROR_UNKNOWN" => FileStatus.ErrorUnknown,
                var a when a != null && a.ToLower().Contains("exception") => FileStatus.ErrorUnknown,
                _ => FileStatus.Queued,
            };
        }

        /// <summary>
        /// Opens the row's file. A file that cannot be opened (gone, locked or denied) finishes its
        /// row as an error, like a file skipped for its size, and gives null.
        /// </summary>
        private FileStream OpenForScan(FileDropped data)
        {
            try
            {
                return File.OpenRead(data.Path);
            }
            catch (Exception ex)
            {
                data.IsFinished = true;
                data.Progress = ex.Message;
                data.Status = FileStatus.Error;
                CurrentInProgressCount--;
                return null;
            }
        }

        /// <summary>
        /// Divides by 1024 twice in float, so 5,242,880 bytes gives 5.0.
        /// </summary>
        private double ConvertBytesToMegabytes(long bytes)
        {
            try { return (bytes / 1024f) / 1024f; }
            catch { return 0; }
        }

        /// <summary>
        /// Takes the row itself and ignores null or anything that is not a FileDropped. After
        /// removing the row it renumbers the rest and puts a new collection in FilesDropped, so the
        /// bound view sees the property change.
        /// </summary>
        public void DeleteSelectedItem(object parameter)
        {
            try
            {
                if (parameter is null)
                    return;

                if ((parameter as FileDropped) is not { } file)
                    return;

                FilesDropped.Remove(file);
                FilesDropped = ArrangeIds(FilesDropped.ToList());
                UpdateStatus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Renumbers the rows in place by their old RowId order, starting from RowId 0 and Id 1.
        /// The returned collection keeps the list's own order. Example: RowIds 0, 2, 3 left after a
        /// delete become 0, 1, 2 with Ids 1, 2, 3. An empty list gives a new empty collection.
        /// </summary>
        private ObservableCollection<FileDropped> ArrangeIds(List<FileDropped> filesdropped)
        {
            int initialRowId = 1;
            if (!filesdropped.Any())
                return new ObservableCollection<FileDropped>();

            filesdropped.OrderBy(a => a.RowId).ToList().ForEach(a =>
            {
                a.RowId = initialRowId - 1;
                a.Id = initialRowId++;
            });
            return new ObservableCollection<FileDropped>(filesdropped);
        }

        /// <summary>
        /// The parameter's text must parse as a bool. True aborts everything and empties the list.
        /// False drops only finished rows that are Clean or were skipped for size, whose Progress
        /// mentions "filesize". A null or non-bool parameter throws inside the try and nothing
        /// changes.
        /// </summary>
        private void ClearLines(object parameter)
        {
            try
            {
                if (Boolean.Parse(parameter.ToString()))
                {
                    AbortAllProcess();
                    FilesDropped = new ObservableCollection<FileDropped>();
                }
                else
                {
                    List<FileDropped> filesdropped = FilesDropped.ToList();
                    filesdropped.RemoveAll(a => a.IsFinished && ((a.Status == FileStatus.Clean) || a.Progress.Contains("filesize")));

                    FilesDropped = ArrangeIds(filesdropped);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only unfinished rows still Queued or Pending become Cancelled. The flag makes each
        /// running DropFiles loop break at its next check, and the counter drops to zero at once.
        /// With an empty list nothing is set.
        /// </summary>
        private void AbortAllProcess()
        {
            try
            {
                if (!FilesDropped.Any())
                    return;

                FilesDropped.ToList().ForEach(a =>
                {
                    if (!a.IsFinished)
                    {
                        if (a.Status == FileStatus.Queued || a.Status == FileStatus.Pending)
                        {
                            a.IsFinished = true;
                            a.Status = FileStatus.Cancelled;
                            a.Progress = "Stopped";
                        }
                    }
                });
                IsAbortAll = true;
                CurrentInProgressCount = 0;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads every Windows service's PathName through WMI and keeps only the executable part,
        /// then drops all the paths as one batch. Example: "C:\Svc\a.exe" -k net loses its leading
        /// quote and is cut after .exe to C:\Svc\a.exe.
        /// </summary>
        private void AddAllServices()
        {
            try
            {
                List<string> paths = new List<string>();
                ManagementClass serviceClass = new ManagementClass("Win32_Service");
                ManagementObjectCollection serviceInstances = serviceClass.GetInstances();
                foreach (var service in serviceInstances)
                {
                    if (service.GetPropertyValue("PathName") == null)
                        continue;
                    var path = service.GetPropertyValue("PathName").ToString().Trim('"');
                    // The search is case-sensitive, so a path with .EXE and no lowercase .exe is
                    // kept whole, arguments and all.
                    var indexOfexe = path.IndexOf(".exe");
                    if (indexOfexe >= 0)
                    {
                        path = path.Substring(0, indexOfexe + 4);
                    }
                    if (!paths.Contains(path))
                        paths.Add(path);
                }
                // Sorts the paths, then drops any that differ only in case, keeping the first.
                paths = paths.OrderBy(a => a).ToList().Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                // Not awaited, so DropFiles runs on by itself.
                DropFiles(paths.ToArray());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Collects the main-module file of every running process. Processes whose module can't be
        /// read, for lack of access or because they have exited, are skipped by the inner catch.
        /// </summary>
        private async void AddAllProcesses()
        {
            try
            {
                List<string> paths = new List<string>();
                List<Process> processes = Process.GetProcesses().ToList();
                // The lambdas contain no await, so each runs to its end synchronously as Select is
                // enumerated, and two never touch the list at once.
                await Task.WhenAll(processes.Select(async process =>
                {
                    try
                    {
                        var path = process?.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(path) && !paths.Contains(path))
                            paths.Add(path);
                    }
                    catch
                    { }
                }));

                paths = paths.OrderBy(a => a).ToList().Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                DropFiles(paths.ToArray());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Queued counts every unfinished row, scanning ones included. Example: with 3 rows and a
        /// counter of 4 the status shows 3 Scanning. Only one is taken off, so a larger gap still
        /// shows.
        /// </summary>
        private void UpdateStatus()
        {
            try
            {
                int CurrentInScanning = CurrentInProgressCount > FilesDropped.Count ? CurrentInProgressCount - 1 : CurrentInProgressCount;
                StatusProgress =
            $"{FilesDropped.Count} Files. " +
            $"{FilesDropped.Count - (FilesDropped.Where(a => a.IsFinished).Count())} Queued. " +
            $"{CurrentInScanning} Scanning. " +
            $"{FilesDropped.Where(a => a.IsFinished).Count()} Finished.";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Matches on the window's Name, not its title. An empty name asks whether any window of
        /// type T is open.
        /// </summary>
        public static bool IsWindowOpen<T>(string name = "") where T : Window
        {
            return string.IsNullOrEmpty(name)
               ? Application.Current.Windows.OfType<T>().Any()
               : Application.Current.Windows.OfType<T>().Any(w => w.Name.Equals(name));
        }

        #endregion Methods
    }
}
