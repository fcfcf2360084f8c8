/*
 * Backs the settings page. Each activation loads the stored settings and the OS launch-at-login
 * state. Any property change, once 400 ms pass with no further change, saves the settings file and
 * then brings launch-at-login into line. Load and save both go through SettingsInteractor, while
 * launch-at-login failures become LaunchAtLoginError text instead of exceptions. A language change
 * is compared against the first language loaded in the process to flag a needed restart.
 */
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Settings.Application.DTO;
using S3BucketClient.Modules.Settings.Application.Interactors;
using S3BucketClient.Modules.Settings.Resources;
using S3BucketClient.Shared.System.Autostart;
using S3BucketClient.Shared.UI;
using Splat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace S3BucketClient.Modules.Settings.UI.ViewModels;

public class SettingsViewModel : ViewModelBase, IRoutableViewModel, IActivatableViewModel
{
    private readonly SettingsInteractor _settingsInteractor;
    private readonly IAutostartService _autostartService;
    public ViewModelActivator Activator { get; } = new();

    private bool _isAutoCheckForUpdates;
    private bool _isLaunchAtLogin;
    private bool _isCloseToTray;
    private string? _launchAtLoginError;
    private UiLanguage _selectedLanguage;

    public IReadOnlyList<UiLanguage> Languages { get; } = UiLanguages.All;

    public SettingsViewModel(
        IScreen hostScreen,
        SettingsInteractor settingsInteractor,
        IAutostartService autostartService,
        IEnumerable<ISettingsSection> sections)
    {
        _autostartService = autostartService;
        HostScreen = hostScreen;
        // Languages[0] throws if the language list is empty. The first entry serves as a
        // placeholder until the load completes.
        SelectedLanguage = Languages[0];
        _settingsInteractor = settingsInteractor;
        // OrderBy is stable, so sections with equal Order keep the order they were injected in.
        Sections = sections.OrderBy(section => section.Order).ToList();

        LoadCommand = ReactiveCommand.CreateFromTask(LoadAsync);

        // Throttle emits only after 400 ms pass with no further change, so two toggles 100 ms
        // apart produce a single save. Each save runs on the main thread, and the repository's
        // lock serializes overlapping writes.
        var saveStream = Changed
            .Throttle(TimeSpan.FromMilliseconds(400), RxSchedulers.TaskpoolScheduler)
            .ObserveOn(RxSchedulers.MainThreadScheduler)
            .SelectMany(_ => SaveAsync().ToObservable());

        this.WhenActivated(disposables =>
        {
            // Both subscriptions are disposed on deactivation, so no saves happen while the page
            // is inactive, and each activation reloads.
            _ = saveStream.Subscribe().DisposeWith(disposables);
            _ = LoadCommand.Execute().Subscribe().DisposeWith(disposables);
        });
    }

    public string UrlPathSegment => "settings";
    public IScreen HostScreen { get; }
    public IReadOnlyList<ISettingsSection> Sections { get; }
    public ReactiveCommand<RxVoid, RxVoid> LoadCommand { get; }

    public bool IsAutoCheckForUpdates
    {
        get => _isAutoCheckForUpdates;
        set => this.RaiseAndSetIfChanged(ref _isAutoCheckForUpdates, value);
    }

    public bool IsLaunchAtLogin
    {
        get => _isLaunchAtLogin;
        set => this.RaiseAndSetIfChanged(ref _isLaunchAtLogin, value);
    }

    public bool IsCloseToTray
    {
        get => _isCloseToTray;
        set => this.RaiseAndSetIfChanged(ref _isCloseToTray, value);
    }

    public string? LaunchAtLoginError
    {
        get => _launchAtLoginError;
        private set => this.RaiseAndSetIfChanged(ref _launchAtLoginError, value);
    }

    public UiLanguage SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedLanguage, value);
            // IsRestartNeeded is computed from this property, so its change must be announced by
            // hand.
            this.RaisePropertyChanged(nameof(IsRestartNeeded));
        }
    }

    /// <summary>
    /// Static, so it is set only by the first load in the process and survives reopening the page.
    /// </summary>
    private static string? StartupLanguage { get; set; }

    /// <summary>
    /// Example: StartupLanguage "en" and a selection of "de" gives true, and selecting "en" again
    /// gives false. Before the first load it is false.
    /// </summary>
    public bool IsRestartNeeded => StartupLanguage is not null && SelectedLanguage.Code != StartupLanguage;

    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        var appSettings = await _settingsInteractor.LoadAsync(cancellationToken);
        var isLaunchAtLogin = await IsLaunchAtLoginEnabledAsync();

        LoadWithoutMarkingTouched(() =>
        {
            IsAutoCheckForUpdates = appSettings.IsAutoCheckForUpdates;
            IsCloseToTray = appSettings.IsCloseToTray;
            IsLaunchAtLogin = isLaunchAtLogin;
            // An unknown code, including the default empty string, falls back to the first
            // language.
            SelectedLanguage = Languages.FirstOrDefault(language => language.Code == appSettings.Language) ?? Languages[0];
            StartupLanguage ??= SelectedLanguage.Code;
        });
    }

    private async Task SaveAsync()
    {
        MarkSaveAttempted();
        // Invalid state skips both the file save and the autostart change.
        if (!IsCurrentlyValid)
            return;
        var appSettingsDraft = new AppSettingsDraft(IsAutoCheckForUpdates, SelectedLanguage.Code, IsCloseToTray);
        // The file is saved before autostart is applied. An autostart failure is reported through
        // LaunchAtLoginError and does not undo the file save.
        await _settingsInteractor.SaveAsync(appSettingsDraft, CancellationToken.None);
        await ApplyLaunchAtLoginAsync();
    }

    private async Task<bool> IsLaunchAtLoginEnabledAsync()
    {
        try
        {
            return await _autostartService.IsEnabledAsync();
        }
        catch (Exception exception)
        {
            // On failure the checkbox loads as off and the formatted message is shown. A later
            // successful check does not clear it.
            LaunchAtLoginError = string.Format(Strings.LaunchAtLoginFailed, exception.Message);

            return false;
        }
    }

    private async Task ApplyLaunchAtLoginAsync()
    {
        try
        {
            // The wanted value is captured before any await, so edits made during the OS calls do
            // not change this run's target.
            var wanted = IsLaunchAtLogin;
            // When the OS already matches, nothing is called and any earlier error stays.
            if (await _autostartService.IsEnabledAsync() == wanted)
                return;

            await (wanted ? _autostartService.EnableAsync() : _autostartService.DisableAsync());
            // The error is cleared only after a successful enable or disable.
            LaunchAtLoginError = null;
        }
        catch (Exception exception)
        {
            LaunchAtLoginError = string.Format(Strings.LaunchAtLoginFailed, exception.Message);
        }
    }
}
