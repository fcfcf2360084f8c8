/*
 * An exception naming the drive whose cart the changer would not move, with an optional inner
 * exception.
 */
namespace ZalreLor.Library;

/// <summary>
///     Thrown when the changer refuses to move a cart because medium removal
///     is prevented.
/// </summary>
public sealed class TapeRemovalPreventedException : Exception
{
    public TapeRemovalPreventedException(int driveId, string message, Exception? inner = null)
        : base(message, inner)
    {
        DriveId = driveId;
    }

    public int DriveId { get; }
}
