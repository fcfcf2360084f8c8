using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Resources;

namespace S3BucketClient.Modules.Sync.Application.Services;

/// <summary>
/// The Pro gating rules for sync jobs. Without the Pro feature the mirror and
/// two-way modes, schedules, file watching and more than one job are unavailable.
/// </summary>
public static class SyncLicenseRules
{
    /// <summary>Jobs allowed without the Pro feature.</summary>
    public const int FreeJobLimit = 1;

    /// <summary>
    /// Only these three modes need Pro. Any other mode is free.
    /// </summary>
    public static bool ModeNeedsPro(SyncMode mode) =>
        mode is SyncMode.MirrorLocalToRemote or SyncMode.MirrorRemoteToLocal or SyncMode.TwoWay;

    /// <summary>
    /// Any schedule other than Manual needs Pro.
    /// </summary>
    public static bool ScheduleNeedsPro(SyncJob job) => job.Schedule.Kind != ScheduleKind.Manual;

    public static bool WatchNeedsPro(SyncJob job) => job.WatchLocalChanges;

    /// <summary>True when the job cannot run without the Pro feature.</summary>
    public static bool RequiresPro(SyncJob job) =>
        ModeNeedsPro(job.Mode) || ScheduleNeedsPro(job) || WatchNeedsPro(job);

    /// <summary>
    /// Violations of the Pro rules; empty when the features are available or the
    /// job needs none of them.
    /// </summary>
    public static IReadOnlyList<string> Violations(SyncJob job, LicenseFeatures features)
    {
        // With advanced sync every rule is lifted, so no messages are built.
        if (features.CanUseAdvancedSync)
        {
            return [];
        }

        var problems = new List<string>();
        if (ModeNeedsPro(job.Mode))
        {
            problems.Add(string.Format(Strings.ModeNeedsPro, LicenseFeatures.ActivationHint));
        }
        if (ScheduleNeedsPro(job))
        {
            problems.Add(string.Format(Strings.ScheduleNeedsPro, LicenseFeatures.ActivationHint));
        }
        if (WatchNeedsPro(job))
        {
            problems.Add(string.Format(Strings.WatchNeedsPro, LicenseFeatures.ActivationHint));
        }

        return problems;
    }

    /// <summary>Whether another job may be added.</summary>
    public static bool CanAddJob(int existingJobs, LicenseFeatures features) =>
        features.CanUseAdvancedSync || existingJobs < FreeJobLimit;

    /// <summary>
    /// Shown by SaveAsync when an insert would go over FreeJobLimit without Pro.
    /// </summary>
    public static string JobLimitMessage => string.Format(Strings.JobLimitNeedsPro, LicenseFeatures.ActivationHint);

    /// <summary>
    /// The reason a job is paused without the Pro feature, or null when it may run.
    /// Pro-only jobs (Pro modes, schedules, file watching) are always paused.
    /// Without Pro the earliest saved job that needs no Pro feature keeps running,
    /// flagging jobs beyond the free limit.
    /// </summary>
    public static string? PauseReason(SyncJob job, LicenseFeatures features, IReadOnlyList<SyncJob> allJobs)
    {
        if (features.CanUseAdvancedSync)
        {
            return null;
        }

        if (RequiresPro(job))
        {
            return string.Format(Strings.PausedProJob, LicenseFeatures.ActivationHint);
        }

        // Pro-only jobs are left out before ranking so they never take the free slot. If the
        // oldest job is two-way and a newer one is a plain manual job, the newer one runs. OrderBy
        // is stable, so jobs with equal CreatedUtc keep list order.
        IEnumerable<string> runnable = allJobs
            .Where(candidate => !RequiresPro(candidate))
            .OrderBy(candidate => candidate.CreatedUtc)
            .Take(FreeJobLimit)
            .Select(candidate => candidate.Id.ToString());
        // A job that is missing from allJobs is always given the job-limit reason.
        return runnable.Contains(job.Id.ToString())
            ? null
            : string.Format(Strings.PausedJobLimit, LicenseFeatures.ActivationHint);
    }
}
