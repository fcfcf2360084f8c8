/*
 * Owns every operation and the filtered, newest-first list the view shows. Enqueue numbers and
 * registers an operation, then starts RunAsync without awaiting it. RunAsync waits for one of
 * three semaphore slots, measures the total, runs the work with a progress reporter, marks the
 * outcome and releases the slot if it took one. State changes flow back through
 * OnOperationPropertyChanged, which refreshes the running count and moves the operation into or
 * out of Visible for the current filter. ClearFinished drops finished operations and disposes
 * them.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Sync.Contracts;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>
/// The queue of file operations: what is running, queued and finished. It runs
/// everything with a small parallelism of its own.
/// </summary>
public sealed partial class OperationsViewModel : ViewModelBase
{
    /// <summary>How many file operations may run at the same time; the rest wait their turn.</summary>
    private const int MaxConcurrentOperations = 3;

    /// <summary>
    /// Holds every operation in enqueue order, oldest first. Visible is rebuilt from it in reverse,
    /// so the newest entry shows on top.
    /// </summary>
    private readonly List<OperationViewModel> _all = new();
    /// <summary>
    /// Each RunAsync holds one slot from the measure step until its outcome is set.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(MaxConcurrentOperations);
    /// <summary>
    /// Numbering starts at 1 with the first Enqueue and is not reset by ClearFinished.
    /// </summary>
    private int _lastNumber;
    private OperationFilter _filter;
    private int _runningCount;

    public ObservableCollection<OperationViewModel> Visible { get; } = new();

    public OperationsViewModel()
    {
        ShowAllCommand = ReactiveCommand.Create(() => { Filter = OperationFilter.All; });
        ShowRunningCommand = ReactiveCommand.Create(() => { Filter = OperationFilter.Running; });
        ShowFailedCommand = ReactiveCommand.Create(() => { Filter = OperationFilter.Failed; });
        ShowSucceededCommand = ReactiveCommand.Create(() => { Filter = OperationFilter.Succeeded; });
        ClearFinishedCommand = ReactiveCommand.Create(ClearFinished);
        // Enabled only while at least one operation is queued or running.
        CancelAllCommand = ReactiveCommand.Create(
            CancelAll,
            this.WhenAnyValue(operations => operations.RunningCount, count => count > 0));

        // WhenAnyValue also emits the current value on subscription, so Visible is built once at
        // construction and again on each filter change.
        this.WhenAnyValue(operations => operations.Filter).Subscribe(_ => RebuildVisible());
    }

    public ReactiveCommand<RxVoid, RxVoid> ShowAllCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ShowRunningCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ShowFailedCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ShowSucceededCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ClearFinishedCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelAllCommand { get; }

    public OperationFilter Filter
    {
        get => _filter;
        set
        {
            this.RaiseAndSetIfChanged(ref _filter, value);
            this.RaisePropertyChanged(nameof(IsFilterAll));
            this.RaisePropertyChanged(nameof(IsFilterRunning));
            this.RaisePropertyChanged(nameof(IsFilterFailed));
            this.RaisePropertyChanged(nameof(IsFilterSucceeded));
        }
    }

    public bool IsFilterAll => Filter == OperationFilter.All;

    public bool IsFilterRunning => Filter == OperationFilter.Running;

    public bool IsFilterFailed => Filter == OperationFilter.Failed;

    public bool IsFilterSucceeded => Filter == OperationFilter.Succeeded;

    /// <summary>Number of operations still running or waiting.</summary>
    public int RunningCount
    {
        get => _runningCount;
        private set
        {
            this.RaiseAndSetIfChanged(ref _runningCount, value);
            this.RaisePropertyChanged(nameof(HeaderText));
        }
    }

    /// <summary>"Operations" or "Operations (3 running)", for the panel heading.</summary>
    public string HeaderText => RunningCount > 0
        ? string.Format(Strings.OperationsRunning, RunningCount)
        : Strings.Operations;

    /// <summary>Whether anything is still running or waiting.</summary>
    public bool HasRunning => _all.Any(operation => operation.IsRunning);

    public OperationViewModel Enqueue(
        OperationKind kind,
        string source,
        string destination,
        Func<CancellationToken, Task<long>> measure,
        Func<OperationViewModel, IProgress<long>, Task> work,
        Action? completed = null)
    {
        // Interlocked.Increment makes each number unique even if Enqueue is called from several
        // threads.
        var operation = new OperationViewModel(Interlocked.Increment(ref _lastNumber), kind, source, destination);
        operation.PropertyChanged += OnOperationPropertyChanged;
        _all.Add(operation);
        // New operations go to the front, matching the newest-first order of RebuildVisible.
        if (Matches(operation))
        {
            Visible.Insert(0, operation);
        }

        UpdateCounts();
        // Enqueue returns at once. RunAsync catches exceptions from measure and work itself, so
        // their failures end up in the operation's state rather than in this discarded task.
        _ = RunAsync(operation, measure, work, completed);
        return operation;
    }

    /// <summary>
    /// Starts tracking every sync run of the module: the ones already active when
    /// the browser opens, and the ones started later.
    /// </summary>
    public void ObserveSyncRuns(ISyncRunMonitor monitor)
    {
        foreach (var run in monitor.ActiveRuns)
        {
            TrackSync(run);
        }

        // Runs started later arrive through the event. Each is posted to the UI thread before it
        // is tracked.
        monitor.RunStarted += (_, e) => Dispatcher.UIThread.Post(() => TrackSync(e.Run));
    }

    public void CancelAll()
    {
        foreach (var operation in _all)
        {
            // Cancel on a finished operation does nothing, so only queued and running ones are
            // affected.
            operation.Cancel();
        }
    }

    /// <summary>
    /// Waits until nothing is running any more, or the timeout has passed.
    /// </summary>
    public async Task WaitForAllAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        // Polls every 100 ms. At the deadline it returns even if operations still run, without
        // cancelling them.
        while (HasRunning && DateTime.UtcNow < deadline)
        {
            await Task.Delay(100);
        }
    }

    private async Task RunAsync(
        OperationViewModel operation,
        Func<CancellationToken, Task<long>> measure,
        Func<OperationViewModel, IProgress<long>, Task> work,
        Action? completed)
    {
        var cancellationToken = operation.CancellationToken;
        var hasSlot = false;
        try
        {
            // Cancelling while waiting throws here, so the operation ends as cancelled without
            // running. Because hasSlot stays false, no slot is released.
            await _slots.WaitAsync(cancellationToken);
            hasSlot = true;

            var totalBytes = await measure(cancellationToken);
            operation.MarkRunning(totalBytes);

            // Progress<long> posts each report to the synchronization context captured here, and
            // ReportProgress runs there.
            var progress = new Progress<long>(operation.ReportProgress);
            await work(operation, progress);
            // Work that returns normally after cancellation still ends as cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            operation.MarkSucceeded();
        }
        catch (OperationCanceledException)
        {
            operation.MarkFailed(Strings.Cancelled, cancelled: true);
        }
        catch (Exception exception) when (exception is FileSystemException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException)
        {
            // Expected failure kinds show their own message. Any other exception is wrapped in the
            // unexpected-error text below.
            operation.MarkFailed(exception.Message, cancelled: false);
        }
        catch (Exception exception)
        {
            operation.MarkFailed(string.Format(Strings.UnexpectedError, exception.Message), cancelled: false);
        }
        finally
        {
            // Releasing only a slot actually taken keeps the semaphore count from rising above
            // three.
            if (hasSlot)
            {
                _slots.Release();
            }
        }

        // Runs after the outcome is set and the slot is freed, whatever the outcome.
        completed?.Invoke();
    }

    private void OnOperationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only State changes affect counts and filter membership; progress updates are ignored.
        if (e.PropertyName != nameof(OperationViewModel.State) || sender is not OperationViewModel operation)
        {
            return;
        }

        UpdateCounts();
        var inView = Visible.Contains(operation);
        if (inView && !Matches(operation))
        {
            Visible.Remove(operation);
        }
        else if (!inView && Matches(operation))
        {
            // Rebuilding instead of inserting keeps Visible in newest-first order.
            RebuildVisible();
        }
    }

    private void ClearFinished()
    {
        // ToList copies the finished operations so _all can be changed in the loop. Unsubscribing
        // before Dispose stops their notifications from reaching the queue.
        foreach (var operation in _all.Where(operation => operation.IsFinished).ToList())
        {
            operation.PropertyChanged -= OnOperationPropertyChanged;
            _all.Remove(operation);
            operation.Dispose();
        }

        RebuildVisible();
    }

    private void RebuildVisible()
    {
        Visible.Clear();
        foreach (var operation in _all.AsEnumerable().Reverse().Where(Matches))
        {
            Visible.Add(operation);
        }
    }

    /// <summary>
    /// Queued operations are counted too, since IsRunning includes them.
    /// </summary>
    private void UpdateCounts() => RunningCount = _all.Count(operation => operation.IsRunning);

    /// <summary>
    /// OperationFilter.All, and any value not listed, shows every operation.
    /// </summary>
    private bool Matches(OperationViewModel operation) => Filter switch
    {
        OperationFilter.Running => operation.IsRunning,
        OperationFilter.Failed => operation.IsFailed,
        OperationFilter.Succeeded => operation.IsSucceeded,
        _ => true,
    };
}
