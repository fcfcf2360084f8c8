/*
 * Turns one scanned source into a titled group of candidate rows with status, path and warning
 * text for display. Every row shares the owner's selection callback.
 */
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ImportSourceGroupViewModel : ViewModelBase
{
    public ImportSourceGroupViewModel(ImportScan scan, bool isFromPickedFile, Action onSelectionChanged)
    {
        IsFromPickedFile = isFromPickedFile;
        Title = ImportScan.DisplayName(scan.Source);
        // The status shows not found, no connections, or a pluralised count of the candidates.
        StatusText = !scan.Found
            ? Strings.NotFound
            : scan.Candidates.Count == 0
                ? Strings.NoS3Connections
                : Plural.Format(
                    scan.Candidates.Count,
                    Strings.ConnectionCount_One,
                    Strings.ConnectionCount_Few,
                    Strings.ConnectionCount_Many);
        // Found sources list the paths where something was found; missing sources list every path
        // that was searched, one per line.
        PathText = scan.Found
            ? string.Join(Environment.NewLine, scan.FoundPaths)
            : string.Join(Environment.NewLine, scan.SearchedPaths);
        Warnings = scan.Warnings;
        // The rows are built once here, so the set of items in a group never changes after
        // construction.
        Items = scan.Candidates.Select(candidate => new ImportCandidateViewModel(candidate, onSelectionChanged)).ToList();
    }

    public bool IsFromPickedFile { get; }

    public string Title { get; }

    public string StatusText { get; }

    public string PathText { get; }

    public IReadOnlyList<string> Warnings { get; }

    public IReadOnlyList<ImportCandidateViewModel> Items { get; }
}
