/*
 * Exposes one test step for display, turning its status into one flag per status and its optional
 * detail into a suffix that can be appended to the title.
 */
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ConnectionTestStepViewModel(ConnectionTestStep step)
{
    public string Title => step.Title;

    /// <summary>
    /// An empty or null detail gives an empty suffix, so the title shows alone instead of ending in
    /// a stray separator.
    /// </summary>
    public string DetailSuffix => string.IsNullOrEmpty(step.Detail) ? "" : "  ·  " + step.Detail;

    public bool IsPassed => step.Status == ConnectionTestStatus.Passed;

    public bool IsWarning => step.Status == ConnectionTestStatus.Warning;

    public bool IsFailed => step.Status == ConnectionTestStatus.Failed;

    public bool IsSkipped => step.Status == ConnectionTestStatus.Skipped;
}
