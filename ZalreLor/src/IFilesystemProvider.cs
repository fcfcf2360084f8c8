/*
 * Contract for running a read/write task asynchronously and for looking up nodes by path and tape
 * paths by node id.
 */
namespace ZalreLor;

public interface IFilesystemProvider
{
    Task<ReadWriteTaskResult> ExecuteTaskAsync(ReadWriteTask task, CancellationToken cancellationToken = default);

    bool TryGetNode(string path, out FileNode node);

    bool TryGetTapePath(ulong nodeId, out string tapePath);
}
