/*
 * Which queued tasks the elevator may reorder: those whose start position on tape is known.
 */
namespace ZalreLor.Scheduling;

public static partial class ReadElevator
{
    public static bool IsReorderable(QueuedTask task) => task.Position is not null;
}
