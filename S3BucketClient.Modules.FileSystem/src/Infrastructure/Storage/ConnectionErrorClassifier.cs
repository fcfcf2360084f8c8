using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Xml;
using Amazon.Runtime;
using Amazon.S3;
using Azure;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Resources;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

// Maps what the storage SDKs throw into one thing the user can act on: why the test failed, and what to
// try first. An SDK exception reads like a stack trace; the user wants "wrong region" or "key is revoked".
//
// The diagnosis reads the *whole* exception chain, not just the outermost exception — the HTTP client and
// the SDKs wrap the real cause, and the useful detail (for instance, which region to use) often sits a
// few levels down.
internal static partial class ConnectionErrorClassifier
{
    /// <summary>
    /// Checks run in a fixed order and the first match wins, so moving one changes what the user is
    /// told. Every path returns a diagnosis, with the last line as the catch-all.
    /// </summary>
    public static ConnectionDiagnosis Diagnose(Exception error, BucketEndpoint endpoint)
    {
        // Materialised once because the chain is queried many times below; a lazy chain would walk
        // and recurse again on every query.
        var chain = Chain(error).ToList();
        // Built once and carried unchanged into every diagnosis below.
        var technical = Technical(chain);
        var target = new Target(endpoint);

        // Checked first, so a region named by this exception wins over any transport symptom
        // elsewhere in the same chain.
        var wrongRegion = chain.OfType<BucketInOtherRegionException>().FirstOrDefault();
        if (wrongRegion is not null)
            return WrongRegion(endpoint, target, wrongRegion.Region, technical);

        // Checked by type, not by message wording: this is what any TLS failure derives from.
        if (chain.OfType<AuthenticationException>().Any()
            || chain.OfType<HttpRequestException>().Any(http => http.HttpRequestError == HttpRequestError.SecureConnectionError))
            return Tls(endpoint, target, technical);

        var socket = chain.OfType<SocketException>().FirstOrDefault();
        // When there is no HttpRequestException this is HttpRequestError.Unknown, the enum
        // default, which never matches NameResolutionError.
        var reason = chain.OfType<HttpRequestException>().Select(http => http.HttpRequestError).FirstOrDefault();

        // The host name does not resolve at all.
        if (socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData
            || reason == HttpRequestError.NameResolutionError)
            return HostNotFound(endpoint, target, technical);

        // ConnectionRefused is "nobody listens on that host:port", which is not a storage problem at all —
        // the classic sign of pointing at a local gateway without running it. Say that.
        if (socket?.SocketErrorCode == SocketError.ConnectionRefused)
            return new ConnectionDiagnosis(
                ConnectionStage.Endpoint,
                Strings.RefusedTitle,
                string.Format(Strings.RefusedDetail, target.HostAndPort),
                Strings.RefusedHint,
                technical);

        // Past the resolver and the local TCP stack: the packet simply disappears. Usually a firewall or
        // a wrong address; the remedy is different from a malformed endpoint, so the two stay apart.
        if (socket?.SocketErrorCode is SocketError.TimedOut or SocketError.NetworkUnreachable or SocketError.HostUnreachable
            || chain.Any(exception => exception is TimeoutException or OperationCanceledException))
            return new ConnectionDiagnosis(
                ConnectionStage.Endpoint,
                Strings.NoAnswerTitle,
                string.Format(Strings.NoAnswerDetail, target.Host, S3ConnectionTester.ProbeTimeout.TotalSeconds.ToString("0")),
                Strings.NoAnswerHint,
                technical);

        // The transport checks above apply to both providers; everything after this point reads S3
        // codes only.
        if (endpoint.IsAzure)
            return DiagnoseAzure(chain, error, endpoint, target, technical);

        // Reached a server and it answered, but not in S3's dialect.
        if (chain.Any(exception => exception is AmazonUnmarshallingException or XmlException or NotAnS3ResponseException))
            return NotAnS3Api(target, Strings.NotS3Answer, technical);

        // Must stay after the unmarshalling check, because AmazonUnmarshallingException derives
        // from AmazonServiceException and would otherwise be routed into Service as if the server
        // had sent a real error code.
        var service = chain.OfType<AmazonServiceException>().FirstOrDefault();
        if (service is not null)
            return Service(service, endpoint, target, technical);

        // Any other transport failure.
        var http = chain.OfType<HttpRequestException>().FirstOrDefault();
        // Reached only if no service exception was found, so a transport failure here never had a
        // readable S3 answer.
        if (http is not null)
            return new ConnectionDiagnosis(ConnectionStage.Endpoint,
                Strings.NetworkTitle,
                string.Format(Strings.NetworkDetail, target.Host, http.Message),
                Strings.NetworkHint,
                technical);

        // No ambient AWS credentials, and none configured in the endpoint either.
        if (chain.OfType<AmazonClientException>().Any(client => client.Message.Contains("credential", StringComparison.OrdinalIgnoreCase)))
            return new ConnectionDiagnosis(
                ConnectionStage.Credentials,
                Strings.NoCredentialsTitle,
                Strings.NoCredentialsDetail,
                Strings.NoCredentialsHint,
                technical);

        // ArgumentException is broad, so it comes after every more specific test.
        // UriFormatException is listed on its own because it derives from FormatException, not
        // ArgumentException.
        if (chain.Any(exception => exception is UriFormatException or ArgumentException))
            return new ConnectionDiagnosis(ConnectionStage.Endpoint, Strings.InvalidEndpointTitle, error.Message, Strings.InvalidEndpointHint, technical);

        return new ConnectionDiagnosis(ConnectionStage.Endpoint, Strings.UnexpectedTitle, error.Message, Strings.GenericHint, technical);
    }

