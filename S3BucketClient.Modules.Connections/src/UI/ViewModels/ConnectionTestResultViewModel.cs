/*
 * Wraps a finished connection test report for display and turns its outcome into three flags that
 * never overlap: failed when the report did not succeed, warning when it succeeded but any step
 * reports a warning, and passed otherwise. The step list is built once at construction, and the
 * other properties read the report on each access.
 */
using System.Windows.Input;
using S3BucketClient.Modules.Connections.Contracts;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ConnectionTestResultViewModel(
    ConnectionTestReport report,
    ICommand applyFixCommand)
{
    public ConnectionTestReport Report { get; } = report;

    public ICommand ApplyFixCommand { get; } = applyFixCommand;

    public IReadOnlyList<ConnectionTestStepViewModel> Steps { get; } =
        report.Steps.Select(step => new ConnectionTestStepViewModel(step)).ToList();

    public bool IsWarning => Report.Succeeded &&
        Report.Steps.Any(step => step.Status == ConnectionTestStatus.Warning);

    public bool IsPassed => Report.Succeeded && !IsWarning;

    public bool IsFailed => !Report.Succeeded;

    public string Headline => Report.Headline;

    public string Detail => Report.Detail;

    public bool HasDetail => !string.IsNullOrEmpty(Report.Detail);

    public string Hint => Report.Hint;

    /// <summary>
    /// The hint area also counts as present when a fix exists, so the fix button can show even if
    /// the report has no hint text.
    /// </summary>
    public bool HasHint => !string.IsNullOrEmpty(Report.Hint) || HasFix;

    public bool HasSteps => Steps.Count > 0;

    public ConnectionFix? Fix => Report.Fix;

    public bool HasFix => Report.Fix is not null;

    public string FixLabel => Report.Fix?.Label ?? "";

    public string TechnicalDetails => Report.TechnicalDetails;

    public bool HasTechnicalDetails => !string.IsNullOrEmpty(Report.TechnicalDetails);
}
