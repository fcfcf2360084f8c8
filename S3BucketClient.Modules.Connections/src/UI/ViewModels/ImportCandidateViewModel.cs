/*
 * Wraps one import candidate as a checkable row. The constructor builds the Details and
 * credentials text once from the candidate. Every change to IsSelected reports back to the owner
 * through the callback, and MarkImported locks the row after a successful import.
 */
using ReactiveUI;
using S3BucketClient.Modules.Connections.Application.Import;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.Connections.Resources;
using S3BucketClient.Shared.UI;

namespace S3BucketClient.Modules.Connections.UI.ViewModels;

public sealed class ImportCandidateViewModel : ViewModelBase
{
    /// <summary>
    /// Invoked on every IsSelected assignment, even when the value does not change.
    /// </summary>
    private readonly Action _onSelectionChanged;
    private string? _statusDisplay;
    private bool _isEnabled = true;
    private bool _isSelected;

    public ImportCandidateViewModel(ImportCandidate candidate, Action onSelectionChanged)
    {
        Candidate = candidate;
        _onSelectionChanged = onSelectionChanged;
        // Candidates that are already added start unchecked and labelled as such, but they stay
        // enabled and can still be checked.
        _isSelected = !candidate.AlreadyAdded;
        _statusDisplay = candidate.AlreadyAdded ? Strings.AlreadyAdded : null;

        // SFTP bookmarks carry host/port/root; bucket-style sources carry bucket/prefix.
        var server = candidate.Server;
        if (server is not null)
        {
            // Non-WebDAV servers show user@host:port, with each part optional; user "u", host "h"
            // and port 22 give "u@h:22", and no user or port gives just "h". WebDAV shows
            // ServiceUrl, or empty text.
            var target = candidate.Provider != StorageProvider.WebDav
                ? $"{(string.IsNullOrWhiteSpace(server.UserName) ? "" : server.UserName + "@")}{server.Host}{(server.Port is { } importedPort ? $":{importedPort}" : "")}"
                : candidate.ServiceUrl ?? "";
            // A non-blank RootPath is shown before the target, separated by a middle dot.
            Details = string.IsNullOrWhiteSpace(server.RootPath) ? target : $"{server.RootPath}  ·  {target}";
        }
        else
        {
            // ServiceUrl wins when present; Amazon S3 without a URL shows "aws:" plus the region,
            // defaulting to us-east-1; other providers show the region or empty text.
            var endpoint = candidate.ServiceUrl
                ?? (candidate.Provider == StorageProvider.AmazonS3 ? $"aws:{candidate.Region ?? "us-east-1"}" : candidate.Region ?? "");
            // An empty bucket name shows the all-buckets label; bucket "b" with prefix "p" gives
            // "b/p".
            var location = candidate.BucketName.Length == 0
                ? Strings.AllBuckets
                : string.IsNullOrEmpty(candidate.RootPrefix)
                    ? candidate.BucketName
                    : $"{candidate.BucketName}/{candidate.RootPrefix}";
            Details = $"{location}  ·  {endpoint}";
        }

        (CredentialsDisplay, NeedsAttention) = candidate.Credentials switch
        {
            ImportCredentials.AccessKey => (Strings.AccessKey, false),
            ImportCredentials.SecretMissing => (Strings.SecretNeeded, true),
            ImportCredentials.KeysMissing => (Strings.KeysNeeded, true),
            ImportCredentials.Password => (Strings.SftpAuthPassword, false),
            ImportCredentials.PasswordMissing => (Strings.PasswordNeeded, true),
            ImportCredentials.NoPassword => (
                candidate.Server?.SftpAuthMode == SftpAuthMode.PrivateKey ? Strings.SftpAuthPrivateKey : Strings.Anonymous,
                false),
            _ => (Strings.DefaultCredentials, false),
        };
    }

    public ImportCandidate Candidate { get; }

    public string Name => Candidate.Name;

    public string Details { get; }

    public string ProviderDisplay => StorageProviderOption.DisplayNameOf(Candidate.Provider);

    /// <summary>
    /// Set from Credentials in the constructor. A missing secret, missing keys or a missing
    /// password show a prompt and set NeedsAttention. NoPassword shows the private-key label for
    /// private-key SFTP and anonymous otherwise. Any value not listed falls back to default
    /// credentials.
    /// </summary>
    public string CredentialsDisplay { get; }

    /// <summary>True for source credentials without a usable secret.</summary>
    public bool NeedsAttention { get; }

    public string? Note => Candidate.Note;

    public bool HasNote => Candidate.Note is not null;

    public string? StatusDisplay
    {
        get => _statusDisplay;
        private set => this.RaiseAndSetIfChanged(ref _statusDisplay, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        private set => this.RaiseAndSetIfChanged(ref _isEnabled, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            this.RaiseAndSetIfChanged(ref _isSelected, value);
            _onSelectionChanged();
        }
    }

    internal void MarkImported()
    {
        // Clearing IsSelected first fires the callback, so the owner recounts before the row is
        // disabled.
        IsSelected = false;
        IsEnabled = false;
        StatusDisplay = Strings.Imported;
    }
}
