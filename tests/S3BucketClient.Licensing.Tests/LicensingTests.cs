using System.Text;
using System.Windows.Input;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Evnolix.Licensing;
using Evnolix.Licensing.Tokens;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Licensing.UI.ViewModels;
using S3BucketClient.Modules.Licensing.UI.Views;
using S3BucketClient.Shared.UI;
using S3BucketClient.Shared.UI.Dialogs;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Licensing.Tests;

public sealed class LicensingTests
{
    private const string StandInReason = "License activation is not available in this build: there is no license server.";

    private static LicenseViewModel Section(IServiceProvider services) =>
        Assert.IsType<LicenseViewModel>(services.GetRequiredService<ISettingsSection>());

    [AvaloniaFact]
    public async Task LicenseSection_ShowsTheUnlicensedState()
    {
        using var services = Licensing.Start();
        var section = Section(services);
        var view = Assert.IsType<LicenseView>(services.GetRequiredService<IViewFor<LicenseViewModel>>());
        view.ViewModel = section;
        view.DataContext = section;
        var window = new Window { Content = view };
        window.Show();

        await TestUi.WaitUntil(() => section.License.StatusText != string.Empty);

        Assert.Equal("License", section.Header);
        Assert.Equal(LicenseState.Unlicensed, section.License.State);
        Assert.False(section.License.IsLicensed);
        Assert.False(section.License.HasLicense);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Free");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Activate_WellFormedKey_IsRefusedByTheServer_ReasonShown_NothingStored()
    {
        using var services = Licensing.Start();
        var section = Section(services);
        using var activation = section.Activator.Activate();
        section.License.LicenseKeyInput = "ABCD-1234-EFGH-5678";

        section.License.ActivateCommand.Execute().Subscribe();
        await TestUi.WaitUntil(() => section.License.ErrorMessage is not null);

        Assert.Equal(StandInReason, section.License.ErrorMessage);
        Assert.Equal("ABCD-1234-EFGH-5678", section.License.LicenseKeyInput);
        Assert.False(section.License.IsLicensed);
        Assert.False(File.Exists(Licensing.LicenseFile));
    }

    [AvaloniaFact]
    public async Task Activate_EmptyOrMalformedKey_IsRefusedBeforeAnyServerCall()
    {
        using var services = Licensing.Start();
        var section = Section(services);
        section.License.LicenseKeyInput = "   ";
        Assert.False(((ICommand)section.License.ActivateCommand).CanExecute(null));

        var result = await services.GetRequiredService<ILicenseManager>().ActivateAsync("ABCD 1234", CancellationToken.None);

        Assert.False(result.Succeeded);
        Assert.Equal("Enter a valid license key.", result.ErrorMessage);
        Assert.False(File.Exists(Licensing.LicenseFile));
    }

    [Fact]
    public async Task Refresh_WithNoStoredLicense_KeepsTheUnlicensedState()
    {
        using var services = Licensing.Start();

        var result = await services.GetRequiredService<ILicenseManager>().RefreshAsync(CancellationToken.None);

        Assert.True(result.Succeeded);
        Assert.Equal(LicenseDetails.None, result.Details);
        Assert.False(File.Exists(Licensing.LicenseFile));
    }

    [Fact]
    public async Task DamagedLicenseFile_ReadsAsNoLicense()
    {
        using var services = Licensing.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(Licensing.LicenseFile)!);
        await File.WriteAllTextAsync(Licensing.LicenseFile, "{ \"Key\": \"ABCD-12");

        var details = await services.GetRequiredService<ILicenseManager>().GetDetailsAsync(CancellationToken.None);

        Assert.Equal(LicenseDetails.None, details);
        Assert.Equal(LicenseFeatures.Free, await services.GetRequiredService<ILicenseEntitlements<LicenseFeatures>>().GetAsync());
    }

