using CommunityToolkit.Mvvm.ComponentModel;
using Guardian.Clients.GuardianServerService.Models.Tasks;
using Guardian.Components;
using Guardian.Helpers;
using Guardian.Models.Settings;

namespace Guardian.Models.Tasks
{
    /// <summary>
    /// A scheduled task as the Tasks page shows it. Rows are built once and updated in place. Times are kept as UTC and
    /// formatted on every read, so switching the time display relabels them without another fetch.
    /// </summary>
    public sealed partial class TaskRow : ObservableObject
    {
        private DateTime? _lastStartedUtc;
        private DateTime? _lastFinishedUtc;
        private bool? _lastFailed;
        private DateTime? _nextStartUtc;
        private TimeDisplay _display;

        /// <summary>
        /// Starting overrides the last run and result texts, so those are re-raised whenever it
        /// changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LastRunText), nameof(ResultText), nameof(ResultStatus))]
        private bool _isStarting;

        public TaskRow(TaskInformation info, TimeDisplay display)
        {
            Task = info.TaskName;
            Name = TaskDisplayName.For(info.TaskName);
            _display = display;
            Read(info);
        }

        public TaskEnum Task { get; }
        public string Name { get; }

        /// <summary>
        /// While starting, the previous start time is hidden rather than shown beside the new
        /// request.
        /// </summary>
        public string LastRunText => IsStarting ? "Starting…" : _lastStartedUtc is { } started ? Format(started) : "Not yet";

        public string NextRunText => _nextStartUtc is { } next ? Format(next) : "Not scheduled";

        public string ResultText => Result().Text;
        public UiStatus ResultStatus => Result().Status;

        public void Update(TaskInformation info)
        {
            Read(info);
            RaiseTexts();
        }

        public void SetDisplay(TimeDisplay display)
        {
            _display = display;
            RaiseTexts();
        }

        private void Read(TaskInformation info)
        {
            // Offsets are dropped here; everything stored is UTC, and local time is only derived
            // when formatting.
            _lastStartedUtc = info.LastStarted?.UtcDateTime;
            _lastFinishedUtc = info.LastFinished?.UtcDateTime;
            _lastFailed = info.LastFailed;
            _nextStartUtc = info.NextStart?.UtcDateTime;
        }

        /// <summary>
        /// What the last run amounted to, from when it last ran and whether it failed. A task that has never run reads
        /// as not run rather than as done.
        /// </summary>
        private (string Text, UiStatus Status) Result()
        {
            if (IsStarting)
                return ("Starting", UiStatus.Acc);
            if (_lastStartedUtc is not { } started)
                return ("Not run yet", UiStatus.Neutral);
            // A finish older than the start belongs to an earlier run, so the task counts as still
            // running, e.g. started 10:05 and finished 09:58.
            if (_lastFinishedUtc is not { } finished || finished < started)
                return ("Running", UiStatus.Acc);
            // Only an explicit failure reads as failed; a null outcome after a finish counts as
            // completed.
            return _lastFailed == true ? ("Failed", UiStatus.Err) : ("Completed", UiStatus.Ok);
        }

        /// <summary>
        /// A full date and time is only worth it when the timestamp is not today. A run that finished this morning shows
        /// as just the time — the date read again would say nothing new.
        /// </summary>
        private string Format(DateTime utc)
        {
            // Both shows two lines, UTC first and then ship time, each judged separately for
            // whether it is today.
            if (_display == TimeDisplay.Both)
                return Format(utc, TimeDisplay.Utc) + "\n" + Format(utc, TimeDisplay.ShipTime);

            return Format(utc, _display);
        }

        private static string Format(DateTime utc, TimeDisplay display)
        {
            // Today is compared in the same clock as the shown value, so 23:30 UTC can be today in
            // UTC but tomorrow locally.
            bool isToday = (display == TimeDisplay.ShipTime ? utc.ToLocalTime() : utc).Date
                == (display == TimeDisplay.ShipTime ? DateTime.Now : DateTime.UtcNow).Date;

            return isToday
                ? TimeText.Time(utc, display)
                : TimeText.DateTime(utc, display);
        }

        public override string ToString()
            => $"{Name}, {ResultText}, last run {LastRunText}, next run {NextRunText}";

        /// <summary>
        /// Every derived text depends on the stored times or display, so all four are raised
        /// together after any change.
        /// </summary>
        private void RaiseTexts()
        {
            OnPropertyChanged(nameof(LastRunText));
            OnPropertyChanged(nameof(NextRunText));
            OnPropertyChanged(nameof(ResultText));
            OnPropertyChanged(nameof(ResultStatus));
        }
    }
}
