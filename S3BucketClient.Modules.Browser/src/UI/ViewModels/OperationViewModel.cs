/*
 * Tracks the lifecycle and progress of one queued operation for display. The queue in
 * OperationsViewModel calls MarkRunning once a slot and the total size are known, feeds byte
 * counts through ReportProgress, and ends with MarkSucceeded or MarkFailed. ApplySync instead
 * takes the state of a sync run. Every State set raises notifications for the derived flags and
 * texts. The stopwatch started in MarkRunning supplies speed, time left and the completion time.
 * Cancel only signals the token; the work holding that token must observe it.
 */
using System.Diagnostics;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>
/// One file operation (copy, upload, download, restore, sync), tracked in the
/// operations queue together with its progress. The queue runs the operations
/// itself; this view model only knows how the operation is doing.
/// </summary>
public sealed class OperationViewModel : ViewModelBase
{
    /// <summary>
    /// Its token is passed to the slot wait, the measure step and the work. Cancelling a queued
    /// operation therefore ends it before it runs.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Started in MarkRunning and stopped on success or failure. Its elapsed time drives the speed,
    /// the time left and the completion message.
    /// </summary>
    private readonly Stopwatch _stopwatch = new();
    private OperationState _state;
    private string? _message;
    private long _totalBytes;
    private long _doneBytes;
    private double _percentage;
    private bool _isIndeterminate;
    /// <summary>
    /// "–" marks an unknown value. It stays until ReportProgress has a positive total, and for
    /// speed and time left also half a second of data.
    /// </summary>
    private string _percentageDisplay = "–";
    private string _speedDisplay = "–";
    private string _timeLeftDisplay = "–";

    public OperationViewModel(int number, OperationKind kind, string source, string destination)
    {
        Number = number;
        Kind = kind;
        Source = source;
        Destination = destination;
        Message = Strings.Waiting;
        // The command is enabled only while the operation is queued or running.
        CancelCommand = ReactiveCommand.Create(
            Cancel,
            this.WhenAnyValue(operation => operation.IsFinished, isFinished => !isFinished));
    }

    /// <summary>Number of the operation in the browser, e.g. "#147".</summary>
    public int Number { get; }

    public OperationKind Kind { get; }

    public string Title => Kind.ToString();

    public string NumberDisplay => $"#{Number}";

    public string Icon => Kind switch
    {
        OperationKind.Upload => "Icon.UploadLine",
        OperationKind.Download => "Icon.DownloadLine",
        OperationKind.Copy => "Icon.FileLine",
        OperationKind.Restore => "Icon.ArrowGoBackLine",
        OperationKind.Sync => "Icon.RefreshLine",
        _ => "Icon.DeleteBinLine",
    };

    /// <summary>The source, browser-style, e.g. "min.io/user-test".</summary>
    public string Source { get; }

