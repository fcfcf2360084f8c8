/*
 * Shows and changes one bucket's versioning status and its noncurrent-version expiration rule.
 * Every management action goes through RunAsync, which sets the busy flag, clears both messages
 * and catches backend errors. Each write is followed by ReloadAsync, so Status and ExpirationDays
 * reflect what the backend reports afterwards. Command availability is recomputed from IsBusy,
 * Status, ExpirationDays and the days text. All four management commands stay disabled until
 * LoadCommand has filled Status or ExpirationDays.
 */
using System;
using System.Globalization;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>Versioning and lifecycle rules for a single bucket. License-gated.</summary>
public sealed partial class BucketSettingsViewModel : ViewModelBase
{
    private readonly IBucketFileSystem _fileSystem;
    private readonly string _path;
    private readonly DialogService _dialogService;

    private readonly Subject<RxVoid> _closeRequested = new();
    private BucketVersioningStatus? _status;
    private int? _expirationDays;
    /// <summary>
    /// Default shown in the days box before any rule is loaded. ReloadAsync overwrites it only when
    /// the bucket has a rule, so with no rule the box keeps 30 or whatever the user typed.
    /// </summary>
    private string _expirationDaysText = 30.ToString(CultureInfo.InvariantCulture);
    private bool _isBusy;
    private string? _errorText;
    private string? _noticeText;

