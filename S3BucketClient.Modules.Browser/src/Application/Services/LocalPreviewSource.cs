/*
 * Reads a local file as a preview source. Each read opens its own handle, fills the buffer from
 * the given offset and closes the handle again.
 */
using Microsoft.Win32.SafeHandles;

namespace S3BucketClient.Modules.Browser.Application.Services;

public sealed class LocalPreviewSource(string path) : IPreviewSource
{
    public string Name => Path.GetFileName(path);
    public long Length => new FileInfo(path).Length;

    public async Task<int> ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        using var handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            FileOptions.Asynchronous);

        var total = 0;
        // One read may return fewer bytes than asked, so it loops until the buffer is full or end
        // of file. A 4096-byte buffer 100 bytes from the end returns 100.
        while (total < buffer.Length)
        {
            var read = await RandomAccess.ReadAsync(handle, buffer[total..], offset + total, cancellationToken);
            if (read == 0)
                break;
            total += read;
        }

        return total;
    }
}
