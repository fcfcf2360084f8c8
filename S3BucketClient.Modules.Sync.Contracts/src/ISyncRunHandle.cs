/*
 * Read-only view of one sync run's progress: job name, endpoints, byte and file counts, current
 * file, outcome flags and message, with a change event and a cancel request.
 */
namespace S3BucketClient.Modules.Sync.Contracts
{
    using System;

    public interface ISyncRunHandle
    {
        string JobName { get; }

        string Source { get; }

        string Destination { get; }

        long TotalBytes { get; }

        long DoneBytes { get; }

        int TotalFiles { get; }

        int DoneFiles { get; }

        string CurrentFile { get; }

        bool IsFinished { get; }

        bool IsFailed { get; }

        bool IsCancelled { get; }

        string Message { get; }

        /// <summary>
        /// Carries no data of its own, so handlers re-read the properties above when it fires.
        /// </summary>
        event EventHandler Changed;

        void Cancel();
    }
}
