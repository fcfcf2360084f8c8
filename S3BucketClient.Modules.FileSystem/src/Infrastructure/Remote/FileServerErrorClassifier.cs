/*
 * Maps a failed connection attempt to an FTP, SFTP or WebDAV endpoint onto a FileServerDiagnosis
 * carrying the failed stage (reach, identity, sign-in or listing), a title, a detail, a hint and a
 * one-line technical summary. Diagnose first flattens the error into a list with Chain, then tests
 * that list against an ordered series of rules and returns on the first match. Because of that
 * order, the earlier rule decides the reported cause when one chain holds several recognisable
 * exceptions. The endpoint supplies the host, server description, default port and account name
 * used in the messages, and anything no rule recognises falls back to a generic unexpected-error
 * diagnosis.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using FluentFTP.Exceptions;
using Renci.SshNet.Common;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote.WebDav;
using S3BucketClient.Modules.FileSystem.Resources;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// Turns the network stack's errors into user-facing diagnoses for FTP, SFTP and WebDAV
/// endpoints.
///
/// Matching works on the walked inner-exception chain and on the drivers' own error types,
/// not on message parsing alone.
/// </summary>
internal static class FileServerErrorClassifier
{
    /// <summary>
    /// Every return passes the same technical line, built from the deepest exception of the
    /// flattened chain, whichever rule matches.
    /// </summary>
    public static FileServerDiagnosis Diagnose(Exception error, BucketEndpoint endpoint)
    {
        // Materialised once because every rule below scans it again and Chain is a lazy iterator.
        var chain = Chain(error).ToList();
        var technical = Technical(chain);
        var server = FileServers.Describe(endpoint);
        var host = HostOf(endpoint);

        // Identity is the one case with its own exception, and it must win over everything
        // below: the whole point is to refuse the connection, so its message is about trust
        // and not about the port that happened to not answer.
        if (chain.OfType<ServerTrustException>().FirstOrDefault() is { } trust)
        {
            // Any identity kind other than SshHostKey gets the certificate wording in the changed
            // case.
            var isHostKey = trust.Identity.Kind == ServerIdentityKind.SshHostKey;
            // Rejected and Changed get their own text, and every other failure value falls to the
            // unknown-server arm; for Changed the detail shows the stored and the presented
            // fingerprint when the exception carries the known entry, otherwise its own message,
            // and the hint points at the known-servers file.
            return trust.Failure switch
            {
                ServerTrustFailure.Rejected => new FileServerDiagnosis(
                    FileServerStage.Identity,
                    Strings.DiagRejectedTitle,
                    trust.Message,
                    Strings.DiagRejectedHint,
                    technical),
                ServerTrustFailure.Changed => new FileServerDiagnosis(
                    FileServerStage.Identity,
                    isHostKey ? Strings.DiagHostKeyChangedTitle : Strings.DiagCertificateChangedTitle,
                    trust.Known is { } known
                        ? string.Format(Strings.DiagIdentityChangedDetail, trust.Identity.HostAndPort, known.Fingerprint, trust.Identity.Fingerprint)
                        : trust.Message,
                    string.Format(Strings.DiagIdentityChangedHint, trust.Identity.HostAndPort, AppPaths.KnownServersFilePath),
                    technical),
                _ => new FileServerDiagnosis(
                    FileServerStage.Identity,
                    Strings.DiagUnknownServerTitle,
                    trust.Message,
                    Strings.DiagUnknownServerHint,
                    technical),
            };
        }

        // Only the first SocketException in the chain is consulted, so a deeper socket error with
        // another code is ignored by the code tests below.
        var socket = chain.OfType<SocketException>().FirstOrDefault();
        // When the chain holds no HttpRequestException this is the enum's default value, which
        // none of the comparisons below match.
        var http = chain.OfType<HttpRequestException>().Select(http => http.HttpRequestError).FirstOrDefault();

        // Name lookup failures, whether a raw socket code (TryAgain and NoData included) or the
        // HTTP stack's NameResolutionError, are reported against the bare host rather than host
        // and port.
        if (socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            || http == HttpRequestError.NameResolutionError)
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.HostNotFoundTitle,
                string.Format(Strings.DiagHostNotFoundDetail, host),
                Strings.DiagHostNotFoundHint,
                technical);
        }

        // The hint quotes the provider's default port; for endpoints without FTP settings the
        // encryption passed along is Implicit.
        if (socket?.SocketErrorCode == SocketError.ConnectionRefused)
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.RefusedTitle,
                string.Format(Strings.RefusedDetail, server),
                string.Format(Strings.DiagRefusedHint, FileServers.DefaultPort(endpoint.Provider, endpoint.Ftp?.Encryption ?? FtpEncryption.Implicit)),
                technical);
        }

        // A handshake failure means the host and port answered; the reason it refuses is
        // about trust, not routing.
        if (chain.Any(exception => exception is AuthenticationException or FtpInvalidCertificateException or FtpSecurityNotAvailableException)
            || http == HttpRequestError.SecureConnectionError)
        {
            // Checked before the timeout rule, so a chain holding both a TLS failure and a timeout
            // reports TLS; the detail quotes the deepest message, and every non-FTP provider gets
            // the WebDAV hint.
            return new FileServerDiagnosis(
                FileServerStage.Identity,
                Strings.TlsTitle,
                string.Format(Strings.DiagTlsDetail, server, chain[^1].Message),
                endpoint.Provider == StorageProvider.Ftp ? Strings.DiagTlsHintFtp : Strings.DiagTlsHintWebDav,
                technical);
        }

        // Also catches cancellation, including subclasses of OperationCanceledException; the
        // detail quotes the probe timeout in whole seconds, e.g. 15.4 seconds formats as "15".
        if (socket?.SocketErrorCode is SocketError.NetworkUnreachable or SocketError.TimedOut or SocketError.HostUnreachable
            || chain.Any(exception => exception is TimeoutException or SshOperationTimeoutException or OperationCanceledException))
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.NoAnswerTitle,
                string.Format(Strings.NoAnswerDetail, server, FileServerConnectionTester.ProbeTimeout.TotalSeconds.ToString("0")),
                Strings.NoAnswerHint,
                technical);
        }

        // SSH.NET names the cause in its message: a protocol-version or SSH-identification
        // failure means the peer spoke and is not SSH at all.
        if (chain.OfType<SshConnectionException>().FirstOrDefault() is { } ssh
            && (ssh.Message.Contains("identification", StringComparison.OrdinalIgnoreCase)
                || ssh.Message.Contains("protocol version", StringComparison.OrdinalIgnoreCase)))
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.DiagNotSshTitle,
                string.Format(Strings.DiagNotSshDetail, server),
                Strings.DiagNotSshHint,
                technical);
        }

        // Before credentials: a key file problem becomes an "authentication failed" otherwise,
        // and the user then retypes a password nobody asked for.
        if (chain.Any(IsPrivateKeyProblem) && endpoint.Sftp?.AuthMode == SftpAuthMode.PrivateKey)
        {
            // The detail is the message of the first key-related exception; the AuthMode test
            // keeps password SFTP logins and FTP or WebDAV endpoints, whose Sftp is null, out of
            // this branch even when a FileNotFoundException or UnauthorizedAccessException
            // appears.
            return new FileServerDiagnosis(
                FileServerStage.SignIn,
                Strings.DiagKeyTitle,
                chain.First(IsPrivateKeyProblem).Message,
                Strings.DiagKeyHint,
                technical);
        }

        // Bad FTP credentials can arrive as a plain command failure, so reply code 530 counts
        // alongside the three drivers' authentication exceptions.
        if (chain.Any(exception => exception is SshAuthenticationException
            or FtpAuthenticationException
            or WebDavAuthenticationException
            || exception is FtpCommandException { CompletionCode: "530" }))
        {
            return new FileServerDiagnosis(
                FileServerStage.SignIn,
                Strings.DiagSignInTitle,
                string.Format(Strings.DiagSignInDetail, server, SignInName(endpoint)),
                SignInHint(endpoint),
                technical);
        }

        // A server that answers but does not speak WebDAV is a listing problem, not a
        // reachability one.
        if (chain.OfType<WebDavNotSupportedException>().FirstOrDefault() is { } notWebDav)
        {
            return new FileServerDiagnosis(
                FileServerStage.List,
                Strings.DiagNotWebDavTitle,
                notWebDav.Message,
                Strings.DiagNotWebDavHint,
                technical);
        }

        // Only NotFound, InvalidPath and AccessDenied produce a listing diagnosis; any other error
        // value leaves the switch and falls through to the remaining rules.
        if (chain.OfType<FileSystemException>().FirstOrDefault() is { } fileSystem)
        {
            switch (fileSystem.Error)
            {
                // On WebDAV a missing folder gets the not-WebDAV hint instead of the folder hint.
                case FileSystemError.NotFound or FileSystemError.InvalidPath:
                    return new FileServerDiagnosis(
                        FileServerStage.List,
                        Strings.DiagFolderNotFoundTitle,
                        fileSystem.Message,
                        endpoint.Provider == StorageProvider.WebDav ? Strings.DiagNotWebDavHint : Strings.DiagFolderNotFoundHint,
                        technical);
                case FileSystemError.AccessDenied:
                    return new FileServerDiagnosis(
                        FileServerStage.List,
                        Strings.DiagNoPermissionTitle,
                        fileSystem.Message,
                        Strings.DiagNoPermissionHint,
                        technical);
            }
        }

        // Reached only when no earlier rule matched, so a lost connection whose inner cause is a
        // timeout or a sign-in failure is reported by that cause instead.
        if (chain.OfType<RemoteConnectionLostException>().FirstOrDefault() is { } lost)
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.DiagConnectionLostTitle,
                lost.Message,
                Strings.NoAnswerHint,
                technical);
        }

        // Catch-all for HTTP failures not classified above; the detail embeds the first
        // HttpRequestException's message, not the deepest one.
        if (chain.OfType<HttpRequestException>().FirstOrDefault() is { } httpError)
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.NetworkTitle,
                string.Format(Strings.NetworkDetail, server, httpError.Message),
                Strings.DiagFileServerGenericHint,
                technical);
        }

        // SshConnectionExceptions whose message mentioned neither identification nor protocol
        // version end up here as a lost connection.
        if (chain.OfType<SshConnectionException>().FirstOrDefault() is { } sshLost)
        {
            return new FileServerDiagnosis(
                FileServerStage.Reach,
                Strings.DiagConnectionLostTitle,
                sshLost.Message,
                Strings.DiagFileServerGenericHint,
                technical);
        }

        // Unlike the other branches, the detail is the message of the exception passed in, not of
        // an inner one.
        return new FileServerDiagnosis(
            FileServerStage.Reach,
            Strings.UnexpectedTitle,
            error.Message,
            Strings.DiagFileServerGenericHint,
            technical);
    }

    /// <summary>The account the server refused; the hint reuses it so the user can see what to check.</summary>
    internal static string SignInName(BucketEndpoint? endpoint) => endpoint switch
    {
        { Sftp: { } sftp } => sftp.UserName,
        { Ftp: { IsAnonymous: true } } => "anonymous",
        { Ftp: { } ftp } => ftp.UserName.Trim(),
        { WebDav: { UserName.Length: > 0 } webDav } => webDav.UserName,
        _ => "",
    };

    /// <summary>
    /// Key-based SFTP gets the key hint first; otherwise anonymous FTP gets its own hint, and every
    /// other endpoint, a null one included, the password hint.
    /// </summary>
    private static string SignInHint(BucketEndpoint? endpoint)
    {
        if (endpoint?.Sftp is { AuthMode: SftpAuthMode.PrivateKey })
        {
            return Strings.DiagSignInHintKey;
        }

        return endpoint?.Ftp is { IsAnonymous: true } ? Strings.DiagSignInHintAnonymous : Strings.DiagSignInHintPassword;
    }

    /// <summary>
    /// Arms are tried in order: the SSH connection, authentication, path-not-found and permission
    /// types are excluded before the message test, so they never count even if their message
    /// contains "key" or "passphrase", while other SshExceptions count when it does,
    /// case-insensitively. A missing key path is recognised only by its exact resource message.
    /// </summary>
    private static bool IsPrivateKeyProblem(Exception exception) => exception switch
    {
        SshPassPhraseNullOrEmptyException => true,
        FileNotFoundException => true,
        UnauthorizedAccessException => true,
        InvalidOperationException invalid when invalid.Message == Strings.PrivateKeyPathMissing => true,
        SshException ssh when ssh is SshConnectionException or SshAuthenticationException or SftpPathNotFoundException or SftpPermissionDeniedException
            => false,
        SshException ssh when ssh.Message.Contains("key", StringComparison.OrdinalIgnoreCase)
                              || ssh.Message.Contains("passphrase", StringComparison.OrdinalIgnoreCase) => true,
        _ => false,
    };

    /// <summary>
    /// Host for the not-found message: SFTP settings win, then FTP, then the WebDAV URL's host
    /// part, and the connection name when no protocol settings are present.
    /// </summary>
    private static string HostOf(BucketEndpoint endpoint) => endpoint switch
    {
        { Sftp: { } sftp } => sftp.Host,
        { Ftp: { } ftp } => ftp.Host,
        { WebDav: { } webDav } => webDav.Url.Host,
        _ => endpoint.ConnectionName,
    };

    /// <summary>
    /// Walks InnerException from the outermost error down; an AggregateException is not yielded
    /// itself, each of its inner exceptions is flattened recursively in turn, e.g. Aggregate(A with
    /// inner B, C) yields A, B, C.
    /// </summary>
    private static IEnumerable<Exception> Chain(Exception error)
    {
        var current = error;
        while (current != null)
        {
            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions.SelectMany(Chain))
                {
                    yield return inner;
                }

                // Stops after the aggregate because its InnerException is the first of the
                // InnerExceptions already walked.
                yield break;
            }

            yield return current;
            current = current.InnerException;
        }
    }

    /// <summary>
    /// Produces a line such as "SocketException: Connection refused" from the last exception in the
    /// flattened chain.
    /// </summary>
    private static string Technical(IReadOnlyList<Exception> chain)
    {
        var deepest = chain[^1];
        return $"{deepest.GetType().Name}: {deepest.Message}";
    }
}
