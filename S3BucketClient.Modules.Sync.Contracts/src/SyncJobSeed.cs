/*
 * Immutable starting values for a sync job: a bucket connection id and a remote path, as handed to
 * the launcher's editor.
 */
namespace S3BucketClient.Modules.Sync.Contracts
{
    using S3BucketClient.Modules.Connections.Contracts;

    public sealed record SyncJobSeed
    {
        public SyncJobSeed(BucketConnectionId ConnectionId, string RemotePath)
        {
            this.ConnectionId = ConnectionId;
            this.RemotePath = RemotePath;
        }

        public BucketConnectionId ConnectionId { get; init; }

        public string RemotePath { get; init; }

        /// <summary>
        /// Enables positional deconstruction, such as var (id, path) = seed, returning the two
        /// stored values in constructor order.
        /// </summary>
        public void Deconstruct(out BucketConnectionId ConnectionId, out string RemotePath)
        {
            ConnectionId = this.ConnectionId;
            RemotePath = this.RemotePath;
        }
    }
}
