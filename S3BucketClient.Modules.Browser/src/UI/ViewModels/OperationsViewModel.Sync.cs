using Avalonia.Threading;
using S3BucketClient.Modules.Sync.Contracts;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

public sealed partial class OperationsViewModel
{
    /// <summary>Shows a sync run as one more operation, mirroring its progress until it ends.</summary>
    private void TrackSync(ISyncRunHandle run)
    {
        var operation = new OperationViewModel(Interlocked.Increment(ref _lastNumber), OperationKind.Sync, run.Source, run.Destination);
        operation.PropertyChanged += OnOperationPropertyChanged;
        _all.Add(operation);
        if (Matches(operation))
        {
            Visible.Insert(0, operation);
        }

        var finished = false;
        void Apply()
        {
            if (finished)
            {
                return;
            }

            operation.ApplySync(run);
            if (!run.IsFinished)
            {
                return;
            }

            finished = true;
            if (run.IsFailed || run.IsCancelled)
            {
                operation.MarkFailed(run.Message, run.IsCancelled);
            }
            else
            {
                operation.MarkSucceeded();
            }
        }

        run.Changed += (_, _) => Dispatcher.UIThread.Post(Apply);
        // Cancelling the operation row stops the run itself.
        operation.CancellationToken.Register(run.Cancel);
        Apply();
        UpdateCounts();
    }
}
