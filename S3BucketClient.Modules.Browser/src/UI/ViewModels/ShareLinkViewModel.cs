/*
 * View model for a dialog that creates presigned sharing links, either download links for chosen
 * files or one upload link into a folder, and keeps a per-connection history of them. The two
 * factory methods fix the kind, targets and license flag. The bound properties let the user choose
 * a preset or custom lifetime and optional file names. GenerateAsync checks those inputs, asks the
 * bucket file system for one link per target, then shows the links, expiry text, a QR code or curl
 * command. It then records the links in the history and copies them all to the clipboard through
 * the CopyToClipboard interaction. Commands are disabled while IsBusy is set, so only one
 * generation runs at a time.
 */
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Subjects;
using ReactiveUI;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>
/// Lets the user generate sharing links — one for a download or a whole
/// folder, one for an upload — after first setting how long they stay valid.
/// </summary>
public sealed class ShareLinkViewModel : ViewModelBase
{
    private readonly IBucketFileSystem _fileSystem;
    private readonly string _connectionName;
    private readonly IReadOnlyList<FileSystemEntry> _files;
    private readonly string? _uploadDirectory;
    private readonly ShareLinkHistory? _history;
    private readonly TimeProvider _timeProvider;
    private readonly Subject<RxVoid> _closeRequested = new();
    /// <summary>
    /// Starts as null! but is set in the constructor before any binding can read it, so
    /// IsCustomLifetime can dereference it.
    /// </summary>
    private ShareLifetimeOption _selectedLifetime = null!;
    /// <summary>
    /// Together with the default unit of days, this makes the custom field start at 12 days.
    /// </summary>
    private decimal? _customAmount = 12m;
    private ShareLifetimeUnit _customUnit;
    private bool _forceDownloadFileName;
    private string? _downloadFileName;
    private string? _uploadFileName;
    private bool _hasLinks;
    private string? _expiresText;
    private byte[]? _qrCodePng;
    private string? _curlCommand;
    private bool _isHistoryEmpty = true;
    private bool _isBusy;
    private string? _errorText;
    private string? _noticeText;

    private ShareLinkViewModel(
        IBucketFileSystem fileSystem,
        string connectionName,
        ShareLinkKind kind,
        IReadOnlyList<FileSystemEntry> files,
        string? uploadDirectory,
        bool canCustomize,
        ShareLinkHistory? history,
        TimeProvider timeProvider)
    {
        _fileSystem = fileSystem;
        _connectionName = connectionName;
        _files = files;
        _uploadDirectory = uploadDirectory;
        _history = history;
        _timeProvider = timeProvider;

        Kind = kind;
        CanCustomize = canCustomize;
        // Download titles quote the single file name or use a plural form for the file count;
        // upload titles quote the target directory.
        Title = kind is ShareLinkKind.Download
            ? files.Count == 1
                ? string.Format(Strings.ShareLinkTitle, $"“{files[0].Name}”")
                : Plural.Format(files.Count, Strings.ShareLinksTitle_One, Strings.ShareLinksTitle_Few, Strings.ShareLinksTitle_Many)
            : string.Format(Strings.UploadLinkTitle, $"“{uploadDirectory}”");
        Target = kind is ShareLinkKind.Download
            ? (files.Count == 1 ? files[0].Path : string.Join(", ", files.Select(static file => file.Path)))
            : uploadDirectory ?? string.Empty;

        LifetimeOptions =
        [
            new ShareLifetimeOption(Strings.Lifetime1Hour, TimeSpan.FromHours(1)),
            new ShareLifetimeOption(Strings.Lifetime1Day, TimeSpan.FromDays(1)),
            new ShareLifetimeOption(Strings.LifetimeThreeDays, TimeSpan.FromDays(3)),
            new ShareLifetimeOption(Strings.Lifetime7Days, TimeSpan.FromDays(7)),
            new ShareLifetimeOption(Strings.LifetimeMonth, ShareLinks.MaximumLifetime),
            new ShareLifetimeOption(Strings.LifetimeCustom, null),
        ];
        // Defaults to the one-day preset; the last option has a null lifetime, which marks it as
        // the custom entry.
        SelectedLifetime = LifetimeOptions[1];
        LifetimeUnits =
        [
            new ShareLifetimeUnit(Strings.UnitMinutes, TimeSpan.FromMinutes(1)),
            new ShareLifetimeUnit(Strings.UnitHours, TimeSpan.FromHours(1)),
            new ShareLifetimeUnit(Strings.UnitDays, TimeSpan.FromDays(1)),
            new ShareLifetimeUnit(Strings.UnitWeeks, TimeSpan.FromDays(7)),
            new ShareLifetimeUnit(Strings.UnitMonths, TimeSpan.FromDays(30)),
        ];
        CustomUnit = LifetimeUnits[2];

        // Only a single download gets a prefilled download name; upload starts with an empty name
        // so the field shows as blank rather than unset.
        DownloadFileName = files.Count == 1 ? files[0].Name : null;
        UploadFileName = kind is ShareLinkKind.Upload ? "" : null;

        Links = [];

        // Generation is blocked while a previous run is still busy, so two runs can't both fill
        // Links and History.
        GenerateCommand = ReactiveCommand.CreateFromTask(GenerateAsync, this.WhenAnyValue(static x => x.IsBusy).Select(static isBusy => !isBusy));
        CopyAllCommand = ReactiveCommand.CreateFromTask(
            () => CopyAsync(string.Join(Environment.NewLine, Links.Select(static link => link.Url))),
            this.WhenAnyValue(static x => x.HasLinks));
        // Enabled only once an upload link has produced a curl command.
        CopyCurlCommand = ReactiveCommand.CreateFromTask(
            () => CopyAsync(CurlCommand ?? ""),
            this.WhenAnyValue(static x => x.CurlCommand, static (string? curl) => curl is not null));
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(RxVoid.Default));