    /// <summary>The destination, browser-style.</summary>
    public string Destination { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    public CancellationToken CancellationToken => _cancellation.Token;

    public OperationState State
    {
        get => _state;
        private set
        {
            // The dependent flags have no backing fields and are computed from State. Bindings
            // learn of their changes only through these explicit notifications.
            this.RaiseAndSetIfChanged(ref _state, value);
            this.RaisePropertyChanged(nameof(StateDisplay));
            this.RaisePropertyChanged(nameof(IsFinished));
            this.RaisePropertyChanged(nameof(IsRunning));
            this.RaisePropertyChanged(nameof(IsSucceeded));
            this.RaisePropertyChanged(nameof(IsFailed));
        }
    }

    public string StateDisplay => State switch
    {
        OperationState.Queued => Strings.StateQueued,
        OperationState.Running => Strings.StateRunning,
        OperationState.Succeeded => Strings.StateSucceeded,
        OperationState.Failed => Strings.StateFailed,
        _ => Strings.StateCancelled,
    };

    /// <summary>
    /// Queued counts as running. The queue's running count and cancel-all therefore include
    /// operations still waiting for a slot.
    /// </summary>
    public bool IsRunning => State is OperationState.Queued or OperationState.Running;

    public bool IsFinished => !IsRunning;

    public bool IsSucceeded => State == OperationState.Succeeded;

    /// <summary>
    /// Cancelled operations appear under the failed filter as well.
    /// </summary>
    public bool IsFailed => State is OperationState.Failed or OperationState.Cancelled;

    public string? Message
    {
        get => _message;
        private set => this.RaiseAndSetIfChanged(ref _message, value);
    }

    public long TotalBytes
    {
        get => _totalBytes;
        private set => this.RaiseAndSetIfChanged(ref _totalBytes, value);
    }

    public long DoneBytes
    {
        get => _doneBytes;
        private set => this.RaiseAndSetIfChanged(ref _doneBytes, value);
    }

    public double Percentage
    {
        get => _percentage;
        private set => this.RaiseAndSetIfChanged(ref _percentage, value);
    }

    public bool IsIndeterminate
    {
        get => _isIndeterminate;
        private set => this.RaiseAndSetIfChanged(ref _isIndeterminate, value);
    }

    public string PercentageDisplay
    {
        get => _percentageDisplay;
        private set => this.RaiseAndSetIfChanged(ref _percentageDisplay, value);
    }

    public string SpeedDisplay
    {
        get => _speedDisplay;
        private set => this.RaiseAndSetIfChanged(ref _speedDisplay, value);
    }

    public string TimeLeftDisplay
    {
        get => _timeLeftDisplay;
        private set => this.RaiseAndSetIfChanged(ref _timeLeftDisplay, value);
    }

    /// <summary>Done / total, e.g. "419,96 MB / 748,99 MB". Empty while the total is unknown.</summary>
    public string SizeDisplay => TotalBytes <= 0
        ? ""
        : BrowserEntryViewModel.FormatSize(DoneBytes) + " / " + BrowserEntryViewModel.FormatSize(TotalBytes);

    public void Cancel()
    {
        // Once finished, Cancel does nothing, so the token is never signalled after the outcome is
        // set.
        if (!IsFinished)
        {
            _cancellation.Cancel();
        }
    }

    /// <summary>Reports progress by message only; used to tell the user a retry is waiting.</summary>
    public void ReportMessage(string message) => Message = message;

    /// <summary>
    /// Takes over the size and progress of a sync run and switches the bar to a
    /// byte based display.
    /// </summary>
    internal void ApplySync(ISyncRunHandle run)
    {
        // A sync run seen while still queued is first switched to running, which also starts the
        // stopwatch.
        if (State == OperationState.Queued)
        {
            MarkRunning(run.TotalBytes);
        }

        // The run's total may differ on later calls. It is copied, and the bar stays indeterminate
        // while the total is zero or less.
        if (run.TotalBytes != TotalBytes)
        {
            TotalBytes = run.TotalBytes;
            IsIndeterminate = TotalBytes <= 0;
        }

        ReportProgress(run.DoneBytes);
        // If the run gives no message, a line built from its file counts and current file is shown
        // instead.
        Message = run.Message
            ?? string.Format(Strings.SyncProgress, run.DoneFiles, run.TotalFiles, run.CurrentFile);
    }

    internal void MarkRunning(long totalBytes)
    {
        TotalBytes = totalBytes;
        IsIndeterminate = totalBytes <= 0;
        State = OperationState.Running;
        Message = Strings.RunningMessage;
        // Without a known total, no percentage is shown.
        PercentageDisplay = totalBytes > 0 ? "0%" : "–";
        _stopwatch.Start();
    }

    internal void ReportProgress(long doneBytes)
    {
        DoneBytes = doneBytes;
        // SizeDisplay is computed from DoneBytes and TotalBytes, so it needs its own notification.
        this.RaisePropertyChanged(nameof(SizeDisplay));
        // Without a total, only the byte count changes. Percentage, speed and time left keep their
        // previous text.
        if (TotalBytes <= 0)
        {
            return;
        }

        // Example: 300 of 1,200 bytes gives 25, shown as "25%". A count beyond the total is
        // clamped to 100.
        Percentage = Math.Clamp(doneBytes * 100.0 / TotalBytes, 0, 100);
        PercentageDisplay = $"{Percentage:0}%";

        var seconds = _stopwatch.Elapsed.TotalSeconds;
        // The speed is only computed after half a second and a positive count. This keeps the
        // speed from being derived from too little time, and keeps the divisor below from being
        // zero.
        if (seconds < 0.5 || doneBytes <= 0)
        {
            return;
        }

        // This is the average speed since start. Example: 50 MB done after 10 s gives 5 MB/s; with
        // 100 MB total, the remaining 50 MB take 10 s, shown as "0:10".
        var bytesPerSecond = doneBytes / seconds;
        SpeedDisplay = BrowserEntryViewModel.FormatSize((long)bytesPerSecond) + "/s";
        var left = TimeSpan.FromSeconds(Math.Max(0, TotalBytes - doneBytes) / bytesPerSecond);
        // From an hour up the time left shows as h:mm:ss, below that as m:ss.
        TimeLeftDisplay = left.TotalHours >= 1 ? left.ToString(@"h\:mm\:ss") : left.ToString(@"m\:ss");
    }

    internal void MarkSucceeded()
    {
        _stopwatch.Stop();
        // Reporting the full total first makes the size, percentage and speed texts end on final
        // values.
        if (TotalBytes > 0)
        {
            ReportProgress(TotalBytes);
        }

        Percentage = 100;
        PercentageDisplay = "100%";
        IsIndeterminate = false;
        TimeLeftDisplay = "–";
        // Under a minute the message shows seconds with one decimal, e.g. 12.34 s shows as "12.3
        // s". From a minute up it shows m:ss, e.g. 75 s shows "1:15", and from an hour up h:mm:ss.
        Message = string.Format(Strings.CompletedIn, FormatElapsed(_stopwatch.Elapsed));
        State = OperationState.Succeeded;
    }

    internal void MarkFailed(string message, bool cancelled)
    {
        _stopwatch.Stop();
        IsIndeterminate = false;
        TimeLeftDisplay = "–";
        SpeedDisplay = "–";
        Message = message;
        // Both outcomes stop the clock and clear time and speed. Only the state tells cancellation
        // apart from failure.
        State = cancelled ? OperationState.Cancelled : OperationState.Failed;
    }

    public override void Dispose()
    {
        // The queue calls this when it clears finished operations.
        _cancellation.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Hours come from TotalHours cast to int, so days are not wrapped. Example: 26 h 5 min 3 s
    /// shows as "26:05:03".
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) => elapsed.TotalSeconds < 60
        ? $"{elapsed.TotalSeconds:0.0} s"
        : elapsed.TotalHours >= 1
            ? (int)elapsed.TotalHours + ":" + elapsed.ToString(@"mm\:ss")
            : elapsed.ToString(@"m\:ss");
}