    [Fact]
    public async Task HandWrittenLicenseFile_IsNotALicense_AndTheRefusedCheckWipesItsToken()
    {
        using var services = Licensing.Start();
        Directory.CreateDirectory(Path.GetDirectoryName(Licensing.LicenseFile)!);
        await File.WriteAllTextAsync(Licensing.LicenseFile,
            "{\"Key\":\"ABCD-1234\",\"Token\":\"eyJhbGciOiJFUzI1NiJ9.e30.AAAA\",\"LastValidatedAt\":\"2026-01-01T00:00:00+00:00\"}");
        var manager = services.GetRequiredService<ILicenseManager>();
        var published = new TaskCompletionSource<LicenseStatus>();
        using var subscription = manager.StatusChanged.Subscribe(status => published.TrySetResult(status));

        var details = await manager.GetDetailsAsync(CancellationToken.None);

        Assert.Equal(LicenseState.Inactive, details.State);
        Assert.True(details.HasLicense);
        // The background check is refused by the server, which wipes the stored token.
        var status = await published.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(LicenseState.Inactive, status.State);
        Assert.DoesNotContain("eyJ", await File.ReadAllTextAsync(Licensing.LicenseFile));
    }

    [AvaloniaFact]
    public async Task Buy_OpensThePurchaseUrlThroughTheDialogService()
    {
        using var services = Licensing.Start();
        Uri? opened = null;
        services.GetRequiredService<DialogService>().OpenUrl.RegisterHandler(context =>
        {
            opened = context.Input;
            context.SetOutput(default);
        });

        Section(services).License.BuyCommand.Execute().Subscribe();
        await TestUi.WaitUntil(() => opened is not null);

        Assert.Equal(new Uri("https://purchase.invalid/"), opened);
    }

    [Fact]
    public async Task Entitlements_EveryModuleReads_AreFree()
    {
        using var services = Licensing.Start();

        var features = await services.GetRequiredService<ILicenseEntitlements<LicenseFeatures>>().GetAsync();

        Assert.Equal(LicenseFeatures.Free, features);
        Assert.False(features.CanUseAdvancedSync || features.CanCustomizeShareLinks || features.CanManageVersions
            || features.CanBrowsePointInTime || features.CanWriteEncrypted || features.CanEditObjectProperties || features.CanMount);
    }

    [Fact]
    public void TokenVerifier_RefusesAForgedSignature()
    {
        using var services = Licensing.Start();
        var verifier = services.GetRequiredService<ILicenseTokenVerifier>();
        var header = Base64Url("{\"alg\":\"ES256\",\"typ\":\"JWT\"}");
        var payload = Base64Url("{\"licenseKey\":\"ABCD-1234\",\"machineId\":\"m\",\"iat\":1700000000,\"exp\":4100000000}");
        var signature = Convert.ToBase64String(new byte[64]).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        Assert.False(verifier.TryVerify($"{header}.{payload}.{signature}", out var claims));
        Assert.Null(claims);
    }

    [Fact]
    public void Claims_ForAnotherMachine_AreInactive()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseClaims("ABCD-1234", "other-machine", "Pro", null, now.AddHours(-1), now.AddDays(1), null);

        Assert.Equal(LicenseState.Inactive, claims.Evaluate(LicenseKey.From("ABCD-1234"), "this-machine", now));
    }

    [Fact]
    public void Claims_PastTheTokenValidity_NeedValidation()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseClaims("ABCD-1234", "m", "Pro", null, now.AddDays(-3), now.AddMinutes(-6), null);

        Assert.Equal(LicenseState.ValidationRequired, claims.Evaluate(LicenseKey.From("ABCD-1234"), "m", now));
    }

    [Fact]
    public void Claims_AfterTheSubscriptionEnded_AreExpired()
    {
        var now = DateTimeOffset.UtcNow;
        var claims = new LicenseClaims("ABCD-1234", "m", "Pro", null, now.AddHours(-1), now.AddDays(1), now.AddMinutes(-6));

        Assert.Equal(LicenseState.Expired, claims.Evaluate(LicenseKey.From("ABCD-1234"), "m", now));
    }

    private static string Base64Url(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
