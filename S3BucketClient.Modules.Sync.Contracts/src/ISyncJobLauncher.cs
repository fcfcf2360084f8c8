/*
 * Contract for opening a sync job editor prefilled from a seed, asynchronously and cancellably.
 */
namespace S3BucketClient.Modules.Sync.Contracts
{
    using System.Threading;
    using System.Threading.Tasks;

    public interface ISyncJobLauncher
    {
        Task OpenEditorAsync(SyncJobSeed seed, CancellationToken cancellationToken);
    }
}
