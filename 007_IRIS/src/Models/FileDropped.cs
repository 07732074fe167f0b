namespace IRIS.Models
{
    using IRIS.Enum;
    using IRIS.Helpers;

    /// <summary>
    /// One row of the file grid: a dropped path and the state of its scan.
    /// </summary>
    public class FileDropped : ObservableObjectHelpers
    {
        private int rowId;
        public int RowId { get => rowId; set => SetProperty(ref rowId, value); }

        private int id;
        public int Id { get => id; set => SetProperty(ref id, value); }

        private string path;
        public string Path { get => path; set => SetProperty(ref path, value); }

        private bool isFinished;
        public bool IsFinished { get => isFinished; set => SetProperty(ref isFinished, value); }

        private string progress;
        public string Progress { get => progress; set => SetProperty(ref progress, value); }

        private FileStatus status;
        public FileStatus Status { get => status; set => SetProperty(ref status, value); }
    }
}
