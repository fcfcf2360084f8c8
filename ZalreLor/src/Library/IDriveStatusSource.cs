/*
 * Supplies the last drive status reports as a read-only collection.
 */
namespace ZalreLor.Library;

public interface IDriveStatusSource
{
    IReadOnlyCollection<DriveStatusReport> GetLastDriveStatuses();
}
