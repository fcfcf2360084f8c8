using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Application.DTO;
using S3BucketClient.Modules.Connections.Application.Interactors;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Modules.Connections.UI.ViewModels;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Shared.Security;
using S3BucketClient.Shared.UI.Dialogs;
using S3BucketClient.Tests.Shared;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>The connections list and the editor, reached the way the menu entry reaches them.</summary>
public sealed class ConnectionPagesTests
{
    /// <summary>The shell's menu navigates to the list; the list's view would activate it.</summary>
    private static async Task<ConnectionsViewModel> OpenList(IServiceProvider services)
    {
        var list = services.GetRequiredService<ConnectionsViewModel>();
        await services.GetRequiredService<IScreen>().Router.Navigate.Execute(list).ToTask();
        list.Activator.Activate();
        return list;
    }

    private static async Task<ConnectionEditViewModel> OpenEditor(IServiceProvider services, ReactiveCommand<RxVoid, RxVoid> command)
    {
        var router = services.GetRequiredService<IScreen>().Router;
        var before = router.NavigationStack.Count;
        command.Execute().Subscribe();
        await TestUi.WaitUntil(() => router.NavigationStack.Count > before);
        var editor = (ConnectionEditViewModel)router.NavigationStack[^1];
        editor.Activator.Activate();
        return editor;
    }

    [AvaloniaFact]
    public async Task List_shows_rows_sorted_by_name_with_location_and_sign_in()
    {
        using var services = Host.Start();
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        await interactor.SaveAsync(ConnectionStoreTests.S3Draft("minio"), CancellationToken.None);
        var ftp = await interactor.SaveAsync(new BucketConnectionDraft(
            null, "Anon FTP", StorageProvider.Ftp, "", "", "", "", null, "", "") { Host = "ftp.example.com" }, CancellationToken.None);
        await interactor.SaveAsync(new BucketConnectionDraft(
            null, "AWS", StorageProvider.AmazonS3, "", "eu-west-1", "", "", null, "", ""), CancellationToken.None);

        var list = await OpenList(services);
        await TestUi.WaitUntil(() => list.Connections.Count == 3);

        Assert.Equal(["Anon FTP", "AWS", "minio"], list.Connections.Select(row => row.Name));
        Assert.Equal((Strings.HomeFolder, Strings.Anonymous), (list.Connections[0].BucketDisplay, list.Connections[0].CredentialsDisplay));
        Assert.Equal((Strings.AllBuckets, "aws:eu-west-1", Strings.DefaultCredentials),
            (list.Connections[1].BucketDisplay, list.Connections[1].EndpointDisplay, list.Connections[1].CredentialsDisplay));
        Assert.Equal(("photos/2024/", Strings.AccessKey), (list.Connections[2].BucketDisplay, list.Connections[2].CredentialsDisplay));
        Assert.Equal(ftp.Id, list.Connections[0].Id);
    }