    // The response body is the precise answer; AmazonS3Exception keeps it. Some gateways skip the XML
    // body entirely — the SDK then synthesises ErrorCode = StatusCode, which is the tell.
    private static ConnectionDiagnosis Service(AmazonServiceException service, BucketEndpoint endpoint, Target target, string technical)
    {
        var body = (service as AmazonS3Exception)?.ResponseBody;
        // An S3 exception with no body and an ErrorCode equal to the status name carries a code
        // the SDK made up, so it is dropped to "". For example, a bare 403 reports ErrorCode
        // "Forbidden", which would otherwise match the "Forbidden" case below; emptied, it goes to
        // the code-less 403 check instead.
        var code = service is AmazonS3Exception && string.IsNullOrEmpty(body) && service.ErrorCode == service.StatusCode.ToString() ? "" : service.ErrorCode ?? "";
        // Read only by the code-less 403 check below. Without a bucket, a code-less 403 falls
        // through to "not an S3 API".
        var hasBucket = endpoint.BucketName.Length > 0;

        switch (code)
        {
            case "InvalidAccessKeyId":
            case "InvalidAccessKey":
                // A null AccessKeyId means no key was configured on the endpoint, so the detail
                // cannot name one. A configured key is only shown masked.
                return new ConnectionDiagnosis(
                    ConnectionStage.Credentials,
                    Strings.UnknownKeyTitle,
                    endpoint.AccessKeyId is { } accessKeyId
                        ? string.Format(Strings.UnknownKeyDetail, target.Host, Mask(accessKeyId))
                        : string.Format(Strings.UnknownDefaultKeyDetail, target.Host),
                    endpoint.AccessKeyId is null ? Strings.UnknownDefaultKeyHint
                    : endpoint.Provider == StorageProvider.GoogleCloudStorage ? Strings.GcsUnknownKeyHint : Strings.UnknownKeyHint,
                    technical);

            case "SignatureDoesNotMatch":
            case "InvalidSecurity":
                // Leading or trailing blanks in the secret are a common cause.
                var secret = endpoint.SecretAccessKey ?? "";
                // The spaces hint fires only for a non-empty secret that Trim would change. An
                // empty or missing secret gets the plain hint.
                return new ConnectionDiagnosis(
                    ConnectionStage.Credentials,
                    Strings.WrongSecretTitle,
                    Strings.WrongSecretDetail,
                    secret.Length > 0 && secret != secret.Trim() ? Strings.SecretHasSpacesHint : Strings.WrongSecretHint,
                    technical);

            case "RequestTimeTooSkewed":
                return new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.ClockTitle, Strings.ClockDetail, Strings.ClockHint, technical);

            case "TokenRefreshRequired":
            case "ExpiredToken":
            case "InvalidToken":
                return new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.ExpiredTitle, Strings.ExpiredDetail, Strings.ExpiredHint, technical);

