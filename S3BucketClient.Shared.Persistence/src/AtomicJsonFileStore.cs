/*
 * Persists one object of type T as a JSON file, with a one-slot semaphore letting only one read or
 * write on this instance touch the file at a time. A missing file, a JSON null or unparseable
 * content all yield the caller's default; unparseable content is first copied aside and reported
 * to the optional callback. Writes serialize into a hidden temp file beside the target and then
 * move it over the target, so a failure while serializing leaves the existing file untouched.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace S3BucketClient.Shared.Persistence;

public class AtomicJsonFileStore<T> where T : class
{
    private readonly string _filePath;
    private readonly Func<T> _createDefault;
    private readonly Action<string, Exception>? _onCorrupt;
    private readonly SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

    public AtomicJsonFileStore(string filePath, Func<T> createDefault, Action<string, Exception>? onCorrupt = null)
    {
        _filePath = filePath;
        _createDefault = createDefault;
        _onCorrupt = onCorrupt;
    }

    public async Task<T> ReadAsync(CancellationToken cancellationToken)
    {
        // The wait sits outside the try, so a cancelled wait throws without calling Release on a
        // slot it never took.
        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(_filePath))
            {
                return _createDefault();
            }

            try
            {
                // Only JsonException and NotSupportedException count as corruption; I/O errors
                // such as a locked file propagate to the caller.
                await using var stream = File.OpenRead(_filePath);
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOptionsFactory.Default, cancellationToken).ConfigureAwait(false) ?? _createDefault();
            }
            catch (Exception ex) when (ex is JsonException || ex is NotSupportedException)
            {
                BackupCorruptFile();
                _onCorrupt?.Invoke(_filePath, ex);
                return _createDefault();
                
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    public async Task WriteAsync(T value, CancellationToken cancellationToken)
    {
        await _semaphoreSlim.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var directoryPath = Path.GetDirectoryName(_filePath)!;
            Directory.CreateDirectory(directoryPath);
            
            
            // For settings.json this gives ".settings.json.<32 hex digits>.tmp" in the same
            // directory, so the move stays on one volume.
            var tempPath = Path.Combine(directoryPath, $".{Path.GetFileName(_filePath)}.{Guid.NewGuid():N}.tmp");
            
            await using (var stream = File.Create(tempPath))
            {
                await JsonSerializer.SerializeAsync(stream, value, JsonOptionsFactory.Default, cancellationToken).ConfigureAwait(false);
            }
            
            File.Move(tempPath, _filePath, overwrite: true);
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }
    
    private void BackupCorruptFile()
    {
        try
        {
            // The stamp resolves to the second, so two corruptions within one second overwrite the
            // same backup.
            var backupPath = $"{_filePath}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            File.Copy(_filePath, backupPath, true);
        }
        catch
        {
            // never throw just because the corrupt backup didn't work out
        }
    }
}
