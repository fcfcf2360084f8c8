/*
 * SHA-256 content hashing as lowercase hex, and a case-insensitive comparison of two hex hashes.
 */
using System.Security.Cryptography;

namespace ZalreLor;

public static class ContentHash
{
    public static bool Matches(string? expected, string? actual) =>
        expected is not null && actual is not null && string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);

    public static async Task<(long Bytes, string Sha256)> HashAsync(Stream stream, int bufferSize, CancellationToken cancellationToken)
    {
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[Math.Max(4096, bufferSize)];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            total += read;
        }
        return (total, Convert.ToHexStringLower(sha.GetHashAndReset()));
    }
}
