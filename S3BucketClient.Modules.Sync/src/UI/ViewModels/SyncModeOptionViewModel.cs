/*
 * Immutable option records for pickers. Each holds one enum value, and the mode and schedule
 * options also hold an IsLocked flag set by the caller. The title is derived from the value: mode
 * and conflict-policy texts come from SyncModeTexts, while schedule titles are mapped here.
 */
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// One synchronisation mode as shown in a picker: its name, what it does, and whether it is allowed.
/// </summary>
public sealed class SyncModeOptionViewModel
{
    public SyncModeOptionViewModel(SyncMode mode, bool isLocked)
    {
        Mode = mode;
        IsLocked = isLocked;
    }

    public SyncMode Mode { get; }
    public string Title => SyncModeTexts.Title(Mode);
    public string Description => SyncModeTexts.Description(Mode);
    /// <summary>
    /// Fixed at construction; the option only reports the lock and does not decide it.
    /// </summary>
    public bool IsLocked { get; }
}

public sealed class ScheduleKindOptionViewModel
{
    public ScheduleKindOptionViewModel(ScheduleKind kind, bool isLocked)
    {
        Kind = kind;
        IsLocked = isLocked;
    }

    public ScheduleKind Kind { get; }
    public bool IsLocked { get; }

    /// <summary>
    /// Any kind other than the three listed shows the manual text.
    /// </summary>
    public string Title => Kind switch
    {
        ScheduleKind.Interval => Strings.ScheduleInterval,
        ScheduleKind.AtTime => Strings.ScheduleAtTime,
        ScheduleKind.OnStartup => Strings.ScheduleOnStartup,
        _ => Strings.ScheduleManual,
    };
}

public sealed class ConflictPolicyOptionViewModel
{
    public ConflictPolicyOptionViewModel(ConflictPolicy policy) => Policy = policy;
    public ConflictPolicy Policy { get; }
    public string Title => SyncModeTexts.Conflict(Policy);
}
