/*
 * Edits a sync job: a stored job, or a new one seeded with a connection id and remote path, is
 * copied into text and selection fields, and BuildJob turns those fields back into a job while
 * collecting input problems. The constructor builds the option lists that need no license and
 * calls ApplyOriginal. LoadAsync, started through LoadCommand or called directly, then reads
 * license features and connections, builds the license-dependent options and selects the job's
 * values. Setters start overlap warnings, a background local scan, a debounced exclusion count and
 * the license notice, and each of these rebuilds a job with BuildJob from the current fields.
 * SaveAsync checks the fields, saves through the job service and emits true on CloseRequested,
 * while cancel emits false.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Evnolix.Licensing;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Sync.Application.Abstractions;
using S3BucketClient.Modules.Sync.Application.Services;
using S3BucketClient.Modules.Sync.Domain.Entities;
using S3BucketClient.Modules.Sync.Domain.Services;
using S3BucketClient.Shared.UI;
using Strings = S3BucketClient.Modules.Sync.Resources.Strings;

namespace S3BucketClient.Modules.Sync.UI.ViewModels;

/// <summary>
/// Ziel anlegen oder bearbeiten. Die Auswahl des Remoteziels sitzt in einem eigenen Fenster.
/// </summary>
public sealed class SyncJobEditorViewModel : ViewModelBase
{
    private readonly ReactiveCommand<RxVoid, RxVoid> saveCommand;
    private readonly ReactiveCommand<RxVoid, RxVoid> cancelCommand;
    private readonly ReactiveCommand<RxVoid, RxVoid> browseLocalCommand;
    private readonly ReactiveCommand<RxVoid, RxVoid> browseRemoteCommand;
    /// <summary>
    /// The constructor does not start LoadAsync; it runs only through this command or a direct
    /// call.
    /// </summary>
    private readonly ReactiveCommand<RxVoid, RxVoid> loadCommand;

    private readonly SyncJobService jobs;
    private readonly IBucketConnectionCatalog connections;
    private readonly IBucketFileSystemFactory fileSystems;
    private readonly ILocalFileTreeFactory trees;
    private readonly ILicenseEntitlements<LicenseFeatures> license;
    private readonly ISyncWindows windows;

    // Das Ziel vor den Änderungen, an dem die Felder stehen. Ein neues Ziel füllt
    // den Editor mit den Vorlagenwerten, ein bestehendes mit den gespeicherten.
    private readonly SyncJob original;
    /// <summary>
    /// True only when the constructor received a null job; it picks the title and limits the
    /// versioning default to new jobs.
    /// </summary>
    private readonly bool isNew;

    /// <summary>
    /// Emits true after a successful save and false on cancel; nothing else completes or emits on
    /// it.
    /// </summary>
    private readonly Subject<bool> closeRequested = new();

    // Die Lizenzfunktionen, bis zum Laden als Pro angenommen.
    private LicenseFeatures features = LicenseFeatures.Pro;

    // Lädt der Editor gerade, lösen die Felder ihr Prüfen und Nachrechnen nicht aus.
    private bool isLoading = true;

    /// <summary>
    /// Result of the last finished local scan. It is null until a scan completes, and it is reset
    /// when the local path is blank or not an existing directory; UpdateCount evaluates the fields
    /// against it.
    /// </summary>
    private ExclusionPreview? preview;
    /// <summary>
    /// ScanLocalAsync cancels the previous source before it stores a new one.
    /// </summary>
    private CancellationTokenSource? previewCancellation;
    /// <summary>
    /// Debounce token for QueueCount; each new call cancels the pending count.
    /// </summary>
    private CancellationTokenSource? countCancellation;

    public SyncJobEditorViewModel(SyncJob? job, string? seedConnectionId, string seedRemotePath,
        SyncJobService jobs, IBucketConnectionCatalog connections, IBucketFileSystemFactory fileSystems,
        ILocalFileTreeFactory trees, ILicenseEntitlements<LicenseFeatures> license,
        ISyncWindows windows)
    {
        // seedConnectionId and seedRemotePath are used only when job is null; a given job brings
        // its own values.
        this.jobs = jobs;
        this.connections = connections;
        this.fileSystems = fileSystems;
        this.trees = trees;
        this.license = license;
        this.windows = windows;

        isNew = job is null;

        // The editor keeps a clone of the given job, and BuildJob clones it again. Values the
        // editor has no field for therefore carry over from it. A new job takes the seed
        // connection or "" and the seed path or "/", and all other values are SyncJob defaults.
        original = job?.Clone() ?? new SyncJob
        {
            ConnectionId = seedConnectionId ?? "",
            RemotePath = seedRemotePath ?? "/"
        };

        // One checkbox per exclusion set, checked when the original lists its id; the description
        // joins the set's patterns with two spaces.
        foreach (ExclusionSet set in ExclusionSets.All)
        {
            ExclusionSetOptions.Add(new ExclusionSetOptionViewModel(
                set.Id, SetTitle(set.Id), string.Join("  ", set.Patterns),
                original.ExcludeSets.Contains(set.Id)));
        }

        // Days are listed Monday first from an explicit array, because DayOfWeek starts at Sunday.
        foreach (DayOfWeek day in new[]
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
        })
        {
            Days.Add(new DayOptionViewModel(day, original.Schedule.Days.Contains(day)));
        }

        // Conflict policies are not license-gated, so they are built here, while modes and
        // schedule kinds wait for LoadAsync because their lock state depends on the features.
        foreach (ConflictPolicy policy in Enum.GetValues<ConflictPolicy>())
        {
            ConflictPolicies.Add(new ConflictPolicyOptionViewModel(policy));
        }

        // Runs before the commands exist. Its isLoading frame keeps the LocalPath and exclusion
        // setters from scanning or counting.
        ApplyOriginal();

        saveCommand = ReactiveCommand.CreateFromTask(SaveAsync);
        cancelCommand = ReactiveCommand.Create(() => closeRequested.OnNext(false));
        browseLocalCommand = ReactiveCommand.CreateFromTask(BrowseLocalAsync);
        browseRemoteCommand = ReactiveCommand.CreateFromTask(BrowseRemoteAsync);
        loadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
    }

    public IObservable<bool> CloseRequested => closeRequested;
    /// <summary>
    /// The view must register a handler that returns the chosen folder or null; BrowseLocalAsync
    /// ignores null and empty results.
    /// </summary>
    public Interaction<RxVoid, string?> PickLocalFolder { get; } = new();

    /// <summary>
    /// Die verfügbaren Verbindungen für den Remote-Teil.
    /// </summary>
    public ObservableCollection<BucketConnectionSummary> Connections { get; } = [];

    /// <summary>
    /// Die Richtungen, gesperrt wo sie ohne Advanced-Lizenz Pro brauchen.
    /// </summary>
    public ObservableCollection<SyncModeOptionViewModel> Modes { get; } = [];

    /// <summary>
    /// Wann das Ziel läuft, ohne Advanced-Lizenz nur manuell.
    /// </summary>
    public ObservableCollection<ScheduleKindOptionViewModel> ScheduleKinds { get; } = [];

    public ObservableCollection<ConflictPolicyOptionViewModel> ConflictPolicies { get; } = [];
    public ObservableCollection<DayOptionViewModel> Days { get; } = [];
    public ObservableCollection<ExclusionSetOptionViewModel> ExclusionSetOptions { get; } = [];

    /// <summary>
    /// Einheiten für den Wiederholungsabstand.
    /// </summary>
    public ObservableCollection<string> IntervalUnits { get; } = [Strings.UnitMinutes, Strings.UnitHours];

    /// <summary>
    /// Überschneidungen mit anderen Zielen, reine Hinweise zum Nebeneinander.
    /// </summary>
    public ObservableCollection<string> Warnings { get; } = [];

    public ReactiveCommand<RxVoid, RxVoid> SaveCommand => saveCommand;
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand => cancelCommand;
    public ReactiveCommand<RxVoid, RxVoid> BrowseLocalCommand => browseLocalCommand;
    public ReactiveCommand<RxVoid, RxVoid> BrowseRemoteCommand => browseRemoteCommand;
    public ReactiveCommand<RxVoid, RxVoid> LoadCommand => loadCommand;

    public string Title => isNew ? Strings.EditorTitleNew : Strings.EditorTitleEdit;

    private string name = "";
    public string Name { get => name; set => this.RaiseAndSetIfChanged(ref name, value); }

    private string localPath = "";
    public string LocalPath
    {
        get => localPath;
        set
        {
            this.RaiseAndSetIfChanged(ref localPath, value);
            // Outside loading, a new path starts a scan and a warning refresh, and neither is
            // awaited.
            if (!isLoading)
            {
                ScanLocalAsync();
                RefreshWarningsAsync();
            }
        }
    }

    private BucketConnectionSummary? selectedConnection;
    public BucketConnectionSummary? SelectedConnection
    {
        get => selectedConnection;
        set
        {
            this.RaiseAndSetIfChanged(ref selectedConnection, value);
            if (!isLoading)
            {
                RefreshWarningsAsync();

                // Ob beim Löschen in den Mülleimer gegangen wird oder wirklich gelöscht,
                // hängt am Versioning des gewählten Buckets. Aber nur bei einem neuen Ziel,
                // ein schon eingestelltes Ziel bleibt unangetastet.
                if (isNew && value is not null)
                {
                    ApplyVersioningDefaultAsync(value);
                }
            }
        }
    }

    /// <summary>
    /// Pfad im Bucket, "/" ist die Wurzel.
    /// </summary>
    private string remotePath = "/";
    public string RemotePath
    {
        get => remotePath;
        set
        {
            this.RaiseAndSetIfChanged(ref remotePath, value);
            if (!isLoading)
            {
                RefreshWarningsAsync();
            }
        }
    }

    private SyncModeOptionViewModel? selectedMode;
    /// <summary>
    /// Besides the selection, this raises every property computed from the mode and recomputes the
    /// license notice, even while loading.
    /// </summary>
    public SyncModeOptionViewModel? SelectedMode
    {
        get => selectedMode;
        set
        {
            this.RaiseAndSetIfChanged(ref selectedMode, value);
            this.RaisePropertyChanged(nameof(ModeDescription));
            this.RaisePropertyChanged(nameof(ModeArrow));
            this.RaisePropertyChanged(nameof(IsTwoWay));
            this.RaisePropertyChanged(nameof(DeletesRemote));
            this.RaisePropertyChanged(nameof(DeletesAnything));
            UpdateLicenseNotice();
        }
    }

    public string ModeDescription => SelectedMode?.Description ?? "";

    /// <summary>
    /// Der Richtungspfeil, in der gewählten Richtung geschrieben.
    /// </summary>
    public string ModeArrow =>
        SelectedMode is { } option ? SyncModeTexts.Arrow(option.Mode) : "";

    public bool IsTwoWay => SelectedMode?.Mode == SyncMode.TwoWay;

    /// <summary>
    /// True for mirror local-to-remote and two-way; DeletesAnything asks SyncModes instead and can
    /// cover more modes.
    /// </summary>
    public bool DeletesRemote =>
        SelectedMode?.Mode is SyncMode.MirrorLocalToRemote or SyncMode.TwoWay;

    /// <summary>
    /// Ob die gewählte Richtung überhaupt löscht.
    /// </summary>
    public bool DeletesAnything =>
        SelectedMode is { } option && SyncModes.Deletes(option.Mode);

    private ConflictPolicyOptionViewModel? selectedPolicy;
    public ConflictPolicyOptionViewModel? SelectedPolicy
    {
        get => selectedPolicy;
        set => this.RaiseAndSetIfChanged(ref selectedPolicy, value);
    }

    private ScheduleKindOptionViewModel? selectedScheduleKind;
    public ScheduleKindOptionViewModel? SelectedScheduleKind
    {
        get => selectedScheduleKind;
        set
        {
            this.RaiseAndSetIfChanged(ref selectedScheduleKind, value);
            this.RaisePropertyChanged(nameof(IsInterval));
            this.RaisePropertyChanged(nameof(IsAtTime));
            UpdateLicenseNotice();
        }
    }

    public bool IsInterval => SelectedScheduleKind?.Kind == ScheduleKind.Interval;
    public bool IsAtTime => SelectedScheduleKind?.Kind == ScheduleKind.AtTime;

    /// <summary>
    /// The defaults of these text fields are replaced by ApplyOriginal during construction.
    /// </summary>
    private string intervalText = "60";
    public string IntervalText { get => intervalText; set => this.RaiseAndSetIfChanged(ref intervalText, value); }

    private string selectedIntervalUnit = Strings.UnitMinutes;
    public string SelectedIntervalUnit { get => selectedIntervalUnit; set => this.RaiseAndSetIfChanged(ref selectedIntervalUnit, value); }

    private string timeText = "02:00";
    public string TimeText { get => timeText; set => this.RaiseAndSetIfChanged(ref timeText, value); }

    private bool watchLocalChanges;
    public bool WatchLocalChanges
    {
        get => watchLocalChanges;
        set
        {
            this.RaiseAndSetIfChanged(ref watchLocalChanges, value);
            UpdateLicenseNotice();
        }
    }

    /// <summary>
    /// Seconds; BuildJob clamps the value to 1–3600 and falls back to 10 when it cannot parse the
    /// text.
    /// </summary>
    private string watchQuietText = "10";
    public string WatchQuietText { get => watchQuietText; set => this.RaiseAndSetIfChanged(ref watchQuietText, value); }

    /// <summary>
    /// Minutes; BuildJob clamps the value to 1–1440 and falls back to 60.
    /// </summary>
    private string fullScanText = "60";
    public string FullScanText { get => fullScanText; set => this.RaiseAndSetIfChanged(ref fullScanText, value); }

    private string excludeText = "";
    /// <summary>
    /// One pattern per line. Each change queues a debounced recount, which ignores changes made
    /// while loading.
    /// </summary>
    public string ExcludeText
    {
        get => excludeText;
        set
        {
            this.RaiseAndSetIfChanged(ref excludeText, value);
            QueueCount();
        }
    }

    /// <summary>
    /// Megabytes in the current culture; blank means no limit, and a non-positive or unparsable
    /// value becomes a save problem.
    /// </summary>
    private string maxSizeText = "";
    public string MaxSizeText
    {
        get => maxSizeText;
        set
        {
            this.RaiseAndSetIfChanged(ref maxSizeText, value);
            QueueCount();
        }
    }

    private bool skipHidden;
    public bool SkipHidden
    {
        get => skipHidden;
        set
        {
            this.RaiseAndSetIfChanged(ref skipHidden, value);
            QueueCount();
        }
    }

    /// <summary>
    /// BuildJob clamps the percent to 0–100 (fallback 20) and the count to 0 or more (fallback
    /// 500).
    /// </summary>
    private string thresholdPercentText = "20";
    public string ThresholdPercentText
    {
        get => thresholdPercentText;
        set => this.RaiseAndSetIfChanged(ref thresholdPercentText, value);
    }

    private string thresholdCountText = "500";
    public string ThresholdCountText
    {
        get => thresholdCountText;
        set => this.RaiseAndSetIfChanged(ref thresholdCountText, value);
    }

    // Standard: löschen über den Mülleimer.
    private bool moveToTrash = true;
    /// <summary>
    /// ApplyOriginal overwrites this default. For a new job, ApplyVersioningDefaultAsync may
    /// overwrite it again when a connection is picked.
    /// </summary>
    public bool MoveToTrash
    {
        get => moveToTrash;
        set => this.RaiseAndSetIfChanged(ref moveToTrash, value);
    }

    /// <summary>
    /// BuildJob clamps the value to 1–16 and falls back to 4.
    /// </summary>
    private string parallelismText = "4";
    public string ParallelismText
    {
        get => parallelismText;
        set => this.RaiseAndSetIfChanged(ref parallelismText, value);
    }

    private bool exactCompare;
    public bool ExactCompare
    {
        get => exactCompare;
        set => this.RaiseAndSetIfChanged(ref exactCompare, value);
    }

    /// <summary>
    /// Shows the pending text until a scan result exists, and again after a scan fails or the path
    /// becomes invalid.
    /// </summary>
    private string exclusionCountText = Strings.ExclusionCountPending;
    public string ExclusionCountText
    {
        get => exclusionCountText;
        private set => this.RaiseAndSetIfChanged(ref exclusionCountText, value);
    }

    private string? proNotice;
    /// <summary>
    /// Hinweis zu Funktionen, die nur die Pro-Editionen können.
    /// </summary>
    public string? ProNotice
    {
        get => proNotice;
        private set
        {
            this.RaiseAndSetIfChanged(ref proNotice, value);
            this.RaisePropertyChanged(nameof(HasProNotice));
        }
    }

    public bool HasProNotice => !string.IsNullOrEmpty(ProNotice);
    public string ProBadge => Strings.ProBadge;

    /// <summary>
    /// Set by SaveAsync and by BrowseRemoteAsync when no connection is chosen; only the start of
    /// SaveAsync clears it.
    /// </summary>
    private string? errorText;
    public string? ErrorText
    {
        get => errorText;
        private set
        {
            this.RaiseAndSetIfChanged(ref errorText, value);
            this.RaisePropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => !string.IsNullOrEmpty(ErrorText);
    /// <summary>
    /// Warnings is refilled in place, so RefreshWarningsAsync raises this property by hand.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;

    /// <summary>
    /// True only while the job service saves.
    /// </summary>
    private bool isBusy;
    public bool IsBusy { get => isBusy; private set => this.RaiseAndSetIfChanged(ref isBusy, value); }

    public string BackgroundNotice => Strings.BackgroundNotice;

    /// <summary>
    /// Baut die Optionen aus den Quellen und übernimmt den Stand des Ziels. Während der
    /// Auswahl bleiben die Felder eingefroren.
    /// </summary>
    public async Task LoadAsync()
    {
        // Both lookups run before anything touches the UI, so a failure here leaves all bound
        // collections unchanged.
        features = await license.GetAsync();
        IReadOnlyList<BucketConnectionSummary> summaries = await connections.GetSummariesAsync();

        // The collections and selections are bound to the view, so they are changed on the UI
        // thread.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Connections.Clear();
            foreach (BucketConnectionSummary summary in summaries)
            {
                Connections.Add(summary);
            }

            Modes.Clear();
            foreach (SyncMode mode in Enum.GetValues<SyncMode>())
            {
                // A mode is locked only when the license lacks advanced sync and the rules mark
                // that mode as Pro. Locked modes are still listed.
                Modes.Add(new SyncModeOptionViewModel(mode,
                    !features.CanUseAdvancedSync && SyncLicenseRules.ModeNeedsPro(mode)));
            }

            ScheduleKinds.Clear();
            foreach (ScheduleKind kind in Enum.GetValues<ScheduleKind>())
            {
                // Without advanced sync, every schedule kind except Manual is locked.
                ScheduleKinds.Add(new ScheduleKindOptionViewModel(kind,
                    !features.CanUseAdvancedSync && kind != ScheduleKind.Manual));
            }

            // With the fields frozen, the selections below neither refresh warnings nor apply the
            // versioning default. A locked value of the original is still selected, and
            // UpdateLicenseNotice reports it instead.
            isLoading = true;

            // Matched by comparing the id as a string; a job whose connection is missing from the
            // catalog, or a new job with an empty seed, gets null.
            SelectedConnection = Connections.FirstOrDefault(connection => connection.Id.ToString() == original.ConnectionId);
            SelectedMode = Modes.First(mode => mode.Mode == original.Mode);
            SelectedPolicy = ConflictPolicies.First(policy => policy.Policy == original.ConflictPolicy);
            SelectedScheduleKind = ScheduleKinds.First(kind => kind.Kind == original.Schedule.Kind);

            isLoading = false;
            UpdateLicenseNotice();
        });

        // The frozen setters skipped these steps, so they run here once, and the scan only when a
        // local path is set.
        await RefreshWarningsAsync();

        if (!string.IsNullOrWhiteSpace(LocalPath))
        {
            await ScanLocalAsync();
        }
    }

    /// <summary>
    /// Baut aus den Feldern ein Ziel auf Grundlage des ursprünglichen.
    /// </summary>
    /// <param name="problems">Eingabefehler, die das Speichern verhindern.</param>
    /// <returns>Das Ziel mit den Werten aus den Feldern.</returns>
    public SyncJob BuildJob(out List<string> problems)
    {
        // Only the interval, the time and the max size add problems. Other numbers fall back or
        // are clamped silently by ParseInt.
        problems = [];
        SyncJob job = original.Clone();

        job.Name = Name.Trim();
        job.LocalPath = LocalPath.Trim();
        job.ConnectionId = SelectedConnection?.Id.ToString() ?? "";
        job.RemotePath = RemoteSide.Normalize(RemotePath);
        // Fallbacks when nothing is selected: copy local-to-remote, keep both, and Manual below.
        job.Mode = SelectedMode?.Mode ?? SyncMode.CopyLocalToRemote;
        job.ConflictPolicy = SelectedPolicy?.Policy ?? ConflictPolicy.KeepBoth;

        // The schedule is rebuilt from scratch. IntervalMinutes and TimeOfDayMinutes keep
        // SyncSchedule defaults unless the kind needs them, and Days comes from the checkboxes for
        // every kind.
        job.Schedule = new SyncSchedule
        {
            Kind = SelectedScheduleKind?.Kind ?? ScheduleKind.Manual,
            Days = [.. Days.Where(day => day.IsSelected).Select(day => day.Day)]
        };

        if (job.Schedule.Kind == ScheduleKind.Interval)
        {
            if (int.TryParse(IntervalText, NumberStyles.Integer, CultureInfo.CurrentCulture, out int amount) && amount > 0)
            {
                // Only positive whole numbers are accepted. With hours selected, "3" becomes 180
                // minutes; with minutes selected it stays 3.
                job.Schedule.IntervalMinutes = SelectedIntervalUnit == Strings.UnitHours ? amount * 60 : amount;
            }
            else
            {
                problems.Add(Strings.IntervalInvalid);
            }
        }

        if (job.Schedule.Kind == ScheduleKind.AtTime)
        {
            // Accepts "7:30" or "07:30" in invariant notation, and the time must be below one day;
            // "7:30" gives 450 minutes.
            if (TimeSpan.TryParseExact(TimeText.Trim(), ["h\\:mm", "hh\\:mm"], CultureInfo.InvariantCulture, out TimeSpan time)
                && time < TimeSpan.FromDays(1))
            {
                job.Schedule.TimeOfDayMinutes = (int)time.TotalMinutes;
            }
            else
            {
                problems.Add(Strings.TimeInvalid);
            }
        }

        job.WatchLocalChanges = WatchLocalChanges;
        // Example: "0" is clamped to 1, and "abc" falls back to 10.
        job.WatchQuietSeconds = ParseInt(WatchQuietText, 10, 1, 3600);
        job.FullScanMinutes = ParseInt(FullScanText, 60, 1, 1440);

        job.ExcludeSets = [.. ExclusionSetOptions.Where(set => set.IsSelected).Select(set => set.Id)];
        // Empty lines are dropped, and trimming also removes the '\r' of Windows line ends.
        job.ExcludePatterns = [.. ExcludeText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)];
        job.SkipHiddenFiles = SkipHidden;

        // Reset first, so a blank field clears a limit the original had.
        job.MaxFileSizeBytes = null;
        if (!string.IsNullOrWhiteSpace(MaxSizeText))
        {
            if (double.TryParse(MaxSizeText, NumberStyles.Float, CultureInfo.CurrentCulture, out double megabyte) && megabyte > 0)
            {
                // "1.5" (in current-culture notation) gives 1.5 × 1024 × 1024 = 1,572,864 bytes,
                // truncated to a whole number.
                job.MaxFileSizeBytes = (long)(megabyte * 1024 * 1024);
            }
            else
            {
                problems.Add(Strings.MaxSizeInvalid);
            }
        }

        job.DeleteThresholdPercent = ParseInt(ThresholdPercentText, 20, 0, 100);
        job.DeleteThresholdCount = ParseInt(ThresholdCountText, 500, 0, int.MaxValue);

        job.MoveRemoteDeletesToTrash = MoveToTrash;
        job.Parallelism = ParseInt(ParallelismText, 4, 1, 16);
        job.ExactCompare = ExactCompare;

        return job;
    }

    /// <summary>
    /// Spiegelt ein gespeichertes Ziel in die Felder, Einheiten werden vorweg gewählt.
    /// </summary>
    private void ApplyOriginal()
    {
        // Only text and flag fields are set here. The Selected* properties need the option lists
        // that LoadAsync builds.
        isLoading = true;

        Name = original.Name;
        LocalPath = original.LocalPath;
        RemotePath = original.RemotePath;

        int interval = original.Schedule.IntervalMinutes;
        // Whole hours are shown in hours: 120 gives "2" hours, while 90 or 0 stay in minutes as
        // "90" or "0".
        bool inHours = interval % 60 == 0 && interval >= 60;
        IntervalText = (inHours ? interval / 60 : interval).ToString(CultureInfo.CurrentCulture);
        SelectedIntervalUnit = inHours ? Strings.UnitHours : Strings.UnitMinutes;

        // 450 minutes become "07:30", the format that BuildJob parses back.
        TimeText = TimeSpan.FromMinutes(original.Schedule.TimeOfDayMinutes)
            .ToString(@"hh\:mm", CultureInfo.InvariantCulture);

        WatchLocalChanges = original.WatchLocalChanges;
        WatchQuietText = original.WatchQuietSeconds.ToString(CultureInfo.CurrentCulture);
        FullScanText = original.FullScanMinutes.ToString(CultureInfo.CurrentCulture);

        ExcludeText = string.Join('\n', original.ExcludePatterns);
        SkipHidden = original.SkipHiddenFiles;
        // Bytes are shown as megabytes with at most two decimals, so 1,572,864 gives "1.5". A
        // saved size that is not a multiple of 0.01 MB comes back rounded on the next save.
        MaxSizeText = original.MaxFileSizeBytes is { } bytes
            ? (bytes / 1024d / 1024).ToString("0.##", CultureInfo.CurrentCulture)
            : "";

        ThresholdPercentText = original.DeleteThresholdPercent.ToString(CultureInfo.CurrentCulture);
        ThresholdCountText = original.DeleteThresholdCount.ToString(CultureInfo.CurrentCulture);

        MoveToTrash = original.MoveRemoteDeletesToTrash;
        ParallelismText = original.Parallelism.ToString(CultureInfo.CurrentCulture);
        ExactCompare = original.ExactCompare;
        isLoading = false;
    }

    private async Task SaveAsync()
    {
        // Clears the previous message first.
        ErrorText = null;

        SyncJob job = BuildJob(out List<string> problems);
        // Field problems stop here before the service is called.
        if (problems.Count > 0)
        {
            ErrorText = string.Join(Environment.NewLine, problems);
            return;
        }

        IsBusy = true;

        try
        {
            await jobs.SaveAsync(job);
            closeRequested.OnNext(true);
        }
        catch (SyncValidationException exception)
        {
            // Validation by the service lists all of its problems, while other failures show their
            // message and cancellation passes through. The dialog closes only after success.
            ErrorText = string.Join(Environment.NewLine, exception.Problems);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task BrowseLocalAsync()
    {
        // Null or an empty string means no folder was chosen, and the path stays as it was.
        string? folder = await PickLocalFolder.Handle(default(RxVoid)).ToTask();
        if (folder is { Length: > 0 })
        {
            LocalPath = folder;

            if (string.IsNullOrWhiteSpace(Name))
            {
                // The default name is the folder's last segment, taken only when Name is blank.
                // Trimming the trailing separator first turns "C:\Data\" into "Data".
                Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(folder));
            }
        }
    }

    private async Task BrowseRemoteAsync()
    {
        // Picking a remote folder needs a connection; the message stays until the next save
        // attempt.
        if (SelectedConnection is not { } connection)
        {
            ErrorText = Strings.ConnectionRequired;
            return;
        }

        // The current path is passed as the start point, and null leaves it unchanged.
        string? picked = await windows.PickRemoteFolderAsync(connection, RemotePath);
        if (picked is not null)
        {
            RemotePath = picked;
        }
    }

    /// <summary>
    /// Setzt das Löschen über den Mülleimer als Vorgabe nach dem Versioning des Buckets.
    /// Ohne Versioning geht Löschen standardmäßig in den Mülleimer.
    /// </summary>
    private async Task ApplyVersioningDefaultAsync(BucketConnectionSummary connection)
    {
        try
        {
            // Runs unawaited from the SelectedConnection setter, so it can finish after the user
            // has already toggled MoveToTrash.
            IBucketFileSystem fileSystem = await fileSystems.OpenAsync(connection.Id, true, CancellationToken.None);
            try
            {
                // Counts as versioned only when the file system reports version support and the
                // root reports Enabled; any other status keeps deletes in the trash.
                bool versioned = fileSystem.Features.HasFlag(FileSystemFeatures.Versions)
                    && (await fileSystem.GetVersioningAsync("/", CancellationToken.None)).Status == BucketVersioningStatus.Enabled;

                await Dispatcher.UIThread.InvokeAsync(() => MoveToTrash = !versioned);
            }
            finally
            {
                // The file system is disposed only when it implements IAsyncDisposable.
                if (fileSystem is IAsyncDisposable disposable)
                {
                    await disposable.DisposeAsync();
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Ohne Nachfrage bleibt die vorherige Einstellung am Editor stehen.
        }
    }

    private async Task RefreshWarningsAsync()
    {
        // Without a path or a connection the previous warnings stay in place.
        if (string.IsNullOrWhiteSpace(LocalPath) || SelectedConnection is null)
        {
            return;
        }

        // The job is built from the fields even when they have problems; overlap checks need only
        // paths and the connection.
        SyncJob job = BuildJob(out _);
        IReadOnlyList<string> overlaps = await jobs.FindOverlapsAsync(job);

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            Warnings.Clear();
            foreach (string warning in overlaps)
            {
                Warnings.Add(warning);
            }

            this.RaisePropertyChanged(nameof(HasWarnings));
        });
    }

    private async Task ScanLocalAsync()
    {
        // Cancelling the earlier scan lets the newest path win; this scan keeps its own source so
        // later calls cannot swap its token.
        previewCancellation?.Cancel();
        CancellationTokenSource cancellation = previewCancellation = new CancellationTokenSource();
        string root = LocalPath;

        // A blank or missing directory clears the preview, so counting shows the pending text
        // instead of stale numbers.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
        {
            preview = null;
            ExclusionCountText = Strings.ExclusionCountPending;
            return;
        }

        try
        {
            // The scan runs on the thread pool with the local root and its token; the count is
            // then recomputed on the UI thread.
            preview = await Task.Run(() => ExclusionPreview.ScanAsync(trees.Create(root), 500000, cancellation.Token), cancellation.Token);
            await Dispatcher.UIThread.InvokeAsync(UpdateCount);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Read and access errors only reset the text, and cancellation is ignored because a
            // newer scan has taken over.
            ExclusionCountText = Strings.ExclusionCountPending;
        }
    }

    /// <summary>
    /// Rechnet die Ausschlusszahl nach, mit kurzer Pause, damit Tippen nicht jedesmal neu rechnen muss.
    /// </summary>
    private void QueueCount()
    {
        // Changes made while fields are frozen do not count.
        if (isLoading)
        {
            return;
        }

        // Example: three keystrokes 100 ms apart cancel the first two delays, so one count runs
        // 250 ms after the last key.
        countCancellation?.Cancel();
        CancellationTokenSource cancellation = countCancellation = new CancellationTokenSource();

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(250, cancellation.Token);
                await Dispatcher.UIThread.InvokeAsync(UpdateCount);
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void UpdateCount()
    {
        // Reads the preview once, so a scan that replaces it meanwhile does not mix results.
        ExclusionPreview? current = preview;
        if (current is null)
        {
            ExclusionCountText = Strings.ExclusionCountPending;
            return;
        }

        // Evaluates the current fields against the scanned files. The truncated text is used when
        // the scan stopped before the end.
        SyncJob job = BuildJob(out _);
        ExclusionCounts counts = current.Evaluate(job);
        ExclusionCountText = string.Format(
            current.IsTruncated ? Strings.ExclusionCountTruncated : Strings.ExclusionCount,
            counts.ExcludedFiles, counts.TotalFiles);
    }

    /// <summary>
    /// Sagt ausdrücklich, was in diesem Build nicht geht, statt die Auswahl stillschweigend zu kappen.
    /// </summary>
    private void UpdateLicenseNotice()
    {
        // With advanced sync there is nothing to report.
        if (features.CanUseAdvancedSync)
        {
            ProNotice = null;
            return;
        }

        // The selection is kept as chosen; the notice lists every rule the built job breaks, and
        // no notice is shown when the list is empty.
        IReadOnlyList<string> violations = SyncLicenseRules.Violations(BuildJob(out _), features);

        ProNotice = violations.Count == 0
            ? null
            : string.Join(Environment.NewLine, violations);
    }

    /// <summary>
    /// Every id other than "system" and "office" gets the development title.
    /// </summary>
    private static string SetTitle(string id) => id switch
    {
        "system" => Strings.SetSystem,
        "office" => Strings.SetOffice,
        _ => Strings.SetDevelopment
    };

    private static int ParseInt(string text, int fallback, int min, int max)
    {
        // Unparsable text gives the fallback, and parsed values are clamped: ParseInt("32", 4, 1,
        // 16) gives 16, and "" gives 4.
        if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int value))
        {
            return fallback;
        }

        return Math.Clamp(value, min, max);
    }
}
