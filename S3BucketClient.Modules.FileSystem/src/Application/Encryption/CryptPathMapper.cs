using System.Collections.Concurrent;
using S3BucketClient.Shared.Cryptography;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>A provider-visible path decrypted to its app path. Unreadable previews as a flag, never a failure.</summary>
/// <param name="PlainPath">Best-effort app path; the original encrypted name when <paramref name="IsUnreadable"/>.</param>
public sealed record DecryptedName(string PlainPath, bool IsUnreadable);

/// <summary>
/// Maps app paths to provider paths under an rclone crypt session ("flat provider + adapter"):
/// directories encrypt per segment and their figures are memoized (files are leaves), and listing
/// decryption is best-effort — names that do not decrypt pass through under a marker and record the raw
/// provider path so file operations against them fail loudly rather than inventing plaintext.
/// </summary>
public sealed class CryptPathMapper
{
    /// <summary>
    /// IsControlFile compares the whole path ordinally, so only a root-level entry with this name
    /// matches.
    /// </summary>
    public const string ControlFileName = ".s3bc-encrypted";

    /// <summary>
    /// Once a cache grows past this count it is cleared whole, not trimmed. Cleared entries are
    /// recomputed on the next lookup.
    /// </summary>
    private const int CacheLimit = 20_000;

    private readonly RcloneNameCipher _names;
    private readonly ConcurrentDictionary<string, string> _encryptedDirectories = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DecryptedName> _plainDirectories = new(StringComparer.Ordinal);
    // Unreadable provider path (as listed: trailing '/' for directories) -> raw encrypted segment.
    private readonly ConcurrentDictionary<string, string> _raw = new(StringComparer.Ordinal);

    public CryptPathMapper(RcloneNameCipher names)
    {
        _names = names;
    }

    public RcloneNameCipher Names => _names;

    /// <summary>Encrypts a file path (empty segments for control-file targets are the caller's job).</summary>
    public string EncryptFile(string plainPath)
    {
        var (parent, name) = Split(plainPath);
        var encryptedParent = EncryptDirectory(parent);
        // A name recorded as unreadable maps back to its raw provider segment. Operations then
        // reach the listed object instead of encrypting the marker path.
        var encryptedName = _raw.TryGetValue(plainPath, out var raw)
            ? raw
            : EncryptName(() => _names.EncryptFileName(name), plainPath);
        return Join(encryptedParent, encryptedName);
    }

    /// <summary>Encrypts a directory path; memoized walk of segments.</summary>
    public string EncryptDirectory(string plainPath)
    {
        // Trimming lets "a/b/" and "a/b" share one cache entry. An empty result is the root, which
        // encrypts to an empty string.
        plainPath = plainPath.TrimEnd('/');
        if (plainPath.Length == 0)
        {
            return string.Empty;
        }

        if (_encryptedDirectories.TryGetValue(plainPath, out var cached))
        {
            return cached;
        }

        var (parent, name) = Split(plainPath);
        var encryptedParent = EncryptDirectory(parent);
        // Directory entries in _raw carry a trailing '/', which keeps them apart from a file with
        // the same unreadable path.
        var encryptedName = _raw.TryGetValue(plainPath + "/", out var raw)
            ? raw
            : EncryptName(() => _names.EncryptDirectoryName(name), plainPath);

        var figure = Join(encryptedParent, encryptedName);
        Remember(_encryptedDirectories, plainPath, figure);
        return figure;
    }

    /// <summary>Encrypts a listing prefix. A partial (mid-segment) prefix cannot be encrypted: its last
    /// segment is passed through as typed under the encrypted parent directory.</summary>
    public string EncryptPrefix(string plainPrefix, bool partial)
    {
        if (plainPrefix.Length == 0)
        {
            return string.Empty;
        }

        if (plainPrefix.EndsWith('/'))
        {
            // EncryptDirectory trims the trailing slash, so it is appended again here.
            return EncryptDirectory(plainPrefix) + '/';
        }

        if (!partial)
        {
            return EncryptFile(plainPrefix);
        }

        var (parent, name) = Split(plainPrefix);
        var encryptedParent = EncryptDirectory(parent);
        // For example, "docs/rep" gives the encrypted "docs" followed by "/rep".
        return encryptedParent.Length == 0 ? name : encryptedParent + '/' + name;
    }

