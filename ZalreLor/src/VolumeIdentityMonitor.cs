/*
 * Wraps the library controller and, after every tape load and format, reads the mounted volume's
 * UUID and reports it with the tape label. Everything else is passed through, including the
 * read-only scan load, the mount release and the drive status source of the wrapped controller.
 */
using ZalreLor.Library;

namespace ZalreLor;

public class VolumeIdentityMonitor : ITapeLibraryController, IDriveStatusSource
{
    private readonly Func<string, string?> _readUuid;
    private readonly Action<string, string?, bool> _onObserved;

    public VolumeIdentityMonitor(ITapeLibraryController inner, Func<string, string?> readUuid, Action<string, string?, bool> onObserved)
    {
        Inner = inner;
        _readUuid = readUuid;
        _onObserved = onObserved;
    }

    public ITapeLibraryController Inner { get; }

    public Task<List<ISlot>> ResetAsync(CancellationToken cancellationToken = default) => Inner.ResetAsync(cancellationToken);

    public Task UnloadDriveAsync(DriveSlot drive, CancellationToken cancellationToken) => Inner.UnloadDriveAsync(drive, cancellationToken);

    public Task<List<ISlot>> GetSlotsAsync(CancellationToken cancellationToken) => Inner.GetSlotsAsync(cancellationToken);

    public async Task<string> LoadDriveAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken)
    {
        var mountPath = await Inner.LoadDriveAsync(drive, slot, cancellationToken);
        observe(slot.Label, mountPath, formatted: false);
        return mountPath;
    }

    public async Task<ScanMount> LoadDriveForScanAsync(DriveSlot drive, LibrarySlot slot, bool readOnly, CancellationToken cancellationToken)
    {
        var scan = await Inner.LoadDriveForScanAsync(drive, slot, readOnly, cancellationToken);
        observe(slot.Label, scan.MountPath, formatted: false);
        return scan;
    }

    public async Task<string> FormatAsync(DriveSlot drive, LibrarySlot slot, CancellationToken cancellationToken)
    {
        var mountPath = await Inner.FormatAsync(drive, slot, cancellationToken);
        observe(slot.Label, mountPath, formatted: true);
        return mountPath;
    }

    public Task ReleaseMountsAsync(CancellationToken cancellationToken) => Inner.ReleaseMountsAsync(cancellationToken);

    public IReadOnlyCollection<DriveStatusReport> GetLastDriveStatuses() =>
        Inner is IDriveStatusSource source ? source.GetLastDriveStatuses() : Array.Empty<DriveStatusReport>();

    private void observe(string label, string mountPath, bool formatted)
    {
        if (string.IsNullOrEmpty(label))
            return;
        _onObserved(label, _readUuid(mountPath), formatted);
    }
}
