using System.Text;
using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Connections.UI.Dialogs;

/// <summary>
/// Asks, through the application's confirm dialog, whether to trust a server whose SSH host key or
/// TLS certificate is not known yet.
/// </summary>
public sealed class ServerTrustPrompt(DialogService dialogService) : IServerTrustPrompt
{
    public Task<bool> ConfirmAsync(ServerIdentity identity, CancellationToken cancellationToken)
    {
        var isHostKey = identity.Kind == ServerIdentityKind.SshHostKey;
        var message = new StringBuilder()
            .AppendLine(string.Format(isHostKey ? Strings.TrustPromptHostKeyIntro : Strings.TrustPromptCertificateIntro, identity.HostAndPort))
            .AppendLine();
        if (!isHostKey && !string.IsNullOrEmpty(identity.Subject))
        {
            message.AppendLine(string.Format(Strings.TrustPromptSubject, identity.Subject));
        }

        message.AppendLine(string.Format(Strings.TrustPromptKeyType, identity.Algorithm + (string.IsNullOrEmpty(identity.Detail) ? "" : $" ({identity.Detail})")))
            .AppendLine(string.Format(Strings.TrustPromptFingerprint, identity.Fingerprint))
            .AppendLine()
            .AppendLine(isHostKey ? Strings.TrustPromptHostKeyCompare : Strings.TrustPromptCertificateCompare)
            .Append(Strings.TrustPromptRemembered);

        var request = new ConfirmationRequest(
            isHostKey ? Strings.TrustPromptHostKeyTitle : Strings.TrustPromptCertificateTitle,
            message.ToString());
        return dialogService.Confirm.Handle(request).ToTask(cancellationToken);
    }
}
