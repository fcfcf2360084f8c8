using ReactiveUI.Primitives;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI.Dialogs;

namespace S3BucketClient.Modules.Connections.UI.Dialogs;

/// <summary>
/// Asks, through the application's prompt dialog, for the password (and salt) of an encrypted
/// connection whose password is not remembered. Cancelling either question gives null.
/// </summary>
public sealed class EncryptionPasswordPrompt(DialogService dialogService) : IEncryptionPasswordPrompt
{
    public async Task<EncryptionPasswords?> AskAsync(EncryptionPasswordRequest request, CancellationToken cancellationToken)
    {
        var message = string.Format(Strings.EncryptionPromptMessage, request.ConnectionName);
        if (request.PreviousAttemptFailed)
        {
            message = Strings.EncryptionPromptRetry + Environment.NewLine + Environment.NewLine + message;
        }

        var password = await dialogService.Prompt
            .Handle(new PromptRequest(Strings.EncryptionPromptTitle, message, IsSecret: true))
            .ToTask(cancellationToken);
        if (string.IsNullOrEmpty(password))
        {
            return null;
        }

        var salt = "";
        if (request.UsesSalt)
        {
            salt = await dialogService.Prompt
                .Handle(new PromptRequest(Strings.EncryptionPromptTitle, Strings.EncryptionPromptSalt, IsSecret: true))
                .ToTask(cancellationToken) ?? "";
            if (salt.Length == 0)
            {
                return null;
            }
        }

        return new EncryptionPasswords(password, salt);
    }
}