    [AvaloniaFact]
    public async Task Delete_from_the_list_asks_first_and_removes_the_row()
    {
        using var services = Host.Start();
        await services.GetRequiredService<BucketConnectionsInteractor>()
            .SaveAsync(ConnectionStoreTests.S3Draft("Old"), CancellationToken.None);
        ConfirmationRequest? asked = null;
        services.GetRequiredService<DialogService>().Confirm.RegisterHandler(context =>
        {
            asked = context.Input;
            context.SetOutput(true);
        });
        var list = await OpenList(services);
        await TestUi.WaitUntil(() => list.Connections.Count == 1);

        list.Connections[0].DeleteCommand.Execute().Subscribe();
        await TestUi.WaitUntil(() => list.Connections.Count == 0);

        Assert.Equal(string.Format(Strings.DeleteMessage, "Old"), asked!.Message);
        Assert.True(asked.IsDestructive);
        Assert.Empty(await services.GetRequiredService<BucketConnectionsInteractor>().GetAllAsync(CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task Editor_adds_an_s3_connection_and_edits_it()
    {
        using var services = Host.Start();
        var list = await OpenList(services);
        var editor = await OpenEditor(services, list.AddConnectionCommand);
        editor.Name = "Local MinIO";
        editor.Provider = StorageProvider.MinIO;
        editor.ServiceUrl = "http://127.0.0.1:9000";
        editor.BucketName = "media";
        editor.AccessKeyId = "minioadmin";
        editor.SecretAccessKey = "minio-secret";
        Assert.True(editor.ForcePathStyle);

        await editor.SaveCommand.Execute().ToTask();

        Assert.Null(editor.SaveError);
        var interactor = services.GetRequiredService<BucketConnectionsInteractor>();
        var saved = Assert.Single(await interactor.GetAllAsync(CancellationToken.None));
        Assert.Equal(("Local MinIO", "media", true), (saved.Name, saved.BucketName, saved.ForcePathStyle));
        Assert.Equal("minio-secret", await services.GetRequiredService<ISecretStore>().GetAsync($"bucket-connection:{saved.Id}", CancellationToken.None));

        // Back on the list (shown again, so it reloads), the row's edit opens the saved values; the
        // secret box stays empty.
        list.Activator.Deactivate();
        list.Activator.Activate();
        await TestUi.WaitUntil(() => list.Connections.Count == 1);
        var edit = await OpenEditor(services, list.Connections[0].EditCommand);
        await TestUi.WaitUntil(() => edit.Name == "Local MinIO");
        Assert.Equal(Strings.SecretPlaceholderKeep, edit.SecretPlaceholder);
        edit.RootPrefix = "2025";
        await edit.SaveCommand.Execute().ToTask();

        var endpoint = await interactor.ResolveEndpointAsync(saved.Id, CancellationToken.None);
        Assert.Equal(("2025/", "minio-secret"), (endpoint.RootPrefix, endpoint.SecretAccessKey));
    }

    [AvaloniaFact]
    public async Task Edit_view_shows_the_fields_of_the_chosen_provider_and_a_test_result_only_while_there_is_one()
    {
        using var services = Host.Start();
        var editor = await OpenEditor(services, (await OpenList(services)).AddConnectionCommand);
        var view = services.GetRequiredService<ReactiveUI.Binding.IViewFor<ConnectionEditViewModel>>();
        view.ViewModel = editor;
        var window = new Window { Content = view };
        window.Show();
        TextBox Field(string placeholder) =>
            window.GetLogicalDescendants().OfType<TextBox>().First(box => box.PlaceholderText == placeholder);

        editor.Provider = StorageProvider.Sftp;
        Field(Strings.HostPlaceholder).Text = "sftp.example.com";

        Assert.Equal("sftp.example.com", editor.Host);
        Assert.True(Field(Strings.HostPlaceholder).IsEffectivelyVisible);
        Assert.False(Field(Strings.AccessKeyIdPlaceholder).IsEffectivelyVisible);
        var testResult = window.GetLogicalDescendants().OfType<ContentControl>().Single(control => control.Name == "TestResultHost");
        Assert.False(testResult.IsEffectivelyVisible);
        // No password yet: the test fails before reaching the server, with its result.
        await editor.TestConnectionCommand.Execute().ToTask();
        Assert.True(testResult.IsEffectivelyVisible);

        editor.Provider = StorageProvider.AmazonS3;
        Assert.False(testResult.IsEffectivelyVisible);
        Assert.False(Field(Strings.HostPlaceholder).IsEffectivelyVisible);
        Assert.True(Field(Strings.AccessKeyIdPlaceholder).IsEffectivelyVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Editor_refuses_a_required_field_left_empty_with_its_message()
    {
        using var services = Host.Start();
        var editor = await OpenEditor(services, (await OpenList(services)).AddConnectionCommand);
        editor.Provider = StorageProvider.Sftp;
        editor.Host = "sftp.example.com";
        editor.ServerSecret = "pw";

        await editor.SaveCommand.Execute().ToTask();

        Assert.Contains(Strings.NameRequired, editor.GetErrors(nameof(editor.Name)).Cast<string>());
        Assert.Contains(Strings.UserRequired, editor.GetErrors(nameof(editor.UserName)).Cast<string>());
        Assert.Empty(await services.GetRequiredService<BucketConnectionsInteractor>().GetAllAsync(CancellationToken.None));
    }

    [AvaloniaFact]
    public async Task New_encryption_without_a_license_is_refused_with_its_hint()
    {
        using var services = Host.Start();
        var editor = await OpenEditor(services, (await OpenList(services)).AddConnectionCommand);
        await TestUi.WaitUntil(() => !editor.CanCreateEncryption);
        editor.Name = "Sealed";
        editor.Provider = StorageProvider.MinIO;
        editor.ServiceUrl = "http://127.0.0.1:9000";
        editor.BucketName = "vault";
        editor.AccessKeyId = "key";
        editor.SecretAccessKey = "secret";
        editor.EncryptionChoice = EncryptionChoice.New;
        editor.EncryptionPassword = editor.EncryptionPasswordRepeat = "long passphrase";
        editor.AcknowledgePasswordLoss = true;

        await editor.SaveCommand.Execute().ToTask();

        var hint = string.Format(Strings.EncryptionNewNeedsPro, LicenseFeatures.ActivationHint);
        Assert.True(editor.ShowEncryptionLicenseHint);
        Assert.Equal([hint], editor.GetErrors(nameof(editor.EncryptionChoice)).Cast<string>());
        Assert.Empty(await services.GetRequiredService<BucketConnectionsInteractor>().GetAllAsync(CancellationToken.None));

        // Opening existing encrypted data needs no license.
        editor.EncryptionChoice = EncryptionChoice.Existing;
        await editor.SaveCommand.Execute().ToTask();
        Assert.NotNull(Assert.Single(await services.GetRequiredService<BucketConnectionsInteractor>().GetAllAsync(CancellationToken.None)).Encryption);
    }
}
