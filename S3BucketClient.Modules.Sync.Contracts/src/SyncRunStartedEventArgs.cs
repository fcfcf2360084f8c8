/*
 * Event data for the monitor's run-started event, wrapping the handle of the run that began.
 */
namespace S3BucketClient.Modules.Sync.Contracts
{
    using System;

    public sealed class SyncRunStartedEventArgs : EventArgs
    {
        public SyncRunStartedEventArgs(ISyncRunHandle run)
        {
            this.Run = run;
        }

        public ISyncRunHandle Run { get; }
    }
}
