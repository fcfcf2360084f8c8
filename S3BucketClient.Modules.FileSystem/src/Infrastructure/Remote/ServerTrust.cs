using System.Collections.Concurrent;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// Remembers which server identities a connection attempt has run into, so that the
/// confirmation the (synchronous) authentication path cannot ask is asked after it.
/// </summary>
/// <remarks>
/// SSH.NET's host-key callback and the TLS certificate validation callback are synchronous,
/// while trusting a host is inherently an asynchronous interaction with the user. The
/// callback therefore only decides whether the connection may continue: a known and
/// matching identity is accepted; an unknown one is refused *and recorded*, and the
/// refusal surfaces to the caller as a handshake failure; a changed one is refused and
/// recorded likewise. Once the attempt has failed, the user is asked about the
/// recorded identity, the decision is persisted, and the connection is made again.
/// </remarks>
public sealed class ServerTrustSession
{
    private readonly IServerTrustStore _store;

    /// <summary>Creates a session that consults <paramref name="store"/>.</summary>
    public ServerTrustSession(IServerTrustStore store)
    {
        _store = store;
    }

    /// <summary>The unknown identity met during the attempt, when there was one.</summary>
    public ServerIdentity? Unknown { get; private set; }

    /// <summary>The changed identity and what was trusted before, when that is what was met.</summary>
    public (ServerIdentity Identity, KnownServer Known)? Changed { get; private set; }

    /// <summary>
    /// Decides whether an identity may be accepted on this attempt.
    /// </summary>
    /// <returns>True for a known, matching identity; false to refuse and record it.</returns>
    public bool Evaluate(ServerIdentity identity)
    {
        var check = _store.Check(identity);
        switch (check.State)
        {
            case ServerTrustState.Trusted:
                return true;
            case ServerTrustState.Changed:
                // A Changed result is expected to carry the previous record in Known.
                Changed = (identity, check.Known!);
                return false;
            // Every state other than Trusted or Changed counts as unknown. One attempt can record
            // both Unknown and Changed, and ServerTrust.ConnectAsync gives Changed precedence.
            default:
                Unknown = identity;
                return false;
        }
    }

    /// <summary>
    /// Maps the certificate-validation callback shape (host, port, certificate, errors)
    /// onto an evaluation. Any certificate failure is a trust decision for the endpoint,
    /// never a silent acceptance.
    /// </summary>
    public bool EvaluateCertificate(string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate? certificate, System.Net.Security.SslPolicyErrors errors)
    {
        // When platform chain and name validation pass, the certificate is accepted without
        // consulting the store. Only failing certificates become a trust decision.
        if (errors == System.Net.Security.SslPolicyErrors.None)
        {
            return true;
        }

        // Without a certificate there is nothing to fingerprint. The refusal is not recorded, so
        // the handshake failure reaches the caller unchanged.
        if (certificate is null)
        {
            return false;
        }

        return Evaluate(CertificateIdentity(host, port, certificate, errors));
    }

    /// <summary>Clears the recorded identities between attempts.</summary>
    public void Reset()
    {
        Unknown = null;
        Changed = null;
    }

    /// <summary>
    /// Derives a server identity from an X.509 certificate, using SHA-256 over the
    /// certificate's raw bytes as the fingerprint.
    /// </summary>
    public static ServerIdentity CertificateIdentity(string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Net.Security.SslPolicyErrors errors)
    {
        using var certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
        // The hash covers the whole encoded certificate, so a reissued certificate gets a new
        // fingerprint even when it keeps the same key. A 32-byte hash gives "SHA256:" followed by
        // 64 uppercase hex characters.
        var thumbprintBytes = System.Security.Cryptography.SHA256.HashData(certificate2.RawData);

        return new ServerIdentity(
            ServerIdentityKind.Certificate,
            host,
            port,
            certificate2.PublicKey.Oid.FriendlyName ?? certificate2.PublicKey.Oid.Value ?? "X.509",
            "SHA256:" + Convert.ToHexString(thumbprintBytes),
            certificate2.Subject,
            DescribeErrors(errors));
    }

    private static string DescribeErrors(System.Net.Security.SslPolicyErrors errors)
    {
        var reasons = new List<string>();
        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors))
        {
            reasons.Add(Strings.CertificateNotTrusted);
        }

        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            reasons.Add(Strings.CertificateNameMismatch);
        }

        if (errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable))
        {
            reasons.Add(Strings.CertificateMissing);
        }

        // Reasons are joined with spaces. The result is empty when none of the three listed flags
        // is set.
        return string.Join(" ", reasons);
    }
}

