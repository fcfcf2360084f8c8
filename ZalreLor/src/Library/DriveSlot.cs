/*
 * A tape drive element of the library. MediaChangerTool fills it from mtx status; the provider and
 * the task queue own it afterwards. It remembers which tape it holds and carries out the file
 * operations on that tape's LTFS mount: each file is an extensionless random basename with a JSON
 * "<basename>.idx" descriptor beside it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalreLor.Library;

public class DriveSlot : ISlot
{
    private const int BasenameLength = 16;

    public int Id { get; set; }
    public bool IsEmpty { get; set; }
    public string Label { get; set; } = string.Empty;
    public int OriginSlotId { get; set; } = -1;

    /// <summary>The tape this drive holds for the provider, null when none was loaded through it.</summary>
    public TapeInventoryInfo? Tape { get; private set; }

    /// <summary>
    /// Makes <paramref name="tape"/> the mounted tape of this drive, unloading the tape it holds.
    /// Returns false when the tape cannot be switched in now (it sits in another drive).
    /// </summary>
    public async Task<bool> LoadTapeAsync(ITapeLibraryController controller, TapeInventoryInfo tape, CancellationToken cancellationToken)
    {
        if (ReferenceEquals(Tape, tape) && tape.IsLoaded && tape.MountingPoint is not null && !IsEmpty)
            return true;
        // Loaded through another drive: that drive has to give it back first.
        if (tape.IsLoaded && !ReferenceEquals(Tape, tape))
            return false;

        if (!IsEmpty)
        {
            await controller.UnloadDriveAsync(this, cancellationToken);
            if (Tape is not null)
            {
                Tape.IsLoaded = false;
                Tape.MountingPoint = null;
            }
            Tape = null;
        }

        tape.MountingPoint = await controller.LoadDriveAsync(this, tape.Slot, cancellationToken);
        tape.IsLoaded = true;
        Tape = tape;
        return true;
    }

    private string mountPoint() =>
        Tape?.MountingPoint ?? throw new InvalidOperationException($"Drive {Id} has no mounted tape");

    private static void throwIfReadOnly(TapeInventoryInfo? tape)
    {
        if (tape?.IsReadOnly == true)
            throw new IOException("Read-only file system");
    }

    public async ValueTask<(string path, FileDescriptor fileDescriptor)> WriteAsync(string logicalPath, Stream data, bool isPartialDescriptor,
        CancellationToken cancellationToken, ulong totalFileSize = 0, FileDescriptor? relocated = null)
    {
        throwIfReadOnly(Tape);
        var root = mountPoint();
        string basename, dataPath;
        do
        {
            basename = FilesystemProvider.GenerateRandomString(BasenameLength);
            dataPath = Path.Combine(root, basename);
        } while (File.Exists(dataPath));

        long written;
        string sha256;
        try
        {
            await using (var target = new FileStream(dataPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, useAsync: true))
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1 << 20];
                long total = 0;
                int read;
                while ((read = await data.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    sha.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    total += read;
                }
                await target.FlushAsync(cancellationToken);
                written = total;
                sha256 = Convert.ToHexStringLower(sha.GetHashAndReset());
            }

            if (relocated?.Sha256 is { } expected && !ContentHash.Matches(expected, sha256))
                throw new ContentHashMismatchException($"{logicalPath} written to tape {Tape?.Slot.Label}", expected, sha256);
        }
        catch
        {
            try { File.Delete(dataPath); } catch { }
            throw;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var descriptor = new FileDescriptor
        {
            Path = logicalPath,
            Size = relocated?.Size ?? (isPartialDescriptor ? totalFileSize : (ulong)written),
            ModificationTime = relocated?.ModificationTime ?? now,
            AccessTime = relocated?.AccessTime ?? now,
            ChangeTime = relocated?.ChangeTime ?? now,
            IsPartialFileDescriptor = isPartialDescriptor,
            Sha256 = sha256
        };
        await writeDescriptorAsync(root, basename, descriptor, cancellationToken);
        return (dataPath, descriptor);
    }

    public async Task ReadAsync(string basename, Stream destination, CancellationToken cancellationToken)
    {
        var path = Path.Combine(mountPoint(), Path.GetFileName(basename));
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        await source.CopyToAsync(destination, cancellationToken);
    }

    public Task DeleteAsync(string basename, CancellationToken cancellationToken)
    {
        throwIfReadOnly(Tape);
        var root = mountPoint();
        var name = Path.GetFileName(basename);
        File.Delete(Path.Combine(root, name));
        File.Delete(Path.Combine(root, name + ".idx"));
        return Task.CompletedTask;
    }

    public async Task RenameAsync(string basename, string newLogicalPath, CancellationToken cancellationToken)
    {
        throwIfReadOnly(Tape);
        var root = mountPoint();
        var name = Path.GetFileName(basename);
        var descriptor = await readDescriptorAsync(root, name, cancellationToken);
        descriptor.Path = newLogicalPath;
        descriptor.ChangeTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await writeDescriptorAsync(root, name, descriptor, cancellationToken);
    }

    public async Task TruncateAsync(string basename, ulong length, CancellationToken cancellationToken)
    {
        throwIfReadOnly(Tape);
        var root = mountPoint();
        var name = Path.GetFileName(basename);
        string sha256;
        await using (var file = new FileStream(Path.Combine(root, name), FileMode.Open, FileAccess.ReadWrite))
        {
            file.SetLength(checked((long)length));
            file.Position = 0;
            sha256 = Convert.ToHexStringLower(await SHA256.HashDataAsync(file, cancellationToken));
        }
        var descriptor = await readDescriptorAsync(root, name, cancellationToken);
        descriptor.Size = length;
        descriptor.Sha256 = sha256;
        descriptor.ModificationTime = descriptor.ChangeTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await writeDescriptorAsync(root, name, descriptor, cancellationToken);
    }

    private static async Task<FileDescriptor> readDescriptorAsync(string root, string basename, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(Path.Combine(root, basename + ".idx"));
        return await JsonSerializer.DeserializeAsync<FileDescriptor>(stream, cancellationToken: cancellationToken)
               ?? throw new InvalidDataException($"Descriptor {basename}.idx is empty");
    }

    private static async Task writeDescriptorAsync(string root, string basename, FileDescriptor descriptor, CancellationToken cancellationToken)
    {
        // The stored copy never claims tape verification; the reader sets that flag.
        var onTape = descriptor.Clone();
        onTape.TapeVerified = false;
        await using var stream = new FileStream(Path.Combine(root, basename + ".idx"), FileMode.Create, FileAccess.Write);
        await JsonSerializer.SerializeAsync(stream, onTape, cancellationToken: cancellationToken);
    }
}
