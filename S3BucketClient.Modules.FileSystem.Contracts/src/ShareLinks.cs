using System;
using System.Globalization;
using System.Text;
using S3BucketClient.Modules.FileSystem.Contracts.Resources;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// What is asked for when turning a service object into something a person can be sent.
/// </summary>
/// <param name="Lifetime">
/// How long it should work. Must be at least <see cref="ShareLinks.MinimumLifetime"/> and no
/// more than <see cref="ShareLinks.MaximumLifetime"/> — which the service, not the credentials,
/// imposes (S3-compatible storage generally), so neither the UI nor the service can quietly
/// offer one the other refuses.
/// </param>
/// <param name="Kind">What can actually be done with the link once a person has it.</param>
/// <param name="DownloadFileName">
/// The name the object is offered to them as; <see langword="null"/> to keep the one it already
/// has. Only meaningful for <see cref="ShareLinkKind.Download"/>.
/// </param>
public sealed record ShareLinkRequest(
    TimeSpan Lifetime,
    ShareLinkKind Kind = ShareLinkKind.Download,
    string? DownloadFileName = null);

/// <summary>
/// A sharing link and when it stops working. Both fields exist because either alone misleads:
/// a clock-skewed machine can hand out a link that fails on first click, and a link with no
/// stated expiry cannot be told from one that was never issued.
/// </summary>
public sealed record ShareLink(Uri Url, DateTimeOffset ExpiresAt);

/// <summary>
/// The rules and words around sharing links that depend on nothing but domain values, kept
/// together so each provider applies them identically and none of them grows its own idea of
/// what a valid lifetime is or how a revocation is phrased to the person it is said to.
/// </summary>
public static class ShareLinks
{
    /// <summary>
    /// The longest a link can be issued for. Presigned access lives <i>at most</i> seven days
    /// on S3-compatible storage; a longer ask would be refused by the service.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromDays(7);

    /// <summary>The shortest useful lifetime; anything below it is almost certainly a mistake.</summary>
    public static readonly TimeSpan MinimumLifetime = TimeSpan.FromMinutes(1);

    /// <summary>The lifetime every share starts at.</summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// The one statement about revoking a link, given to the person being shared with. Nothing
    /// can unshare a link once it exists — presigned access is held by whoever is signing for
    /// the service, not by anything consulted when the link is used, so this is true for every
    /// provider and is said to them rather than hidden.
    /// </summary>
    public static string RevocationNote => Strings.RevocationNote;

    /// <summary>
    /// A problem with <paramref name="lifetime"/>, or <see langword="null"/> when it is one
    /// this service will issue. Checked here rather than against any one dialog, so whatever
    /// asks for a lifetime states the same limit the provider actually enforces.
    /// </summary>
    public static string? ValidateLifetime(TimeSpan lifetime)
    {
        // Both bounds are inclusive, so exactly one minute and exactly seven days are accepted.
        // Zero and negative lifetimes are reported as too short.
        if (lifetime < MinimumLifetime)
        {
            return Strings.LifetimeTooShort;
        }

        return lifetime > MaximumLifetime ? Strings.LifetimeTooLong : null;
    }

    /// <summary>
    /// The <c>Content-Disposition</c> a share link asks for, for a suggested name. Only asked
    /// for on <see cref="ShareLinkKind.Download"/> links — see
    /// <see cref="IBucketFileSystem.GetShareLinkAsync"/> for why.
    /// </summary>
    public static string BuildContentDisposition(string fileName)
    {
        var trimmed = fileName.Trim();

        // filename=: the fallback for clients that do not read filename*. It cannot carry a
        // non-ASCII name and must not carry a quote or a path, so it gets neither.
        var ascii = new StringBuilder(trimmed.Length);
        foreach (var ch in trimmed)
        {
            // Printable ASCII is U+0020 to U+007E. Each other UTF-16 unit becomes one '_', so a
            // surrogate pair turns into "__". Quote and backslash are replaced so the quoted
            // string cannot be closed or escaped early.
            ascii.Append(ch is >= ' ' and <= '~' && ch != '"' && ch != '\\' ? ch : '_');
        }

        // filename*=UTF-8'': RFC 5987 says which bytes are safe to leave unescaped, and the
        // rest are whichever the name is rather than what the ASCII fallback above allows.
        var encoded = new StringBuilder();
        // Encoding works on UTF-8 bytes, not chars. Every byte of 0x80 or above fails the check
        // below and is escaped, so "é" becomes "%C3%A9" and a space becomes "%20".
        foreach (var b in Encoding.UTF8.GetBytes(trimmed))
        {
            var ch = (char)b;
            if (char.IsAsciiLetterOrDigit(ch) || "!#$&+-.^_`|~".Contains(ch))
            {
                encoded.Append(ch);
            }
            else
            {
                // Always two uppercase hex digits per byte, independent of the current culture.
                encoded.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return $"attachment; filename=\"{ascii}\"; filename*=UTF-8''{encoded}";
    }

    /// <summary>
    /// How much of a link's life is left, as "3 days" / "7 hours" / "12 minutes" / "less than a
    /// minute" / "Expired". Relative rather than a timestamp: a link is shared to be acted on
    /// <i>now</i>, and "expires 14:32" sends someone to do subtraction they should not have to do.
    /// </summary>
    public static string DescribeRemaining(TimeSpan remaining)
    {
        // Zero counts as expired, not as less than a minute.
        if (remaining <= TimeSpan.Zero)
        {
            return Strings.Expired;
        }

        if (remaining < TimeSpan.FromMinutes(1))
        {
            return Strings.InLessThanAMinute;
        }

        if (remaining < TimeSpan.FromHours(1))
        {
            // Rounding can give the next unit's count: 59 min 40 s shows as 60 minutes, not 1
            // hour.
            return Plural.Format(
                (long)Math.Round(remaining.TotalMinutes),
                Strings.InMinutes_One, Strings.InMinutes_Few, Strings.InMinutes_Many);
        }

        if (remaining < TimeSpan.FromDays(1))
        {
            // Math.Round defaults to rounding halves to even, so 90 minutes (1.5 hours) shows as 2
            // hours and 2.5 hours as 2 hours.
            return Plural.Format(
                (long)Math.Round(remaining.TotalHours),
                Strings.InHours_One, Strings.InHours_Few, Strings.InHours_Many);
        }

        // Everything from one day up is shown in days, so 36 hours (1.5 days) shows as 2 days and
        // 7 days as 7 days.
        return Plural.Format(
            (long)Math.Round(remaining.TotalDays),
            Strings.InDays_One, Strings.InDays_Few, Strings.InDays_Many);
    }
}
