using System.Text;
using System.Text.Json;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.Browser.UI.ViewModels;

namespace S3BucketClient.Modules.Browser.Application.Services;

/// <summary>
/// Reads the start of a file and decides how it can be previewed: PDF and images by their
/// signature, UTF-8 text (JSON pretty-printed) otherwise, anything else unsupported.
/// </summary>
public static class FilePreviewLoader
{
    /// <summary>The most text shown; longer files are cut here.</summary>
    public const int MaxTextBytes = 1024 * 1024;

    /// <summary>The largest image or PDF read into memory.</summary>
    public const long MaxBinaryBytes = 50L * 1024 * 1024;

    private const int SniffBytes = 16;

    public static async Task<FilePreviewContent> LoadAsync(IPreviewSource source, CancellationToken cancellationToken)
    {
        var length = source.Length;
        if (length == 0)
        {
            return new UnsupportedPreviewContent(Strings.PreviewEmptyFile);
        }

        var head = await ReadAsync(source, (int)Math.Min(length, SniffBytes), cancellationToken);
        var binaryKind = DetectBinary(head);
        if (binaryKind is not null)
        {
            if (length > MaxBinaryBytes)
            {
                return new UnsupportedPreviewContent(string.Format(Strings.PreviewTooLarge, BrowserEntryViewModel.FormatSize(MaxBinaryBytes)));
            }

            var data = await ReadAsync(source, (int)length, cancellationToken);
            return binaryKind == FilePreviewKind.Pdf ? new PdfPreviewContent(data) : new ImagePreviewContent(data);
        }

        var truncated = length > MaxTextBytes;
        var bytes = await ReadAsync(source, (int)Math.Min(length, MaxTextBytes), cancellationToken);
        if (!TryDecodeText(bytes, truncated, out var text))
        {
            return new UnsupportedPreviewContent(Strings.PreviewUnsupportedType);
        }

        var looksJson = source.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
            || text.TrimStart() is ['{', ..] or ['[', ..];
        if (looksJson)
        {
            if (truncated)
            {
                return new TextPreviewContent(text, IsJson: false, IsTruncated: true,
                    string.Format(Strings.PreviewJsonCut, BrowserEntryViewModel.FormatSize(MaxTextBytes)));
            }

            try
            {
                using var document = JsonDocument.Parse(bytes.AsMemory(), new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                });
                var pretty = JsonSerializer.Serialize(document.RootElement, new JsonSerializerOptions { WriteIndented = true });
                return new TextPreviewContent(pretty, IsJson: true, IsTruncated: false, Notice: null);
            }
            catch (JsonException exception)
            {
                // Only a .json file is reported as broken; other text that merely starts with a
                // bracket is plain text.
                var notice = source.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    ? string.Format(Strings.PreviewInvalidJson, exception.Message)
                    : null;
                return new TextPreviewContent(text, IsJson: false, IsTruncated: false, notice);
            }
        }

        return new TextPreviewContent(text, IsJson: false, truncated,
            truncated ? string.Format(Strings.PreviewTextTruncated, BrowserEntryViewModel.FormatSize(MaxTextBytes)) : null);
    }

    /// <summary>The kind a file's first bytes announce, or null when they announce none.</summary>
    internal static FilePreviewKind? DetectBinary(ReadOnlySpan<byte> head)
    {
        if (head.StartsWith("%PDF-"u8))
        {
            return FilePreviewKind.Pdf;
        }

        if (head.StartsWith((ReadOnlySpan<byte>)[0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A])
            || head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF])
            || head.StartsWith("GIF87a"u8) || head.StartsWith("GIF89a"u8)
            || head.StartsWith("BM"u8)
            || (head.Length >= 12 && head.StartsWith("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8)))
        {
            return FilePreviewKind.Image;
        }

        return null;
    }

    /// <summary>UTF-8 without NUL characters; a cut file may end inside a character.</summary>
    internal static bool TryDecodeText(byte[] bytes, bool truncated, out string text)
    {
        text = "";
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            return false;
        }

        var span = bytes.AsSpan();
        if (span.StartsWith((ReadOnlySpan<byte>)[0xEF, 0xBB, 0xBF]))
        {
            span = span[3..];
        }

        var strict = new UTF8Encoding(false, throwOnInvalidBytes: true);
        // A cut may split the last character: drop at most three trailing bytes to find a whole one.
        for (var drop = 0; drop <= (truncated ? 3 : 0) && drop <= span.Length; drop++)
        {
            try
            {
                text = strict.GetString(span[..^drop]);
                return true;
            }
            catch (DecoderFallbackException)
            {
            }
        }

        return false;
    }

    private static async Task<byte[]> ReadAsync(IPreviewSource source, int count, CancellationToken cancellationToken)
    {
        var buffer = new byte[count];
        var total = 0;
        while (total < count)
        {
            var read = await source.ReadAsync(total, buffer.AsMemory(total), cancellationToken);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total == count ? buffer : buffer[..total];
    }
}
