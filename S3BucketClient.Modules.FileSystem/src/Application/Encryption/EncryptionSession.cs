using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Shared.Cryptography;

namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// The rclone crypt keys of one open connection: the name cipher and the content cipher. An account file
/// system owns the session and hands a <see cref="Share"/> to each bucket it opens; the keys are wiped when
/// the last holder disposes.
/// </summary>
public sealed class EncryptionSession : IDisposable
{
    private readonly Shared _shared;
    private int _disposed;

    private EncryptionSession(Shared shared)
    {
        _shared = shared;
    }

    public RcloneNameCipher Names => _shared.Names;

    public RcloneContentCipher Content => _shared.Content;

    /// <summary>Only with name encryption off can a listing prefix end in the middle of a name.</summary>
    public bool SupportsPartialNamePrefixes => _shared.Names.Settings.NameMode == RcloneNameMode.Off;

    /// <summary>Derives the keys with scrypt, which is slow: call it off the UI thread.</summary>
    public static EncryptionSession Create(EncryptionOptions options, EncryptionPasswords passwords)
    {
        var settings = new RcloneCryptSettings(
            options.NameMode switch
            {
                EncryptionNameMode.Obfuscate => RcloneNameMode.Obfuscate,
                EncryptionNameMode.Off => RcloneNameMode.Off,
                _ => RcloneNameMode.Standard,
            },
            options.NameEncoding switch
            {
                EncryptionNameEncoding.Base64 => RcloneNameEncoding.Base64,
                EncryptionNameEncoding.Base32768 => RcloneNameEncoding.Base32768,
                _ => RcloneNameEncoding.Base32,
            },
            options.EncryptDirectoryNames,
            options.Suffix);

        var keys = RcloneCryptKeys.Derive(passwords.Password, options.UsesSalt ? passwords.Salt : null);
        try
        {
            return new EncryptionSession(new Shared(new RcloneNameCipher(keys, settings), new RcloneContentCipher(keys.DataKey)));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keys.DataKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keys.NameKey);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(keys.NameTweak);
        }
    }

    /// <summary>Another handle on the same keys; each handle is disposed once.</summary>
    public EncryptionSession Share()
    {
        Interlocked.Increment(ref _shared.References);
        return new EncryptionSession(_shared);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0 && Interlocked.Decrement(ref _shared.References) == 0)
        {
            _shared.Names.Dispose();
            _shared.Content.Dispose();
        }
    }

    private sealed class Shared(RcloneNameCipher names, RcloneContentCipher content)
    {
        public int References = 1;

        public RcloneNameCipher Names { get; } = names;

        public RcloneContentCipher Content { get; } = content;
    }
}

/// <summary>An entry at the root of an encrypted area, with its stored name and size.</summary>
public sealed record CryptProbeEntry(string RawName, bool IsDirectory, long Size);
