using System;
using System.Threading.Tasks;
using ReactiveUI;
using S3BucketClient.Modules.Browser.Application.Services;
using S3BucketClient.Modules.Browser.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;

namespace S3BucketClient.Modules.Browser.UI.ViewModels;

/// <summary>A preset lifetime shown in the generate-link dialog.</summary>
/// <param name="Label">What the preset means to the user.</param>
/// <param name="Lifetime">The lifetime; <c>null</c> leaves the remote's default in place.</param>
public sealed record ShareLifetimeOption(string Label, TimeSpan? Lifetime)
{
    /// <inheritdoc/>
    public override string ToString() => Label;
}

/// <summary>A duration unit the generate-link dialog's free-form field understands.</summary>
public sealed record ShareLifetimeUnit(string Label, TimeSpan Unit)
{
    /// <inheritdoc/>
    public override string ToString() => Label;
}

/// <summary>A link generated in this session, shown until the dialog closes.</summary>
public sealed class GeneratedShareLinkViewModel
{
    /// <param name="name">The shared item's name.</param>
    /// <param name="link">The generated link.</param>
    /// <param name="copy">Copies text to the clipboard; serialised through the view's UI marshaller.</param>
    public GeneratedShareLinkViewModel(string name, ShareLink link, Func<string, Task> copy)
    {
        Name = name;
        // AbsoluteUri gives the escaped form and throws for a relative URI, so the link must be
        // absolute.
        Url = link.Url.AbsoluteUri;
        // The command copies the stored Url string, so the clipboard gets exactly the text shown.
        CopyCommand = ReactiveCommand.CreateFromTask(() => copy(Url));
    }

    /// <summary>Gets the shared item's name.</summary>
    public string Name { get; }

    /// <summary>Gets the generated link.</summary>
    public string Url { get; }

    /// <summary>Gets the command copying the link.</summary>
    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> CopyCommand { get; }
}

/// <summary>A recorded share-link for the history view.</summary>
public sealed class ShareHistoryItemViewModel
{
    /// <param name="record">The recorded link.</param>
    /// <param name="now">The clock the expired-state derives from.</param>
    /// <param name="copy">Copies text to the clipboard.</param>
    public ShareHistoryItemViewModel(ShareLinkRecord record, DateTimeOffset now, Func<string, Task> copy)
    {
        Record = record;
        What = record.Path;
        Connection = record.ConnectionName;
        // Any kind other than Upload is labelled as a download.
        KindLabel = record.Kind == ShareLinkKind.Upload ? Strings.ShareHistoryUpload : Strings.ShareHistoryDownload;
        // A link whose expiry equals now counts as expired. Both this flag and the texts below are
        // computed once from the given clock and don't update while the item stays on screen.
        IsExpired = record.ExpiresAt <= now;
        CreatedText = string.Format(Strings.CreatedAt, ShareLinkViewModel.FormatTime(record.CreatedAt));
        // The remaining time is only described for a future expiry, so DescribeRemaining always
        // gets a positive span here.
        ExpiresText = IsExpired
            ? string.Format(Strings.ExpiredAt, ShareLinkViewModel.FormatTime(record.ExpiresAt))
            : string.Format(Strings.ExpiresAt, ShareLinkViewModel.FormatTime(record.ExpiresAt),
                ShareLinks.DescribeRemaining(record.ExpiresAt - now));
        // Copies the recorded URL as stored, even when the link has already expired.
        CopyCommand = ReactiveCommand.CreateFromTask(() => copy(record.Url));
    }

    /// <summary>Gets the recorded link.</summary>
    public ShareLinkRecord Record { get; }

    /// <summary>Gets what the link points at.</summary>
    public string What { get; }

    /// <summary>Gets the connection the share belonged to.</summary>
    public string Connection { get; }

    /// <summary>Gets the label naming whether this is an upload or a download link.</summary>
    public string KindLabel { get; }

    /// <summary>Gets whether the link has expired.</summary>
    public bool IsExpired { get; }

    /// <summary>Gets the "created" text.</summary>
    public string CreatedText { get; }

    /// <summary>Gets the "expires" text.</summary>
    public string ExpiresText { get; }

    /// <summary>Gets the command copying the link.</summary>
    public ReactiveCommand<ReactiveUI.Primitives.RxVoid, ReactiveUI.Primitives.RxVoid> CopyCommand { get; }
}
