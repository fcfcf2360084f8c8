using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Connections.Tests;

/// <summary>The trust and password prompts the module registers for the file-system module.</summary>
public sealed class PromptTests
{
    [Fact]
    public async Task Prompts_ask_through_the_dialogs_and_hand_back_the_answers()
    {
        using var services = Host.Start();
        var dialogs = services.GetRequiredService<DialogService>();
        var asked = new List<string>();
        dialogs.Confirm.RegisterHandler(context =>
        {
            asked.Add(context.Input.Title + ": " + context.Input.Message);
            context.SetOutput(true);
        });
        var answers = new Queue<string?>(["crypt pass", "pepper", null]);
        dialogs.Prompt.RegisterHandler(context =>
        {
            asked.Add(context.Input.Message);
            context.SetOutput(answers.Dequeue());
        });
        var trust = services.GetRequiredService<IServerTrustPrompt>();
        var passwords = services.GetRequiredService<IEncryptionPasswordPrompt>();
        var id = BucketConnectionId.New();

        var trusted = await trust.ConfirmAsync(new ServerIdentity(
            ServerIdentityKind.SshHostKey, "sftp.example.com", 2222, "ssh-ed25519", "SHA256:abc", null, "256 bit"), CancellationToken.None);
        var given = await passwords.AskAsync(new EncryptionPasswordRequest(id, "Vault", UsesSalt: true, PreviousAttemptFailed: true), CancellationToken.None);
        var cancelled = await passwords.AskAsync(new EncryptionPasswordRequest(id, "Vault", UsesSalt: false, PreviousAttemptFailed: false), CancellationToken.None);

        Assert.True(trusted);
        Assert.StartsWith(Strings.TrustPromptHostKeyTitle + ": " + string.Format(Strings.TrustPromptHostKeyIntro, "sftp.example.com:2222"), asked[0]);
        Assert.Contains(string.Format(Strings.TrustPromptFingerprint, "SHA256:abc"), asked[0]);
        Assert.Equal(new EncryptionPasswords("crypt pass", "pepper"), given);
        Assert.StartsWith(Strings.EncryptionPromptRetry, asked[1]);
        Assert.Equal(Strings.EncryptionPromptSalt, asked[2]);
        Assert.Null(cancelled);
    }
}
