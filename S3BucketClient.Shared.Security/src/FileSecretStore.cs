using System.Security.Cryptography;
using System.Text;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Shared.Security;

/// <summary>
/// Keeps secrets in <c>secrets.json</c> inside a folder only the user can open (0700 on Unix). Each value is
/// encrypted with AES-GCM under a random key kept beside it in <c>.key</c> (0600), so the values never stand
/// in plain text on disk.
/// </summary>
internal sealed class FileSecretStore : ISecretStore
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string _directory;
    private readonly AtomicJsonFileStore<Dictionary<string, string>> _store;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileSecretStore(string directory)
    {
        _directory = directory;
        _store = new AtomicJsonFileStore<Dictionary<string, string>>(Path.Combine(directory, "secrets.json"), () => []);
    }

    public async Task<string?> GetAsync(string key, CancellationToken ct)
    {
        var secrets = await _store.ReadAsync(ct).ConfigureAwait(false);
        return secrets.TryGetValue(key, out var sealedValue) ? Open(sealedValue) : null;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var secrets = await _store.ReadAsync(ct).ConfigureAwait(false);
            secrets[key] = Seal(value);
            await _store.WriteAsync(secrets, ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string key, CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var secrets = await _store.ReadAsync(ct).ConfigureAwait(false);
            if (secrets.Remove(key))
            {
                await _store.WriteAsync(secrets, ct).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private string Seal(string value)
    {
        var plain = Encoding.UTF8.GetBytes(value);
        var buffer = new byte[NonceSize + TagSize + plain.Length];
        var nonce = buffer.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Encrypt(nonce, plain, buffer.AsSpan(NonceSize + TagSize), buffer.AsSpan(NonceSize, TagSize));
        return Convert.ToBase64String(buffer);
    }

    private string Open(string sealedValue)
    {
        var buffer = Convert.FromBase64String(sealedValue);
        var plain = new byte[buffer.Length - NonceSize - TagSize];
        using var aes = new AesGcm(LoadOrCreateKey(), TagSize);
        aes.Decrypt(buffer.AsSpan(0, NonceSize), buffer.AsSpan(NonceSize + TagSize), buffer.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    private byte[] LoadOrCreateKey()
    {
        var keyPath = Path.Combine(_directory, ".key");
        if (File.Exists(keyPath))
        {
            return File.ReadAllBytes(keyPath);
        }

        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(_directory);
        }
        else
        {
            Directory.CreateDirectory(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            File.SetUnixFileMode(_directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var key = RandomNumberGenerator.GetBytes(32);
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var stream = new FileStream(keyPath, options))
        {
            stream.Write(key);
        }

        return key;
    }
}