    /// <summary>Decrypts a provider listing path without throwing; directories carry a trailing '/'.</summary>
    public DecryptedName Decrypt(string encryptedPath)
    {
        var directory = encryptedPath.EndsWith('/');
        var trimmed = encryptedPath.TrimEnd('/');
        if (trimmed.Length == 0)
        {
            // Empty or slash-only paths are returned unchanged and counted as readable.
            return new DecryptedName(encryptedPath, false);
        }

        if (directory)
        {
            var decrypted = DecryptDirectory(trimmed);
            // Keeps IsUnreadable and restores the trailing '/'.
            return decrypted with { PlainPath = decrypted.PlainPath + '/' };
        }

        var (parent, name) = Split(trimmed);
        var parentFigure = DecryptDirectory(parent);
        if (_names.TryDecryptFileName(name, parent.Length > 0, out var plainName)
            && !plainName.Contains('/'))
        {
            // A readable name under an unreadable parent stays flagged as unreadable.
            return new DecryptedName(Join(parentFigure.PlainPath, plainName), parentFigure.IsUnreadable);
        }

        var unreadable = Join(parentFigure.PlainPath, name);
        // Lets EncryptFile turn this plain path back into the exact provider name.
        _raw[unreadable] = name;
        return new DecryptedName(unreadable, true);
    }

    /// <summary>True when the path runs through a decrypt failure (metadata cannot be trusted there).</summary>
    public bool IsUnreadable(string plainPath)
    {
        // Skips the scan when no decrypt has failed.
        if (_raw.IsEmpty)
        {
            return false;
        }

        var trimmed = plainPath.TrimEnd('/');
        var index = trimmed.IndexOf('/');
        // Each ancestor is checked as a directory key. For "a/b/c" this tests "a/" and "a/b/",
        // then "a/b/c" and "a/b/c/".
        while (index >= 0)
        {
            if (_raw.ContainsKey(trimmed[..index] + '/'))
            {
                return true;
            }

            index = trimmed.IndexOf('/', index + 1);
        }

        return _raw.ContainsKey(trimmed) || _raw.ContainsKey(trimmed + '/');
    }

    public static bool IsControlFile(string plainPath) => plainPath == ControlFileName;

    private DecryptedName DecryptDirectory(string encryptedPath)
    {
        if (encryptedPath.Length == 0)
        {
            return new DecryptedName(string.Empty, false);
        }

        if (_plainDirectories.TryGetValue(encryptedPath, out var cached))
        {
            return cached;
        }

        var (parent, name) = Split(encryptedPath);
        var parentFigure = DecryptDirectory(parent);
        DecryptedName figure;
        if (_names.TryDecryptDirectoryName(name, out var plainName) && !plainName.Contains('/'))
        {
            figure = new DecryptedName(Join(parentFigure.PlainPath, plainName), parentFigure.IsUnreadable);
        }
        else
        {
            var unreadable = Join(parentFigure.PlainPath, name);
            _raw[unreadable + '/'] = name;
            figure = new DecryptedName(unreadable, true);
        }

        Remember(_plainDirectories, encryptedPath, figure);
        // Remember the reverse direction as well.
        Remember(_encryptedDirectories, figure.PlainPath, encryptedPath);
        return figure;
    }

    private static string EncryptName(Func<string> encrypt, string plainPath)
    {
        try
        {
            return encrypt();
        }
        catch (RcloneCryptException ex) when (ex.Error == RcloneCryptError.NameTooLong)
        {
            throw new FileSystemException(FileSystemError.InvalidPath, string.Format(Strings.EncryptedNameTooLong, plainPath), ex);
        }
    }

    private static void Remember<T>(ConcurrentDictionary<string, T> cache, string key, T value)
    {
        if (cache.Count > CacheLimit)
        {
            cache.Clear();
        }

        cache[key] = value;
    }

    private static (string Parent, string Name) Split(string path)
    {
        var slash = path.LastIndexOf('/');
        // For "a/b/c" this gives ("a/b", "c"). A path with no '/' has an empty parent.
        return slash < 0 ? (string.Empty, path) : (path[..slash], path[(slash + 1)..]);
    }

    private static string Join(string parent, string name)
        => parent.Length == 0 ? name : parent + '/' + name;
}
