namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>The previewed content of one file.</summary>
public abstract record FilePreviewContent(FilePreviewKind Kind);

/// <summary>Plain text or JSON, possibly truncated, with an optional notice.</summary>
public sealed record TextPreviewContent(string Text, bool IsJson, bool IsTruncated, string? Notice)
    : FilePreviewContent(IsJson ? FilePreviewKind.Json : FilePreviewKind.Text);

public sealed record ImagePreviewContent(byte[] Data) : FilePreviewContent(FilePreviewKind.Image);

public sealed record PdfPreviewContent(byte[] Data) : FilePreviewContent(FilePreviewKind.Pdf);

/// <summary>Binary or otherwise unsupported content: the reason is shown in place of a preview.</summary>
public sealed record UnsupportedPreviewContent(string Reason) : FilePreviewContent(FilePreviewKind.Unsupported);

/// <summary>A random-access byte source behind a preview — a bucket or a local file.</summary>
public interface IPreviewSource
{
    string Name { get; }
    /// <summary>
    /// Total size in bytes. The local source reads it from disk on every access.
    /// </summary>
    long Length { get; }

    /// <summary>
    /// Fills the buffer from offset and returns how many bytes were stored. The local source
    /// returns fewer than buffer.Length only at end of file.
    /// </summary>
    Task<int> ReadAsync(long offset, Memory<byte> buffer, CancellationToken cancellationToken);
}
