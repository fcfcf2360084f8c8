/*
 * Lists the ways a job's runs can be started or scheduled.
 */
namespace S3BucketClient.Modules.Sync.Domain.Entities;

public enum ScheduleKind
{
    Manual,
    Interval,
    AtTime,
    OnStartup
}
