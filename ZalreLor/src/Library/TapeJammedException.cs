/*
 * An exception that carries the drive and the origin slot of a stuck cart, so a handler can point
 * the operator at both.
 */
namespace ZalreLor.Library;

/// <summary>
///     Thrown when a tape can be neither retrieved back to its storage slot nor
///     automatically taken out of the drive — the operator has to act on the
///     library itself.
/// </summary>
public sealed class TapeJammedException : Exception
{
    public TapeJammedException(int driveId, int originSlotId)
        : base($"Tape in drive {driveId} (origin slot {originSlotId}) is jammed — manual intervention required.")
    {
        DriveId = driveId;
        OriginSlotId = originSlotId;
    }

    /// <summary>
    /// The two later constructors take the caller's message in place of the default text, and the
    /// last one also keeps the underlying cause as InnerException.
    /// </summary>
    public TapeJammedException(int driveId, int originSlotId, string message)
        : base(message)
    {
        DriveId = driveId;
        OriginSlotId = originSlotId;
    }

    public TapeJammedException(int driveId, int originSlotId, string message, Exception inner)
        : base(message, inner)
    {
        DriveId = driveId;
        OriginSlotId = originSlotId;
    }

    public int DriveId { get; }
    public int OriginSlotId { get; }
}
