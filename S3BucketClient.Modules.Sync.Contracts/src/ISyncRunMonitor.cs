/*
 * Lists the sync runs in progress and raises an event carrying each newly started run's handle.
 */
namespace S3BucketClient.Modules.Sync.Contracts
{
    using System;
    using System.Collections.Generic;

    public interface ISyncRunMonitor
    {
        IReadOnlyList<ISyncRunHandle> ActiveRuns { get; }

        event EventHandler<SyncRunStartedEventArgs> RunStarted;
    }
}