/// <summary>
/// Runs a protocol connection under the server-trust flow: attempt, and when the server
/// was unknown or changed, ask, persist, and attempt again.
/// </summary>
public static class ServerTrust
{
    /// <summary>
    /// There is one gate per identity kind and host:port, matched case-insensitively, so prompts
    /// for different servers do not block each other.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> PromptLocks = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs <paramref name="connect"/> with trust checking. The decision is made once per
    /// host even when many connections of a pool race to the prompt.
    /// </summary>
    public static async Task<T> ConnectAsync<T>(
        IServerTrustStore store,
        IServerTrustPrompt? prompt,
        Func<ServerTrustSession, CancellationToken, Task<T>> connect,
        CancellationToken cancellationToken)
    {
        var session = new ServerTrustSession(store);
        Exception failure;

        try
        {
            return await connect(session, cancellationToken);
        }
        catch (Exception ex) when (session.Unknown is not null || session.Changed is not null)
        {
            failure = ex;
        }

        // A changed identity is never offered to the user. It always fails with the previous
        // record attached.
        if (session.Changed is { } changed)
        {
            throw new ServerTrustException(ServerTrustFailure.Changed, changed.Identity, changed.Known, failure);
        }

        var unknown = session.Unknown!;
        if (!await ConfirmAsync(store, prompt, unknown, failure, cancellationToken))
        {
            throw new ServerTrustException(ServerTrustFailure.Rejected, unknown, store.Check(unknown).Known!, failure);
        }

        // The identity is now trusted; connect once more, which finds the record.
        session.Reset();

        return await connect(session, cancellationToken);
    }

    private static async Task<bool> ConfirmAsync(IServerTrustStore store, IServerTrustPrompt? prompt, ServerIdentity identity, Exception? error, CancellationToken cancellationToken)
    {
        var gate = PromptLocks.GetOrAdd($"{identity.Kind}|{identity.HostAndPort}", _ => new SemaphoreSlim(1, 1));
        // Pool connections racing for the same server wait here, so the user is asked at most once
        // at a time per server.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // This checks again under the gate, because a racing connection may have already
            // trusted this identity or found it changed while this one was waiting.
            var recheck = store.Check(identity);
            switch (recheck.State)
            {
                case ServerTrustState.Trusted:
                    return true;
                case ServerTrustState.Changed:
                    throw new ServerTrustException(ServerTrustFailure.Changed, identity, recheck.Known!, error);
            }

            // When no prompt is available, an unknown server is refused instead of being trusted
            // silently.
            if (prompt is null)
            {
                return false;
            }

            if (!await prompt.ConfirmAsync(identity, cancellationToken))
            {
                return false;
            }

            // The identity is persisted before returning true, so the second connect finds it
            // Trusted in the store.
            await store.TrustAsync(identity, cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }
}

/// <summary>
/// Raised when a server's identity is not trusted.
/// </summary>
public sealed class ServerTrustException : System.IO.IOException
{
    /// <summary>Creates an exception for a refused or changed identity.</summary>
    public ServerTrustException(ServerTrustFailure failure, ServerIdentity identity, KnownServer known, Exception? innerException = null)
        : base(Describe(failure, identity), innerException)
    {
        Failure = failure;
        Identity = identity;
        Known = known;
    }

    /// <summary>The failure that occurred.</summary>
    public ServerTrustFailure Failure { get; }

    /// <summary>The identity that was impersonated or refused.</summary>
    public ServerIdentity Identity { get; }

    /// <summary>The previously recorded identity, which matches the endpoint by name.</summary>
    public KnownServer Known { get; }

    private static string Describe(ServerTrustFailure failure, ServerIdentity identity)
    {
        // SSH host keys get their own messages. Every other identity kind uses the certificate
        // wording.
        var key = identity.Kind == ServerIdentityKind.SshHostKey;
        // Any failure value other than Rejected or Changed gets the "unknown" message, which
        // includes the fingerprint.
        return failure switch
        {
            ServerTrustFailure.Rejected => string.Format(key ? Strings.TrustHostKeyRejected : Strings.TrustCertificateRejected, identity.HostAndPort),
            ServerTrustFailure.Changed => string.Format(key ? Strings.TrustHostKeyChanged : Strings.TrustCertificateChanged, identity.HostAndPort, identity.Fingerprint),
            _ => string.Format(key ? Strings.TrustHostKeyUnknown : Strings.TrustCertificateUnknown, identity.HostAndPort, identity.Fingerprint)
        };
    }
}