        CopyToClipboard = new Interaction<string, RxVoid>();

        // Without a history store the commands are no-ops, so the view can bind to them either way
        // and History simply stays empty.
        if (_history is not null)
        {
            History = [];
            LoadHistoryCommand = ReactiveCommand.CreateFromTask(LoadHistoryAsync);
            RemoveExpiredCommand = ReactiveCommand.CreateFromTask(RemoveExpiredAsync, canExecute: null!);
            // History loading starts here without being awaited; the collection fills in when the
            // store answers.
            _ = LoadHistoryAsync();
        }
        else
        {
            History = [];
            LoadHistoryCommand = ReactiveCommand.Create(() => { });
            RemoveExpiredCommand = ReactiveCommand.Create(() => { });
        }
    }

    public static string LockedHint => string.Format(Strings.LockedHint, LicenseFeatures.ActivationHint);

    /// <summary>
    /// Links for downloading the given files; a single file works
    /// without a license.
    /// </summary>
    public static ShareLinkViewModel ForDownload(
        IBucketFileSystem fileSystem, string connectionName, IReadOnlyList<FileSystemEntry> files, bool canCustomize, ShareLinkHistory? history,
        TimeProvider? timeProvider = null) =>
        new(fileSystem, connectionName, ShareLinkKind.Download, files, null, canCustomize, history, timeProvider ?? TimeProvider.System);

    /// <summary>
    /// A link giving the right to upload into — but not to browse — the given folder.
    /// An upload link always requires a license; generating checks this.
    /// </summary>
    public static ShareLinkViewModel ForUpload(
        IBucketFileSystem fileSystem, string connectionName, string directory, bool canCustomize, ShareLinkHistory? history,
        TimeProvider? timeProvider = null) =>
        new(fileSystem, connectionName, ShareLinkKind.Upload, [], directory, canCustomize, history, timeProvider ?? TimeProvider.System);

    public IObservable<RxVoid> CloseRequested => _closeRequested;

    /// <summary>
    /// The view puts text on the clipboard; the test instead checks
    /// what would be copied.
    /// </summary>
    public Interaction<string, RxVoid> CopyToClipboard { get; }

    /// <summary>What it's about — “GET LINK FOR DOWNLOAD …” / “GIVE RIGHT TO UPLOAD …”.</summary>
    public string Title { get; }

    /// <summary>The full path(s) that appear in the title.</summary>
    public string Target { get; }

    public ShareLinkKind Kind { get; }

    public bool IsUpload => Kind is ShareLinkKind.Upload;

    public bool IsDownload => Kind is ShareLinkKind.Download;

    /// <summary>
    /// True only for a download of exactly one file; a custom download name and the unlicensed path
    /// both depend on it.
    /// </summary>
    public bool IsSingleDownload => IsDownload && _files.Count == 1;

    public bool CanCustomize { get; }

    /// <summary>
    /// Without a license only a single-file download may be generated; several files or any upload
    /// need CanCustomize.
    /// </summary>
    public bool CanGenerate => CanCustomize || (IsDownload && _files.Count == 1);

    public bool ShowLockedHint => !CanCustomize;

    public bool ShowHistory => _history is not null;

    public string RevocationNote => ShareLinks.RevocationNote;

    public IReadOnlyList<ShareLifetimeOption> LifetimeOptions { get; }

    public IReadOnlyList<ShareLifetimeUnit> LifetimeUnits { get; }

    public ShareLifetimeOption SelectedLifetime
    {
        get => _selectedLifetime;
        set
        {
            // IsCustomLifetime is derived from this value, so its change has to be raised by hand.
            _ = this.RaiseAndSetIfChanged(ref _selectedLifetime, value);
            this.RaisePropertyChanged(nameof(IsCustomLifetime));
        }
    }

    public bool IsCustomLifetime => SelectedLifetime.Lifetime is null;

    public decimal? CustomAmount
    {
        get => _customAmount;
        set => _ = this.RaiseAndSetIfChanged(ref _customAmount, value);
    }

    public ShareLifetimeUnit CustomUnit
    {
        get => _customUnit;
        set => _ = this.RaiseAndSetIfChanged(ref _customUnit, value);
    }

    public bool ForceDownloadFileName
    {
        get => _forceDownloadFileName;
        set => _ = this.RaiseAndSetIfChanged(ref _forceDownloadFileName, value);
    }

    public string? DownloadFileName
    {
        get => _downloadFileName;
        set => _ = this.RaiseAndSetIfChanged(ref _downloadFileName, value);
    }

    public string? UploadFileName
    {
        get => _uploadFileName;
        set => _ = this.RaiseAndSetIfChanged(ref _uploadFileName, value);
    }

    public ObservableCollection<GeneratedShareLinkViewModel> Links { get; }

    public bool HasLinks
    {
        get => _hasLinks;
        private set => _ = this.RaiseAndSetIfChanged(ref _hasLinks, value);
    }

    public string? ExpiresText
    {
        get => _expiresText;
        private set => _ = this.RaiseAndSetIfChanged(ref _expiresText, value);
    }

    public byte[]? QrCodePng
    {
        get => _qrCodePng;
        private set => _ = this.RaiseAndSetIfChanged(ref _qrCodePng, value);
    }

    public string? CurlCommand
    {
        get => _curlCommand;
        private set => _ = this.RaiseAndSetIfChanged(ref _curlCommand, value);
    }

    public ObservableCollection<ShareHistoryItemViewModel> History { get; }

    public bool IsHistoryEmpty
    {
        get => _isHistoryEmpty;
        private set => _ = this.RaiseAndSetIfChanged(ref _isHistoryEmpty, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => _ = this.RaiseAndSetIfChanged(ref _isBusy, value);
    }

    public string? ErrorText
    {
        get => _errorText;
        private set => _ = this.RaiseAndSetIfChanged(ref _errorText, value);
    }

    public string? NoticeText
    {
        get => _noticeText;
        private set => _ = this.RaiseAndSetIfChanged(ref _noticeText, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> GenerateCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CopyAllCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CopyCurlCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadHistoryCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> RemoveExpiredCommand { get; }

    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    /// <summary>
    /// Returns null when the custom amount is missing or not positive; GenerateAsync turns that
    /// into a prompt to enter a lifetime.
    /// </summary>
    public TimeSpan? ResolveLifetime()
    {
        // Unlicensed users always get the default lifetime, whatever preset or custom value the UI
        // shows.
        if (!CanCustomize)
        {
            return ShareLinks.DefaultLifetime;
        }

        if (SelectedLifetime.Lifetime is { } presetLifetime)
        {
            return presetLifetime;
        }

        // A null amount also fails this pattern, so an empty field and zero or negative values are
        // handled the same way.
        if (CustomAmount is not > 0m)
        {
            return null;
        }

        try
        {
            // Multiplies the amount by the unit's ticks. For example, 12 × days (864,000,000,000
            // ticks) gives 10,368,000,000,000 ticks, which is 12 days. Fractions are truncated by
            // the cast to long.
            return TimeSpan.FromTicks((long)(CustomAmount * CustomUnit.Unit.Ticks));
        }
        catch (OverflowException)
        {
            // A value too large for decimal or long becomes TimeSpan.MaxValue, so ValidateLifetime
            // rejects it as too long instead of letting it crash.
            return TimeSpan.MaxValue;
        }
    }

    /// <summary>
    /// Converts to the machine's local zone and uses the short date and time pattern of the current
    /// culture.
    /// </summary>
    internal static string FormatTime(DateTimeOffset time) =>
        time.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// The checks run in a fixed order: license, then lifetime, then names. Each check sets
    /// ErrorText and returns before anything is created. Old messages are cleared first so they do
    /// not linger.
    /// </summary>
    private async Task GenerateAsync()
    {
        ErrorText = null;
        NoticeText = null;

        if (!CanGenerate)
        {
            ErrorText = IsUpload
                ? string.Format(Strings.UploadLinksLicense, LicenseFeatures.ActivationHint)
                : string.Format(Strings.SeveralLinksLicense, LicenseFeatures.ActivationHint);
            return;
        }

        if (ResolveLifetime() is not { } lifetime)
        {
            ErrorText = Strings.EnterLifetime;
            return;
        }

        if (ShareLinks.ValidateLifetime(lifetime) is { } lifetimeError)
        {
            ErrorText = lifetimeError;
            return;
        }

        var targets = new List<(string Name, string Path)>();
        if (IsUpload)
        {
            var fileName = (UploadFileName ?? "").Trim();
            // Rejects names that would escape or nest inside the target folder: empty, containing
            // a forward or back slash, or the "." and ".." entries.
            if (fileName.Length == 0 || fileName.IndexOfAny(['/', '\\']) >= 0 || fileName is "." or "..")
            {
                ErrorText = Strings.EnterUploadName;
                return;
            }

            // A null upload directory falls back to the bucket root, so the key becomes "/name".
            targets.Add((fileName, Combine(_uploadDirectory ?? "/", fileName)));
        }
        else
        {
            targets.AddRange(_files.Select(static file => (file.Name, file.Path)));
        }

        string? downloadFileName = null;
        // A forced file name is only sent for a licensed single download; otherwise the request
        // carries null.
        if (IsSingleDownload && CanCustomize && ForceDownloadFileName)
        {
            downloadFileName = (DownloadFileName ?? "").Trim();
            if (downloadFileName.Length == 0)
            {
                ErrorText = Strings.EnterDownloadName;
                return;
            }
        }

        IsBusy = true;
        try
        {
            var request = new ShareLinkRequest(lifetime, Kind, downloadFileName);
            var created = new List<(string Name, string Path, ShareLink Link)>();
            // Links are created one at a time and collected first. If any call throws, the catch
            // leaves the previously shown Links untouched.
            foreach (var (name, path) in targets)
            {
                created.Add((name, path, await _fileSystem.CreateShareLinkAsync(path, request, CancellationToken.None)));
            }

            Links.Clear();
            foreach (var (name, _, link) in created)
            {
                Links.Add(new GeneratedShareLinkViewModel(name, link, CopyAsync));
            }

            HasLinks = Links.Count > 0;
            // When several links were made, the earliest expiry is shown, so the text never
            // promises more time than the shortest-lived link has.
            var earliestExpiry = created.Min(static item => item.Link.ExpiresAt);
            ExpiresText = string.Format(
                Plural.Pick(created.Count, Strings.LinksExpire_One, Strings.LinksExpire_Many, Strings.LinksExpire_Many),
                FormatTime(earliestExpiry), ShareLinks.DescribeRemaining(lifetime));
            // The QR code is only drawn for one link, and only when licensed.
            QrCodePng = CanCustomize && created.Count == 1 ? RenderQrCode(created[0].Link.Url.AbsoluteUri) : null;
            CurlCommand = IsUpload
                ? $"curl --upload-file \"{targets[0].Name}\" \"{created[0].Link.Url.AbsoluteUri}\""
                : null;

            // History is written before copying, so the history list already holds the new entries
            // when the copy notice appears.
            await RecordAsync(created.Select(static item => (item.Path, item.Link)).ToList());
            await CopyAsync(string.Join(Environment.NewLine, Links.Select(static link => link.Url)));
        }
        catch (FileSystemException exception)
        {
            ErrorText = exception.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every record in the batch gets a fresh id and the same creation time, then the list is
    /// reloaded from the store.
    /// </summary>
    private async Task RecordAsync(IReadOnlyList<(string Path, ShareLink Link)> created)
    {
        if (_history is null)
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        try
        {
            await _history.AddAsync(
                created.Select(item => new ShareLinkRecord(
                    Guid.NewGuid(), _connectionName, item.Path, Kind, now, item.Link.ExpiresAt, item.Link.Url.AbsoluteUri)).ToList(),
                CancellationToken.None);
            await LoadHistoryAsync();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ErrorText = string.Format(Strings.LinkCreatedNotSaved, exception.Message);
        }
    }

    private async Task LoadHistoryAsync()
    {
        if (_history is null)
        {
            return;
        }

        // The store's order is kept, and the list is rebuilt rather than merged, so removed
        // records disappear from the view.
        var records = await _history.GetAllAsync(CancellationToken.None);
        // One "now" is shared by every item, so all entries are judged against the same moment.
        var now = _timeProvider.GetUtcNow();
        History.Clear();
        foreach (var record in records)
        {
            History.Add(new ShareHistoryItemViewModel(record, now, CopyAsync));
        }

        IsHistoryEmpty = History.Count == 0;
    }

    private async Task RemoveExpiredAsync()
    {
        if (_history is null)
        {
            return;
        }

        // The store decides what counts as expired; the view then reloads the whole list to
        // reflect it.
        await _history.RemoveExpiredAsync(CancellationToken.None);
        await LoadHistoryAsync();
    }

    /// <summary>
    /// Empty text is ignored, which covers CopyAll with no links and CopyCurl with no command. The
    /// notice is only set once the interaction handler has finished.
    /// </summary>
    private async Task CopyAsync(string text)
    {
        if (text.Length == 0)
        {
            return;
        }

        await CopyToClipboard.Handle(text).ToTask();
        NoticeText = Strings.CopiedToClipboard;
    }

    /// <summary>
    /// Trailing slashes are trimmed so exactly one slash separates the parts: "/docs/" and "a.txt"
    /// give "/docs/a.txt", and "/" gives "/a.txt".
    /// </summary>
    private static string Combine(string directory, string name) =>
        directory.TrimEnd('/') + "/" + name;

    /// <summary>
    /// Uses the lowest error-correction level and 6 pixels per module to produce PNG bytes. The
    /// generator and the QR data are disposed once the image is rendered.
    /// </summary>
    internal static byte[] RenderQrCode(string text)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.L);
        return new QRCoder.PngByteQRCode(data).GetGraphic(pixelsPerModule: 6);
    }
}