            // These codes all mean the request reached the wrong region. ExtractRegion may return
            // null, and WrongRegion then falls back to generic advice.
            case "AuthorizationHeaderMalformed":
            case "AuthorizationQueryParametersError":
            case "PermanentRedirect":
            case "IncorrectEndpoint":
            case "IllegalLocationConstraintException":
                // Parse the real region out of the body or the message.
                return WrongRegion(endpoint, target, ExtractRegion(service), technical);

            // Switching addressing is offered only when a virtual-host request went to a custom
            // service URL.
            case "NoSuchBucket":
                return new ConnectionDiagnosis(
                    ConnectionStage.Access,
                    Strings.NoSuchBucketTitle,
                    string.Format(Strings.NoSuchBucketDetail, target.Host, endpoint.BucketName),
                    Strings.NoSuchBucketHint,
                    technical)
                { TryOtherAddressing = target.UsesVirtualHost && endpoint.ServiceUrl is not null };

            // The hint says to turn path-style off, so the other addressing is offered only when
            // path-style was actually forced.
            case "SecondLevelDomainForbidden":
                return new ConnectionDiagnosis(ConnectionStage.Endpoint, Strings.VirtualHostTitle,
                    Strings.VirtualHostDetail, Strings.TurnOffPathStyleHint, technical)
                { TryOtherAddressing = endpoint.ForcePathStyle };

            case "InvalidBucketName":
                // DNS-style addressing puts the bucket name into the hostname, so a name can be invalid
                // there but fine in path-style. Both sides are worth offering.
                return new ConnectionDiagnosis(ConnectionStage.Access, Strings.InvalidBucketTitle,
                    string.Format(Strings.InvalidBucketDetail, endpoint.BucketName), Strings.InvalidBucketHint, technical)
                { TryOtherAddressing = true };

