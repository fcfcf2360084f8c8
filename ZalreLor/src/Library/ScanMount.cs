namespace ZalreLor.Library;

/// <summary>
///     One additional (read/scan-only) tape mount.
/// </summary>
public sealed record ScanMount(
    string MountPath,
    bool ReadOnlyMount,
    TapeWritability Writability
);
