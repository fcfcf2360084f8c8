using System.Text.Json;

namespace Evnolix.Licensing.Persistence;

/// <summary>
/// Keeps the license as JSON at <see cref="LicensingOptions.LicenseFilePath"/>. A missing, unreadable
/// or damaged file reads as no license.
/// </summary>
internal sealed class JsonLicenseRepository : ILicenseRepository
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _filePath;

    public JsonLicenseRepository(LicensingOptions options)
    {
        _filePath = options.LicenseFilePath
            ?? throw new InvalidOperationException("LicenseFilePath is not configured.");
    }

    public async Task<StoredLicense?> GetAsync(CancellationToken cancellationToken)
    {
        LicenseFile? file;
        try
        {
            await using var stream = File.OpenRead(_filePath);
            file = await JsonSerializer.DeserializeAsync<LicenseFile>(stream, SerializerOptions, cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }

        if (file is null || !LicenseKey.TryCreate(file.Key, out var key))
        {
            return null;
        }

        return new StoredLicense
        {
            Key = key,
            Token = file.Token,
            LastValidatedAt = file.LastValidatedAt,
            RejectionMessage = file.RejectionMessage
        };
    }

    public async Task SaveAsync(StoredLicense license, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var file = new LicenseFile(license.Key.Value, license.Token, license.LastValidatedAt, license.RejectionMessage);
        var temporaryPath = _filePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, file, SerializerOptions, cancellationToken);
        }

        File.Move(temporaryPath, _filePath, overwrite: true);
    }

    public Task DeleteAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }

        return Task.CompletedTask;
    }

    private sealed record LicenseFile(string? Key, string? Token, DateTimeOffset? LastValidatedAt, string? RejectionMessage);
}