            // One family: the store understood the request and refused it.
            case "UserProjectMissing":
            case "UserProjectInvalid":
            case "AccessDenied":
            case "Unauthorized":
            case "AllAccessDisabled":
            case "Forbidden":
            case "AccountProblem":
                return AccessDenied(endpoint, target, technical);
        }

        // A bare 301 is a region redirect, with or without a body.
        if (service.StatusCode == HttpStatusCode.Moved)
            return WrongRegion(endpoint, target, ExtractRegion(service), technical);

        // A 403 without a code on a configured bucket is still a permission answer.
        if (code.Length == 0 && service.StatusCode == HttpStatusCode.Forbidden && hasBucket)
            return AccessDenied(endpoint, target, technical);

        // Any other answer without an S3 error code.
        if (code.Length == 0)
            return NotAnS3Api(target, string.Format(Strings.HttpWithoutS3Error, (int)service.StatusCode), technical);

        // Reached and read, but the server does not serve this API.
        if (service.StatusCode is HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented)
            return NotAnS3Api(target, string.Format(Strings.UnsupportedRequest, code), technical);

        // Anything else: a provider code we have not met, or an S3-compatible server's own vocabulary.
        return new ConnectionDiagnosis(
            service.StatusCode == HttpStatusCode.Forbidden ? ConnectionStage.Access : ConnectionStage.Endpoint,
            string.Format(Strings.RefusedWithCode, code),
            service.Message,
            Strings.GenericHint,
            technical);
    }

    // Azure's verdict speaks blob, not S3 — the codes, the endpoint shapes, the auth modes, and the
    // meaning of "bucket" (the container). Kept separate so the S3 catalogue stays untouched.
    private static ConnectionDiagnosis DiagnoseAzure(IReadOnlyList<Exception> chain, Exception error,
        BucketEndpoint endpoint, Target target, string technical)
    {
        // An endpoint without Azure settings counts as account-key auth. AzureAccessHint applies
        // the same default, and the two must agree.
        var mode = endpoint.Azure?.AuthMode ?? AzureAuthMode.AccountKey;

        // A credential provider failure happens before a request is ever sent — the message names the
        // fix, so it goes first.
        var unavailable = chain.FirstOrDefault(exception => exception is Azure.Identity.CredentialUnavailableException or Azure.Identity.AuthenticationFailedException);
        if (unavailable is not null)
            return new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.AzureNoCredentialTitle,
                FirstLine(unavailable.Message), Strings.AzureNoCredentialHint, technical);

        // SDK error codes outrank transport exceptions.
        var failure = chain.OfType<RequestFailedException>().FirstOrDefault(failure => failure.Status != 0);
        // Status 0 means no HTTP response arrived, so such a failure carries no server verdict and
        // is left to the transport checks below.
        if (failure is not null)
            return AzureService(failure, endpoint, target, mode, technical);

        // Reached a server and it answered, but not as a blob service.
        if (chain.Any(exception => exception is XmlException or NotABlobResponseException))
            return NotABlobApi(target, Strings.NotBlobAnswer, technical);

        var http = chain.OfType<HttpRequestException>().FirstOrDefault();
        if (http is not null)
            return new ConnectionDiagnosis(ConnectionStage.Endpoint,
                Strings.NetworkTitle,
                string.Format(Strings.NetworkDetail, target.Host, http.Message),
                Strings.NetworkHint,
                technical);

        // Must precede the broader check below, which also catches FormatException. Under
        // account-key auth, a FormatException is read as a malformed key rather than a bad
        // endpoint.
        if (chain.Any(exception => exception is FormatException) && mode == AzureAuthMode.AccountKey)
            return new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.AzureKeyFormatTitle,
                Strings.AzureKeyFormatDetail, Strings.AzureKeyFormatHint, technical);

        if (chain.Any(exception => exception is FormatException or ArgumentException))
            return mode == AzureAuthMode.ConnectionString
                // A connection string does not pass through the account field, so "check the endpoint"
                // would point at a box that never received the value.
                ? new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.AzureConnectionStringInvalidTitle, error.Message,
                    Strings.AzureConnectionStringInvalidHint, technical)
                : new ConnectionDiagnosis(ConnectionStage.Endpoint, Strings.InvalidEndpointTitle, error.Message, Strings.AzureInvalidEndpointHint, technical);

        return new ConnectionDiagnosis(ConnectionStage.Endpoint, Strings.UnexpectedTitle, error.Message, Strings.AzureGenericHint, technical);
    }

    /// <summary>
    /// The same shape as Service, for blob error codes: the switch handles known codes, then a 403
    /// or a missing code is decided by status.
    /// </summary>
    private static ConnectionDiagnosis AzureService(RequestFailedException failure, BucketEndpoint endpoint,
        Target target, AzureAuthMode mode, string technical)
    {
        // An AuthorizationFailure whose message says the server failed to authenticate the request is an
        // authentication failure — normalise so the remedy below applies.
        var code = failure.ErrorCode ?? "";
        // The prefix test is ordinal and case-sensitive, so only this exact wording is rewritten;
        // any other AuthorizationFailure stays in the permission family.
        if (code == "AuthorizationFailure" && failure.Message.StartsWith("Server failed to authenticate", StringComparison.Ordinal))
            code = "AuthenticationFailed";

        switch (code)
        {
            // The credentials themselves were rejected; the remedy depends on the auth mode.
            case "AuthenticationFailed":
            case "InvalidAuthenticationInfo":
            case "NoAuthenticationInformation":
                var hint = mode switch
                {
                    AzureAuthMode.SasToken => Strings.AzureAuthFailedHintSas,
                    AzureAuthMode.Default => Strings.AzureNoCredentialHint,
                    _ => Strings.AzureAuthFailedHintKey,
                };
                return new ConnectionDiagnosis(ConnectionStage.Credentials, Strings.AzureAuthFailedTitle,
                    string.Format(Strings.AzureAuthFailedDetail, target.Host), hint, technical);

            // Reached only after normalisation, so an AuthorizationFailure here is a permission
            // refusal, not rejected credentials.
            case "AuthorizationFailure":
            case "AuthorizationPermissionMismatch":
            case "AuthorizationResourceTypeMismatch":
            case "AuthorizationServiceMismatch":
            case "AuthorizationSourceIPMismatch":
            case "AuthorizationProtocolMismatch":
            case "InsufficientAccountPermissions":
            case "AccountIsDisabled":
            case "KeyBasedAuthenticationNotPermitted":
                return AccessDenied(endpoint, target, technical);

            case "ContainerNotFound":
                return new ConnectionDiagnosis(ConnectionStage.Access, Strings.AzureNoContainerTitle,
                    string.Format(Strings.AzureNoContainerDetail, target.Host, endpoint.BucketName),
                    Strings.AzureNoContainerHint, technical);

            // An invalid container name.
            case "InvalidResourceName":
            case "OutOfRangeInput":
                // Without a container name there is nothing to blame, so break: the code then
                // reaches the 403 check or the unknown-code diagnosis.
                if (endpoint.BucketName.Length > 0)
                    return new ConnectionDiagnosis(ConnectionStage.Access, Strings.InvalidBucketTitle,
                        string.Format(Strings.AzureInvalidContainerDetail, endpoint.BucketName),
                        Strings.AzureInvalidContainerHint, technical);
                break;

            // These codes mean the host answered but did not accept a blob request, so they point
            // at the endpoint rather than at permissions.
            case "UnsupportedHttpVerb":
            case "AccountNotFound":
            case "InvalidUri":
            case "InvalidQueryParameterValue":
            case "ResourceNotFound":
                return NotABlobApi(target, string.Format(Strings.AzureUnsupportedRequest, code), technical);
        }

        // A 403 with a code we have not met is still a permission answer.
        if (failure.Status == 403)
            return AccessDenied(endpoint, target, technical);

        // Answered without an Azure error code.
        if (code.Length == 0)
            return NotABlobApi(target, string.Format(Strings.HttpWithoutBlobError, failure.Status), technical);

        // An unknown code that is not a 403 is shown as is, with only the first line of the
        // message.
        return new ConnectionDiagnosis(ConnectionStage.Endpoint, string.Format(Strings.RefusedWithCode, code),
            FirstLine(failure.Message), Strings.AzureGenericHint, technical);
    }

    // The access remedy depends on how the account is authenticated.
    private static string AzureAccessHint(BucketEndpoint endpoint) =>
        (endpoint.Azure?.AuthMode ?? AzureAuthMode.AccountKey) switch
        {
            AzureAuthMode.SasToken => Strings.AccessDeniedHintAzureSas,
            AzureAuthMode.Default => Strings.AccessDeniedHintAzureRbac,
            _ => Strings.AccessDeniedHintAzure,
        };

    // A host that answered but is not a blob service.
    private static ConnectionDiagnosis NotABlobApi(Target target, string detail, string technical) =>
        new(ConnectionStage.Endpoint, Strings.NotBlobTitle, detail,
            string.Format(Strings.NotBlobHint, target.Host), technical);

    // Azure error messages continue with details on further lines; the diagnosis explains instead.
    private static string FirstLine(string message)
    {
        // Cuts at the first CR or LF, so "Denied\r\nRequestId:…" becomes "Denied". A single-line
        // message is returned whole.
        var cut = message.IndexOfAny(['\r', '\n']);
        return cut < 0 ? message : message[..cut];
    }

    private static ConnectionDiagnosis WrongRegion(BucketEndpoint endpoint, Target target, string? region, string technical)
    {
        // A missing region, or one equal to the configured region ignoring case (for example
        // "eu-west-1" against "EU-WEST-1"), gives no region to switch to. ExpectedRegion is set
        // only on this branch.
        if (region is not null && !string.Equals(region, endpoint.Region, StringComparison.OrdinalIgnoreCase))
            return new ConnectionDiagnosis(
                ConnectionStage.Endpoint,
                Strings.WrongRegionTitle,
                string.Format(Strings.WrongRegionDetail, region, endpoint.Region),
                string.Format(Strings.WrongRegionHint, region),
                technical)
            { ExpectedRegion = region };

        // The server did not say which region it expects.
        return new ConnectionDiagnosis(
            ConnectionStage.Endpoint,
            Strings.WrongRegionTitle,
            string.Format(Strings.RegionNotAcceptedDetail, target.Host, endpoint.Region, target.What),
            Strings.RegionNotAcceptedHint,
            technical);
    }

    /// <summary>
    /// Both the no-bucket and the with-bucket paths return the Access stage; only the wording and
    /// hint vary by provider.
    /// </summary>
    private static ConnectionDiagnosis AccessDenied(BucketEndpoint endpoint, Target target, string technical)
    {
        // The hint leads with the common cause for the provider the user actually picked.
        if (endpoint.BucketName.Length == 0)
        {
            // No bucket: listing the buckets was attempted and refused.
            var (title, detail, cause) = endpoint.Provider switch
            {
                StorageProvider.AmazonS3 => (Strings.ListBucketsDeniedTitle, Strings.ListBucketsDeniedDetail, Strings.ListBucketsDeniedHintAws),
                StorageProvider.GoogleCloudStorage => (Strings.ListBucketsDeniedTitle, Strings.ListBucketsDeniedDetail, Strings.ListBucketsDeniedHintGcs),
                StorageProvider.AzureBlobStorage => (Strings.ListBucketsDeniedTitle, Strings.ListBucketsDeniedDetail, Strings.ListContainersDeniedHintAzure),
                _ => (Strings.ListBucketsDeniedTitle, Strings.ListBucketsDeniedDetail, Strings.ListBucketsDeniedHint),
            };

            // Title and detail are the same for every provider; only the cause differs.
            return new ConnectionDiagnosis(ConnectionStage.Access, title, detail,
                cause, technical);
        }

        // For AWS the hint gets the bucket, a prefix condition (empty when there is no root
        // prefix) and the prefix itself.
        var hint = endpoint.Provider switch
        {
            StorageProvider.AmazonS3 => string.Format(Strings.AccessDeniedHintAws, endpoint.BucketName,
                endpoint.RootPrefix.Length > 0 ? string.Format(Strings.PrefixCondition, endpoint.RootPrefix) : "",
                endpoint.RootPrefix),
            StorageProvider.GoogleCloudStorage => Strings.AccessDeniedHintGcs,
            StorageProvider.AzureBlobStorage => AzureAccessHint(endpoint),
            _ => Strings.AccessDeniedHint,
        };

        // The root-prefix suggestion is appended only when no prefix is configured.
        if (endpoint.RootPrefix.Length == 0)
            hint += Strings.RootPrefixHint;

        return new ConnectionDiagnosis(
            ConnectionStage.Access,
            Strings.AccessDeniedTitle,
            string.Format(Strings.AccessDeniedDetail, target.What),
            hint,
            technical);
    }

    private static ConnectionDiagnosis Tls(BucketEndpoint endpoint, Target target, string technical)
    {
        // The classic trap: a dotted bucket name forms a multi-label host, whose certificate is wildcard
        // for one label only. Offer the other request shape automatically.
        if (target.UsesVirtualHost && endpoint.BucketName.Contains('.'))
            return new ConnectionDiagnosis(
                ConnectionStage.Endpoint,
                Strings.CertificateBucketTitle,
                string.Format(Strings.CertificateBucketDetail, target.RequestHost, target.Host),
                Strings.TurnOnPathStyleHint,
                technical)
            { TryOtherAddressing = true };

        // Switching addressing is offered only for a virtual-host request to a custom service URL;
        // the hint is chosen by the same condition.
        return new ConnectionDiagnosis(
            ConnectionStage.Endpoint,
            Strings.TlsTitle,
            string.Format(Strings.TlsDetail, target.RequestHost),
            target.UsesVirtualHost && endpoint.ServiceUrl is not null ? Strings.TlsHintVirtualHost : Strings.TlsHint,
            technical)
        { TryOtherAddressing = target.UsesVirtualHost && endpoint.ServiceUrl is not null };
    }

    private static ConnectionDiagnosis HostNotFound(BucketEndpoint endpoint, Target target, string technical)
    {
        // If the virtual-host form could not resolve, the path-style form might.
        if (target.UsesVirtualHost && endpoint.ServiceUrl is not null)
            return new ConnectionDiagnosis(
                ConnectionStage.Endpoint,
                Strings.PathStyleNeededTitle,
                string.Format(Strings.PathStyleNeededDetail, target.RequestHost),
                Strings.PathStyleNeededHint,
                technical)
            { TryOtherAddressing = true };

        // No service URL means the provider's own endpoint, so the hint can name the configured
        // region.
        return new ConnectionDiagnosis(
            ConnectionStage.Endpoint,
            Strings.HostNotFoundTitle,
            string.Format(Strings.HostNotFoundDetail, target.RequestHost),
            endpoint.ServiceUrl is null
                ? string.Format(Strings.HostNotFoundAwsHint, endpoint.Region)
                : Strings.HostNotFoundHint,
            technical);
    }

    private static ConnectionDiagnosis NotAnS3Api(Target target, string detail, string technical) =>
        new(ConnectionStage.Endpoint, Strings.NotS3Title, detail, string.Format(Strings.NotS3Hint, target.Host), technical);

    // The region comes from the body's Region element, from an AWS regional endpoint in the body, or
    // from the message.
    internal static string? ExtractRegion(AmazonServiceException service)
    {
        // Tried in order: the Region element, then a regional AWS host inside an Endpoint element,
        // then the message. The result is null if none match.
        var body = (service as AmazonS3Exception)?.ResponseBody ?? "";
        var match = RegionElement().Match(body);
        if (match.Success)
            return match.Groups[1].Value;

        var endpoint = AwsEndpointElement().Match(body);
        if (endpoint.Success)
            return endpoint.Groups[1].Value;

        // On a path-style host the right region is often nowhere in the body; AWS says it in the message.
        var hinted = ExpectingRegion().Match(service.Message ?? "");
        return hinted.Success ? hinted.Groups[1].Value : null;
    }

    // Only the ends of the key are shown back to the user.
    internal static string Mask(string accessKeyId) =>
        accessKeyId.Length > 8 ? accessKeyId[..4] + "…" + accessKeyId[^4..] : accessKeyId;

    // The exception and all its inner exceptions, outermost first.
    private static IEnumerable<Exception> Chain(Exception? error)
    {
        while (error is not null)
        {
            // An AggregateException's own Message says "One or more errors occurred." — the useful text
            // is in InnerExceptions. Unwrap those, or the diagnosis titles the wrapper itself.
            if (error is AggregateException aggregate)
            {
                // Each inner exception is flattened recursively, and the aggregate itself is never
                // yielded.
                foreach (var exception in aggregate.InnerExceptions.SelectMany(Chain))
                    yield return exception;
                // Stop here: an AggregateException's InnerException is the first of its
                // InnerExceptions, so following it as well would yield that branch twice.
                yield break;
            }

            yield return error;
            error = error.InnerException;
        }
    }

    /// <summary>
    /// One line, shaped as "code · HTTP status · message", for example "AccessDenied · HTTP 403 ·
    /// Access Denied".
    /// </summary>
    private static string Technical(IReadOnlyList<Exception> chain)
    {
        var service = chain.OfType<AmazonServiceException>().FirstOrDefault();
        // An AWS exception with neither a code nor a status never got an answer, so it falls
        // through to the innermost exception.
        if (service is not null && (service.ErrorCode is not null || service.StatusCode != 0))
            return $"{service.ErrorCode ?? Strings.NoErrorCode} · HTTP {(int)service.StatusCode} · {service.Message}";

        // Azure's message spans several lines; its first line is enough here.
        var failure = chain.OfType<RequestFailedException>().FirstOrDefault(failure => failure.Status != 0);
        if (failure is not null)
            return $"{failure.ErrorCode ?? Strings.NoErrorCode} · HTTP {failure.Status} · {FirstLine(failure.Message)}";

        // Otherwise the innermost exception, which carries the most specific message.
        var innermost = chain[^1];
        // chain[^1] is the innermost exception, since the chain runs outermost first.
        return $"{innermost.GetType().Name}: {innermost.Message}";
    }

    // Regexes avoid pulling in SDK model classes purely to deserialise an error body.
    [GeneratedRegex("<Region>([^<]+)</Region>")]
    private static partial Regex RegionElement();

    /// <summary>
    /// Captures the region from an s3.&lt;region&gt; or s3-&lt;region&gt; amazonaws host. For
    /// example, "&lt;Endpoint&gt;b.s3.eu-west-1.amazonaws.com&lt;/Endpoint&gt;" gives "eu-west-1".
    /// The \b stops a match inside a longer label such as "mys3".
    /// </summary>
    [GeneratedRegex(@"<Endpoint>[^<]*\bs3[.-]([a-z]{2}(?:-[a-z]+)+-\d+)\.amazonaws\.com[^<]*</Endpoint>")]
    private static partial Regex AwsEndpointElement();

    /// <summary>
    /// For example, a message ending "expecting 'eu-west-1'" gives "eu-west-1".
    /// </summary>
    [GeneratedRegex("expecting '([^']+)'")]
    private static partial Regex ExpectingRegion();

    private readonly struct Target(BucketEndpoint endpoint)
    {
        /// <summary>
        /// True only when EffectivePathStyle is exactly false.
        /// </summary>
        public bool UsesVirtualHost { get; } = endpoint.EffectivePathStyle == false;

        // The bare host name.
        public string Host { get; } = ServiceUri(endpoint)?.Host ?? endpoint.EffectiveHost;

        // What the user configured, port included — the remedy points at exactly this string.
        public string HostAndPort { get; } = ServiceUri(endpoint)?.GetComponents(
            UriComponents.HostAndPort, UriFormat.Unescaped) ?? endpoint.EffectiveHost;

        /// <summary>
        /// For example, with bucket "photos": no service URL and virtual-host gives
        /// "photos.&lt;host&gt;"; with a service URL it is always "&lt;host&gt;/photos", whatever
        /// the path style.
        /// </summary>
        public string RequestHost { get; } = endpoint.ServiceUrl is null
            ? endpoint.EffectivePathStyle == false
                ? $"{endpoint.BucketName}.{endpoint.EffectiveHost}"
                : endpoint.EffectiveHost
            : $"{ServiceUri(endpoint)?.Host ?? endpoint.EffectiveHost}/{endpoint.BucketName}";

        // What the hint says the user configured, rather than "S3 endpoint".
        public string What { get; } = endpoint.Provider == StorageProvider.AzureBlobStorage
            ? endpoint.BucketName.Length == 0
                ? Strings.TargetAzureAccount
                : string.Format(Strings.TargetAzureContainer, endpoint.BucketName)
            : endpoint.ServiceUrl is null ? Strings.TargetS3Provider : Strings.TargetS3Endpoint;

        private static Uri? ServiceUri(BucketEndpoint endpoint)
            => Uri.TryCreate(endpoint.ServiceUrl, UriKind.Absolute, out var uri) ? uri : null;
    }
}
