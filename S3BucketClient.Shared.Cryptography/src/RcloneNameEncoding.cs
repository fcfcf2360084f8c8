/*
 * Lists three name encodings and the interface mapping name bytes to text and back.
 */
namespace S3BucketClient.Shared.Cryptography;

public enum RcloneNameEncoding
{
    Base32,
    Base64,
    Base32768
}

/// <summary>
/// File-name encoding interface.
///</summary>
public interface INameEncoding
{
    string Encode(ReadOnlySpan<byte> data);
    byte[] Decode(string text);
}