    public BucketSettingsViewModel(
        IBucketFileSystem fileSystem, string path, string bucketName,
        bool canManage, DialogService dialogService)
    {
        _fileSystem = fileSystem;
        _path = path;
        _dialogService = dialogService;

        BucketName = bucketName;
        // Read-only backends never get management actions, whatever the license says.
        CanManage = canManage && !fileSystem.IsReadOnly;
        Title = string.Format(Strings.BucketSettingsTitle, bucketName);
        // Built from the raw license flag rather than CanManage. A read-only backend with a valid
        // license therefore disables actions without showing the license hint.
        LicenseHint = canManage ? null : string.Format(Strings.BucketSettingsLicense, LicenseFeatures.ActivationHint);

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);
        // Enabling is offered only from Unversioned or Suspended, so a null Status before loading
        // keeps it disabled.
        EnableCommand = ReactiveCommand.CreateFromTask(EnableAsync,
            this.WhenAnyValue(
                settings => settings.IsBusy,
                settings => settings.Status,
                (isBusy, status) => !isBusy && CanManage && status is BucketVersioningStatus.Unversioned or BucketVersioningStatus.Suspended));
        SuspendCommand = ReactiveCommand.CreateFromTask(SuspendAsync,
            this.WhenAnyValue(
                settings => settings.IsBusy,
                settings => settings.Status,
                (isBusy, status) => !isBusy && CanManage && status == BucketVersioningStatus.Enabled));
        // Expiration rules need existing version history (Enabled or Suspended) and a non-blank
        // days text. The number itself is checked only when the command runs.
        SaveExpirationCommand = ReactiveCommand.CreateFromTask(SaveExpirationAsync,
            this.WhenAnyValue(
                settings => settings.IsBusy,
                settings => settings.Status,
                settings => settings.ExpirationDaysText,
                (isBusy, status, days) =>
                    !isBusy && CanManage && status is BucketVersioningStatus.Enabled or BucketVersioningStatus.Suspended
                    && !string.IsNullOrWhiteSpace(days)));
        // Removal depends only on a loaded rule being present, not on the versioning status.
        RemoveExpirationCommand = ReactiveCommand.CreateFromTask(RemoveExpirationAsync,
            this.WhenAnyValue(
                settings => settings.IsBusy,
                settings => settings.ExpirationDays,
                (isBusy, days) => !isBusy && CanManage && days is not null));
        // Only emits on CloseRequested; whoever subscribes does the actual closing.
        CloseCommand = ReactiveCommand.Create(() => _closeRequested.OnNext(default));
    }

    public IObservable<RxVoid> CloseRequested => _closeRequested;

    public string Title { get; }
    public string BucketName { get; }
    public bool CanManage { get; }
    public string? LicenseHint { get; }

    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> EnableCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SuspendCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> SaveExpirationCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RemoveExpirationCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CloseCommand { get; }

    public BucketVersioningStatus? Status
    {
        get => _status;
        private set
        {
            // The derived display properties have no backing fields. Each Status change must
            // announce them here, or bindings keep stale text.
            _ = this.RaiseAndSetIfChanged(ref _status, value);
            this.RaisePropertyChanged(nameof(StatusDisplay));
            this.RaisePropertyChanged(nameof(StatusHint));
            this.RaisePropertyChanged(nameof(IsLoaded));
            this.RaisePropertyChanged(nameof(HasHistory));
        }
    }

    /// <summary>History that already exists — it defines what suspending really means.</summary>
    public bool HasHistory => Status is BucketVersioningStatus.Enabled or BucketVersioningStatus.Suspended;

    public string StatusDisplay => Status switch
    {
        BucketVersioningStatus.Enabled => Strings.VersioningEnabled,
        BucketVersioningStatus.Suspended => Strings.VersioningSuspended,
        BucketVersioningStatus.Unversioned => Strings.VersioningOff,
        _ => "–",
    };

    public string? StatusHint => Status switch
    {
        BucketVersioningStatus.Enabled => Strings.VersioningEnabledHint,
        BucketVersioningStatus.Suspended => Strings.VersioningSuspendedHint,
        BucketVersioningStatus.Unversioned => Strings.VersioningOffHint,
        _ => null,
    };

    public int? ExpirationDays
    {
        get => _expirationDays;
        private set
        {
            _ = this.RaiseAndSetIfChanged(ref _expirationDays, value);
            // ExpirationDisplay is computed from ExpirationDays, so it must be announced alongside
            // it.
            this.RaisePropertyChanged(nameof(ExpirationDisplay));
        }
    }

    public string ExpirationDisplay => ExpirationDays is { } days
        ? string.Format(Strings.ExpirationRuleActive, days)
        : Strings.ExpirationRuleNone;

    public string ExpirationDaysText
    {
        get => _expirationDaysText;
        set => _ = this.RaiseAndSetIfChanged(ref _expirationDaysText, value);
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

    public override void Dispose()
    {
        _closeRequested.Dispose();
        base.Dispose();
    }

    private Task LoadAsync() => RunAsync(ReloadAsync);

    private async Task EnableAsync()
    {
        if (!await _dialogService.Confirm.Handle(new ConfirmationRequest(
                Strings.EnableVersioningTitle,
                Strings.EnableVersioningMessage)).ToTask())
        {
            return;
        }

        if (await RunAsync(async () =>
        {
            // CancellationToken.None means these backend calls cannot be cancelled once started.
            await _fileSystem.SetVersioningAsync(_path, enabled: true, CancellationToken.None);
            await ReloadAsync();
        }))
        {
            // Reload has already run here, so ExpirationDays reflects the backend. Without a rule,
            // the notice suggests adding one.
            NoticeText = ExpirationDays is null
                ? Strings.VersioningEnabledSuggestRule
                : Strings.VersioningEnabledNotice;
        }
    }

    private async Task SuspendAsync()
    {
        // Marked destructive in the confirmation request. The RunAsync result is discarded because
        // failures already show through ErrorText.
        if (!await _dialogService.Confirm.Handle(new ConfirmationRequest(
                Strings.SuspendVersioningTitle,
                Strings.SuspendVersioningMessage,
                IsDestructive: true)).ToTask())
        {
            return;
        }

        _ = await RunAsync(async () =>
        {
            await _fileSystem.SetVersioningAsync(_path, enabled: false, CancellationToken.None);
            await ReloadAsync();
        });
    }

    private async Task SaveExpirationAsync()
    {
        // Parsed in the current culture, matching how ReloadAsync formats the loaded value. For
        // example, " 45 " trims to 45 and passes, while 0 or 3651 fails the 1–3650 range.
        if (!int.TryParse(ExpirationDaysText.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var days)
            || days is < 1 or > 3650)
        {
            // A validation failure sets the error directly and never reaches RunAsync or the
            // backend.
            ErrorText = string.Format(Strings.ExpirationDaysInvalid, 1, 3650);
            return;
        }

        if (await RunAsync(async () =>
        {
            await _fileSystem.SetNoncurrentVersionExpirationAsync(_path, days, CancellationToken.None);
            await ReloadAsync();
        }))
        {
            // Set only after RunAsync returns true, because RunAsync clears NoticeText when it
            // starts.
            NoticeText = string.Format(Strings.ExpirationRuleSaved, days);
        }
    }

    private Task RemoveExpirationAsync() => RunAsync(async () =>
    {
        // Same backend call as saving, but with null days.
        await _fileSystem.SetNoncurrentVersionExpirationAsync(_path, days: null, CancellationToken.None);
        await ReloadAsync();
    });

    private async Task ReloadAsync()
    {
        // Status and expiration come from one call, so both properties are refreshed together.
        var current = await _fileSystem.GetVersioningAsync(_path, CancellationToken.None);
        Status = current.Status;
        ExpirationDays = current.NoncurrentVersionExpirationDays;
        if (current.NoncurrentVersionExpirationDays is { } days)
        {
            ExpirationDaysText = days.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Runs one bucket action with a busy flag and a shared error slot.</summary>
    private async Task<bool> RunAsync(Func<Task> work)
    {
        // Both messages are cleared before the work, so a result from the previous action never
        // shows next to a new one.
        IsBusy = true;
        ErrorText = null;
        NoticeText = null;
        try
        {
            await work();
            return true;
        }
        catch (FileSystemException ex)
        {
            ErrorText = ex.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
