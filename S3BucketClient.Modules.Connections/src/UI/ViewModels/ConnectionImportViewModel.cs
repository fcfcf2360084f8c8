/*
 * Drives the screen that imports connection profiles from other tools. On first activation it
 * scans the default locations, and the view can add further sources through the PickFile
 * interaction. Each scan becomes a group of candidate rows, and each row calls Recount whenever
 * its checkbox changes. Recount updates SelectedCount and HasCandidates, which in turn enable
 * ImportCommand and relabel its button. Importing sends the checked candidates to the interactor;
 * a full success navigates back, while a partial one marks the imported rows and lists the
 * failures in ErrorText.
 */
using System.Collections.ObjectModel;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;
using Splat;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ConnectionImportViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly ConnectionImportInteractor _importInteractor;
    /// <summary>
    /// Set on the first activation so that returning to this view later does not scan again and
    /// discard the groups already built.
    /// </summary>
    private bool _scanned;
    private int _selectedCount;
    private bool _isBusy;
    private bool _hasCandidates;
    private string? _errorText;

    public ViewModelActivator Activator { get; } = new();

    public ObservableCollection<ImportSourceGroupViewModel> Groups { get; } = [];

    public Interaction<RxVoid, string?> PickFile { get; } = new();

    public ConnectionImportViewModel(IScreen hostScreen, ConnectionImportInteractor importInteractor)
    {
        HostScreen = hostScreen;
        _importInteractor = importInteractor;

        ScanCommand = ReactiveCommand.CreateFromTask(ScanAsync);
        ChooseFileCommand = ReactiveCommand.CreateFromTask(ChooseFileAsync);
        // Import is enabled only while at least one row is checked and no scan or import is
        // running; for example, 3 checked rows during a scan still leave it disabled.
        ImportCommand = ReactiveCommand.CreateFromTask(
            ImportAsync,
            this.WhenAnyValue(vm => vm.SelectedCount, vm => vm.IsBusy, (count, busy) => count > 0 && !busy));
        CancelCommand = ReactiveCommand.CreateFromTask(NavigateBackAsync);

        this.WhenActivated(disposables =>
        {
            // WhenActivated runs its block on every activation, so this flag is what limits the
            // automatic scan to once.
            if (_scanned)
            {
                return;
            }

            _scanned = true;
            // The subscription is disposed on deactivation.
            ScanCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "connections-import";

    public IScreen HostScreen { get; }

    public ReactiveCommand<RxVoid, RxVoid> ScanCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ChooseFileCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> ImportCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }

    public int SelectedCount
    {
        get => _selectedCount;
        private set
        {
            this.RaiseAndSetIfChanged(ref _selectedCount, value);
            // ImportButtonText is computed from SelectedCount and has no setter, so its change has
            // to be raised here by hand.
            this.RaisePropertyChanged(nameof(ImportButtonText));
        }
    }

    /// <summary>
    /// A count of 0 shows the plain Import label; any other count picks the one, few or many form
    /// through Plural.Format.
    /// </summary>
    public string ImportButtonText => SelectedCount == 0
        ? Strings.Import
        : Plural.Format(SelectedCount, Strings.ImportButton_One, Strings.ImportButton_Few, Strings.ImportButton_Many);

    public bool IsBusy
    {
        get => _isBusy;
        private set => this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public bool HasCandidates
    {
        get => _hasCandidates;
        private set => this.RaiseAndSetIfChanged(ref _hasCandidates, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set => this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    private async Task ScanAsync()
    {
        IsBusy = true;
        ErrorText = null;

        try
        {
            // Read and access failures while scanning are shown in ErrorText. The finally block
            // still clears IsBusy.
            var scans = await _importInteractor.ScanDefaultLocationsAsync(CancellationToken.None);

            // Groups from a file the user picked survive a re-scan of the default locations.
            foreach (var group in Groups.Where(group => !group.IsFromPickedFile).ToList())
            {
                Groups.Remove(group);
            }

            // Default-location groups are inserted at the front in scan order, ahead of the kept
            // picked-file groups; with kept [P] and scans [A, B] the list becomes [A, B, P].
            var insertAt = 0;
            foreach (var scan in scans)
            {
                Groups.Insert(insertAt++, new ImportSourceGroupViewModel(scan, isFromPickedFile: false, Recount));
            }

            // Recount is needed because the removed groups' checked rows must stop counting.
            Recount();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ChooseFileAsync()
    {
        // The view answers PickFile; a null or empty path means no file was chosen, and nothing
        // changes, including ErrorText.
        var chosenPath = await PickFile.Handle(default).ToTask();
        if (string.IsNullOrEmpty(chosenPath))
        {
            return;
        }

        ErrorText = null;
        try
        {
            var scan = await _importInteractor.ScanFileAsync(chosenPath, CancellationToken.None);
            // Picked-file groups are appended and flagged so that a re-scan keeps them; choosing
            // the same file again adds a second group.
            Groups.Add(new ImportSourceGroupViewModel(scan, isFromPickedFile: true, Recount));
            Recount();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ErrorText = exception.Message;
        }
    }

    private async Task ImportAsync()
    {
        var selected = Groups
            .SelectMany(group => group.Items)
            .Where(item => item.IsSelected)
            .ToList();

        // Returns early if nothing is checked.
        if (selected.Count == 0)
        {
            return;
        }

        IsBusy = true;
        ErrorText = null;

        ImportResult result;
        // The finally block clears IsBusy even if ImportAsync throws; such an exception leaves
        // this method before any row is marked.
        try
        {
            result = await _importInteractor.ImportAsync(selected.Select(item => item.Candidate), CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }

        // With no failures, the screen simply closes.
        if (result.Failures.Count == 0)
        {
            await NavigateBackAsync();
            return;
        }

        // Mixed outcome: keep the failed candidates checked so the user can retry them,
        // and mark the ones that did import.
        var failedCandidates = result.Failures.Select(failure => failure.Candidate).ToHashSet();
        // Rows whose candidate is not among the failures are marked imported, which unchecks and
        // disables them, while failed rows stay checked.
        foreach (var item in selected.Where(item => !failedCandidates.Contains(item.Candidate)))
        {
            item.MarkImported();
        }

        // ErrorText gets one line per failure in the form "name: error".
        ErrorText = string.Join(
            Environment.NewLine,
            result.Failures.Select(failure => $"{failure.Candidate.Name}: {failure.Error}"));
        // After this recount, only the failed rows that are still checked are counted in
        // SelectedCount and the button label.
        Recount();
    }

    private Task NavigateBackAsync() => HostScreen.Router.NavigateBack.Execute().ToTask();

    private void Recount()
    {
        // HasCandidates is true when any group has rows, even if every row is disabled or
        // unchecked.
        SelectedCount = Groups.SelectMany(group => group.Items).Count(item => item.IsSelected);
        HasCandidates = Groups.Any(group => group.Items.Count > 0);
    }
}
