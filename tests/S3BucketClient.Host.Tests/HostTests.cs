using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Avalonia;
using S3BucketClient.Host.Resources;
using S3BucketClient.Host.UI.ViewModels;
using S3BucketClient.Host.UI.Views;
using S3BucketClient.Modules.Browser.UI.ViewModels;
using S3BucketClient.Modules.Connections.UI.ViewModels;
using S3BucketClient.Modules.Mounting.UI.ViewModels;
using S3BucketClient.Modules.Settings;
using S3BucketClient.Modules.Settings.Domain.Entity;
using S3BucketClient.Modules.Settings.Infrastructure.Persistence.Repository;
using S3BucketClient.Modules.Settings.UI.ViewModels;
using S3BucketClient.Modules.Settings.UI.Views;
using S3BucketClient.Modules.Sync.Domain.ValueObjects;
using S3BucketClient.Modules.Sync.UI.ViewModels;
using S3BucketClient.Shared.Persistence;
using S3BucketClient.Shared.UI.Dialogs;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Host.Tests;

/// <summary>The program's start, shell and settings, wired by Program.ConfigureServices.</summary>
public sealed class HostTests
{
    /// <summary>The shell window App's start made the main window, shown as the lifetime would show it.</summary>
    private static ShellView ShowShell()
    {
        var desktop = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
        var window = (ShellView)desktop.MainWindow!;
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public async Task Shell_lists_the_modules_entries_starts_on_connections_and_navigates()
    {
        var window = ShowShell();
        var shell = (ShellViewModel)window.DataContext!;

        Assert.Equal(
            [typeof(BrowserViewModel), typeof(MountsViewModel), typeof(SyncViewModel), typeof(ConnectionsViewModel), typeof(SettingsViewModel)],
            shell.MenuEntries.Select(entry => entry.ViewModelType));
        Assert.IsType<ConnectionsViewModel>(shell.Router.NavigationStack[^1]);

        window.FindControl<ListBox>("MenuList")!.SelectedItem = shell.MenuEntries[^1];
        var host = window.FindControl<RoutedViewHost>("PageHost")!;
        await TestUi.WaitUntil(() => host.GetVisualDescendants().OfType<SettingsView>().Any());
        Assert.IsType<SettingsViewModel>(shell.Router.NavigationStack[^1]);
    }

    [AvaloniaFact]
    public async Task A_newer_feed_raises_the_update_question_at_start()
    {
        ShowShell();

        await TestUi.WaitUntil(() => TestEnvironment.Questions.Count > 0);
        Assert.Equal(Strings.UpdateAvailableTitle, TestEnvironment.Questions[0].Title);
        Assert.Contains("v99.0.0", TestEnvironment.Questions[0].Message);
    }

    [AvaloniaFact]
    public async Task Settings_page_saves_a_change_and_a_new_page_loads_it()
    {
        // The page's first save follows its first load, so the file reappearing means it has loaded.
        AppPaths.EnsureDirectoriesExist();
        File.Delete(AppPaths.SettingsFilePath);
        var page = App.Services.GetRequiredService<SettingsViewModel>();
        var window = new Window { Content = new SettingsView { ViewModel = page } };
        window.Show();
        await TestUi.WaitUntil(() => File.Exists(AppPaths.SettingsFilePath));
        var wasCloseToTray = page.IsCloseToTray;

        page.IsCloseToTray = !wasCloseToTray;
        // The page saves on its own, shortly after the last change.
        var repository = new JsonAppSettingsRepository(AppPaths.SettingsFilePath);
        var saved = await repository.GetAsync(CancellationToken.None);
        for (var attempt = 0; saved.IsCloseToTray == wasCloseToTray && attempt < 100; attempt++)
        {
            await Task.Delay(50);
            saved = await repository.GetAsync(CancellationToken.None);
        }
        Assert.NotEqual(wasCloseToTray, saved.IsCloseToTray);
        window.Close();

        var reopened = App.Services.GetRequiredService<SettingsViewModel>();
        var second = new Window { Content = new SettingsView { ViewModel = reopened } };
        second.Show();
        await TestUi.WaitUntil(() => reopened.IsCloseToTray != wasCloseToTray);
        second.Close();
    }

    [Fact]
    public async Task A_saved_Polish_language_shows_Polish_texts_and_plural_forms_after_a_start()
    {
        AppPaths.EnsureDirectoriesExist();
        await new JsonAppSettingsRepository(AppPaths.SettingsFilePath).SaveAsync(new AppSettings { Language = "pl" }, CancellationToken.None);
        var previous = CultureInfo.CurrentUICulture;
        try
        {
            SettingsModule.ApplySavedLanguage();
            var uploads = new PreviewGroupViewModel(SyncActionKind.Upload,
                [.. Enumerable.Range(0, 3).Select(id => new PreviewItemViewModel(new SyncAction(id, SyncActionKind.Upload, $"f{id}", false, 1, SyncReason.NewLocal, null, null)))],
                () => { });

            Assert.Equal("Wysyłanie", uploads.Title);
            Assert.Equal("3 elementy", uploads.CountText);
        }
        finally
        {
            CultureInfo.DefaultThreadCurrentUICulture = null;
            CultureInfo.CurrentUICulture = previous;
            File.Delete(AppPaths.SettingsFilePath);
        }
    }

    [Fact]
    public void Licensing_settings_cannot_be_overridden_from_the_environment()
    {
        Environment.SetEnvironmentVariable("S3BC_Licensing__ServerBaseUrl", "http://127.0.0.1:9/");
        Environment.SetEnvironmentVariable("S3BC_Logging__LogLevel__Default", "Error");
        try
        {
            var services = new ServiceCollection();
            Program.ConfigureServices(services);
            var configuration = services.BuildServiceProvider().GetRequiredService<IConfiguration>();

            Assert.Equal("Error", configuration["Logging:LogLevel:Default"]);
            Assert.NotEqual("http://127.0.0.1:9/", configuration["Licensing:ServerBaseUrl"]);
            Assert.False(string.IsNullOrEmpty(configuration["Licensing:ServerBaseUrl"]));
        }
        finally
        {
            Environment.SetEnvironmentVariable("S3BC_Licensing__ServerBaseUrl", null);
            Environment.SetEnvironmentVariable("S3BC_Logging__LogLevel__Default", null);
        }
    }
}
