/*
 * Checks a stored bucket connection by running one real probe against an S3-compatible store or
 * Azure Blob Storage, and turns the outcome into a report of three or four steps. TestAsync first
 * fills in the Azure service URL and probes once. On success it builds the report from the
 * ProbeResult. On failure it has ConnectionErrorClassifier place the error at a ConnectionStage,
 * then probes up to two alternative endpoints, a different region and then the other addressing
 * style. It reports the first alternative that passes, gets to a later stage, or fails differently
 * at the same stage. Failure relies on StepTitles returning exactly one title per ConnectionStage,
 * in enum order.
 */
using System.Linq;
using System.Net.Http;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Modules.FileSystem.Infrastructure.Storage;

/// <summary>
/// Prüft Zugangsdaten und Verbindung gegen echte S3-kompatible Speicher: erreichbar, ein Objekt
/// lesbar, und — falls das Prüfkommando scheitert — ob eine Alternative zum Ziel führt.
/// </summary>
/// <remarks>
/// <para>
/// Amazon S3 und Azure Blob Storage werden getrennt geprüft: Azure adressiert einen Container
/// (entspricht S3-Bucket) und kennt keine Region.
/// </para>
/// <para>
/// Der Liste-Aufruf allein sagt zu wenig: Rollen mit <c>s3:ListBucket</c> dürfen die Struktur
/// sehen, aber kein Objekt holen. Darum wird ein Objekt abgefragt. Meldet der Speicher 403,
/// bekommt der Nutzer "erreichbar, aber Lesen verweigert" statt eines irreführenden "Funktioniert".
/// </para>
/// </remarks>
internal sealed class S3ConnectionTester : IConnectionTester
{
    /// <summary>
    /// Passed to the client factories for every probe client, including the us-east-1 client used
    /// to look up a bucket's region, so one unreachable host stalls a test for about ten seconds
    /// per round trip.
    /// </summary>
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Performs one real round trip and returns what it found, or throws. The internal constructor
    /// accepts any delegate, which lets TestAsync's fallback logic run without a network.
    /// </summary>
    private readonly Func<BucketEndpoint, CancellationToken, Task<ProbeResult>> _probe;

    /// <summary>
    /// The public constructor wires in ProbeAsync, which dispatches to the Azure or S3 probe.
    /// </summary>
    public S3ConnectionTester()
        : this(ProbeAsync)
    {
    }

    internal S3ConnectionTester(Func<BucketEndpoint, CancellationToken, Task<ProbeResult>> probe)
    {
        _probe = probe;
    }

    public async Task<ConnectionTestReport> TestAsync(ConnectionTestRequest request, CancellationToken cancellationToken)
    {
        // The resolved endpoint is used for the first probe and for the step titles of the report.
        // Alternatives are derived from request.Endpoint instead.
        var endpoint = WithAzureServiceUrl(request.Endpoint);
        var (result, error) = await TryProbeAsync(endpoint, cancellationToken);
        if (result is not null)
        {
            return Success(endpoint, result);
        }

        // A null result here means TryProbeAsync caught an exception, as long as the delegate
        // never returns null itself.
        var diagnosis = ConnectionErrorClassifier.Diagnose(error!, endpoint);

        // Alternatives yields lazily, so a candidate is built only if the one before it gave no
        // decisive answer. Each candidate costs one further probe.
        foreach (var (candidate, fix) in Alternatives(request, diagnosis))
        {
            var (alternative, alternativeError) = await TryProbeAsync(candidate, cancellationToken);
            if (alternative is not null)
            {
                // The candidate passed. The report stays a failure for the configured endpoint but
                // carries the fix, and its detail states that the fix makes the test pass.
                return Failure(
                    endpoint, diagnosis, fix,
                    string.Format(Resources.Strings.FixPasses, diagnosis.Detail));
            }

            var alternativeDiagnosis = ConnectionErrorClassifier.Diagnose(alternativeError!, candidate);
            // The candidate failed at a later stage. For example, the original fails at sign-in
            // and the candidate only at listing. The report switches to the candidate's diagnosis
            // and mentions both errors.
            if (alternativeDiagnosis.Stage > diagnosis.Stage)
            {
                return Failure(
                    candidate, alternativeDiagnosis, fix,
                    string.Format(Resources.Strings.FixGetsFurther, diagnosis.Title, diagnosis.Detail, alternativeDiagnosis.Detail));
            }

            // Same stage but a different error title. The candidate's diagnosis is shown first,
            // followed by the original title and detail in parentheses.
            if (alternativeDiagnosis.Stage == diagnosis.Stage && alternativeDiagnosis.Title != diagnosis.Title)
            {
                return Failure(candidate, alternativeDiagnosis, fix,
                    $"{alternativeDiagnosis.Detail} ({diagnosis.Title}: {diagnosis.Detail})");
            }
        }

        // No candidate existed or none changed the picture, so no fix is offered.
        return Failure(endpoint, diagnosis, null, diagnosis.Detail);
    }

    /// <summary>
    /// Turns a thrown exception into a tuple. If cancellation was requested, the exception is not
    /// caught and propagates, so a cancelled test is never reported as a connection error.
    /// </summary>
    private async Task<(ProbeResult? Result, Exception? Error)> TryProbeAsync(BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            return (await _probe(endpoint, cancellationToken), null);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            return (null, ex);
        }
    }

    private static IEnumerable<(BucketEndpoint Endpoint, ConnectionFix Fix)> Alternatives(
        ConnectionTestRequest request, ConnectionDiagnosis diagnosis)
    {
        var endpoint = request.Endpoint;

        // Only a region reported by the diagnosis that differs ignoring case produces a candidate.
        // For example, "EU-WEST-1" against a configured "eu-west-1" yields none.
        var region = diagnosis.ExpectedRegion;
        if (region is not null && !string.Equals(region, endpoint.Region, StringComparison.OrdinalIgnoreCase))
        {
            string serviceUrl;
            try
            {
                // When the request cannot build a URL for the new region and throws
                // InvalidOperationException, the current service URL is kept and only the region
                // changes.
                serviceUrl = request.ResolveServiceUrl(region);
            }
            catch (InvalidOperationException)
            {
                serviceUrl = endpoint.ServiceUrl;
            }

            yield return (
                endpoint with { Region = region, ServiceUrl = serviceUrl },
                new ConnectionFix(string.Format(Resources.Strings.UseRegionFix, region), region));
        }

        // Flips ForcePathStyle. The fix carries the new value, so applying it sets the flag to
        // exactly what was just probed.
        if (diagnosis.TryOtherAddressing)
        {
            var pathStyle = !endpoint.ForcePathStyle;
            yield return (
                endpoint with { ForcePathStyle = pathStyle },
                new ConnectionFix(pathStyle ? Resources.Strings.TurnOnPathStyleFix : Resources.Strings.TurnOffPathStyleFix, null, pathStyle));
        }
    }

    private static ConnectionTestReport Success(BucketEndpoint endpoint, ProbeResult result)
    {
        // Every step starts as Passed, because a successful probe got through reaching, signing in
        // and listing.
        var steps = StepTitles(endpoint)
            .Select(title => new ConnectionTestStep(title, ConnectionTestStatus.Passed))
            .ToList();

        // An empty bucket name means a service-level test that lists buckets or containers instead
        // of objects.
        var isService = endpoint.BucketName.Length == 0;
        string headline;
        string? hint = null;

        if (isService)
        {
            // A null BucketCount is treated as 0 and gives NoBucketsVisible. For example, count 3
            // picks a plural form through Plural.Format, and that headline also becomes the detail
            // of the last (listing) step.
            var count = result.BucketCount ?? 0;
            headline = count == 0
                ? Resources.Strings.NoBucketsVisible
                : Plural.Format(count, Resources.Strings.BucketsVisible_One, Resources.Strings.BucketsVisible_Few, Resources.Strings.BucketsVisible_Many);
            steps[steps.Count - 1] = steps[steps.Count - 1] with { Detail = headline };
        }
        else
        {
            // For example, bucket "data" with prefix "in/" is shown as 'data/in/'.
            var target = endpoint.RootPrefix.Length == 0
                ? $"'{endpoint.BucketName}'"
                : $"'{endpoint.BucketName}/{endpoint.RootPrefix}'";

            headline = string.Format(result.HasObjects
                ? Resources.Strings.CanBeListed
                : Resources.Strings.CanBeListedEmpty, target);

            // In bucket mode a fourth step for reading an object is appended. Its status comes
            // from the probe's read check.
            switch (result.Read)
            {
                case ReadCheck.Allowed:
                    steps.Add(new ConnectionTestStep(Resources.Strings.StepReadObject, ConnectionTestStatus.Passed));
                    break;
                case ReadCheck.Denied:
                    steps.Add(new ConnectionTestStep(Resources.Strings.StepReadObject, ConnectionTestStatus.Warning, Resources.Strings.ReadDenied));
                    // The hint is chosen by provider. The AWS text is formatted with the bucket
                    // name and root prefix.
                    hint = endpoint.Provider switch
                    {
                        StorageProvider.AmazonS3 => string.Format(Resources.Strings.ReadDeniedHintAws, endpoint.BucketName, endpoint.RootPrefix),
                        StorageProvider.AzureBlobStorage => Resources.Strings.ReadDeniedHintAzure,
                        _ => Resources.Strings.ReadDeniedHint,
                    };
                    break;
                // Covers NotChecked. The detail tells apart an empty listing, with nothing to
                // read, from a read attempt that failed for reasons other than 403.
                default:
                    steps.Add(new ConnectionTestStep(Resources.Strings.StepReadObject, ConnectionTestStatus.Skipped,
                        result.HasObjects ? Resources.Strings.NotChecked : Resources.Strings.NothingToRead));
                    break;
            }
        }

        // A hierarchical namespace adds a warning step. "??=" keeps a read-denied hint, which has
        // priority over the namespace hint.
        if (result.IsHierarchicalNamespace)
        {
            steps.Add(new ConnectionTestStep(Resources.Strings.StepHierarchicalNamespace, ConnectionTestStatus.Warning,
                Resources.Strings.HierarchicalNamespaceDetail));
            hint ??= Resources.Strings.HierarchicalNamespaceHint;
        }

        // A denied read still counts as success (true) but gets its own headline instead of the
        // "works" headline.
        return new ConnectionTestReport(true,
            result.Read == ReadCheck.Denied ? Resources.Strings.HeadlineReadDenied : Resources.Strings.HeadlineWorks,
            headline, hint, steps);
    }

    private static ConnectionTestReport Failure(
        BucketEndpoint endpoint, ConnectionDiagnosis diagnosis, ConnectionFix? fix, string detail)
    {
        // Each step index is cast to ConnectionStage. For example, with diagnosis.Stage at index
        // 1, reaching is Passed, sign-in is Failed with the diagnosis title, and listing is
        // Skipped as not checked.
        var steps = StepTitles(endpoint).Select((title, index) =>
        {
            var stage = (ConnectionStage)index;
            if (stage < diagnosis.Stage)
            {
                return new ConnectionTestStep(title, ConnectionTestStatus.Passed);
            }

            return stage == diagnosis.Stage
                ? new ConnectionTestStep(title, ConnectionTestStatus.Failed, diagnosis.Title)
                : new ConnectionTestStep(title, ConnectionTestStatus.Skipped, Resources.Strings.NotChecked);
        }).ToList();

        return new ConnectionTestReport(false, diagnosis.Title, detail, diagnosis.Hint, steps, fix, diagnosis.Technical);
    }

    /// <summary>
    /// Titel der Prüfschritte: Endpunkt erreichen, anmelden, auflisten.
    /// </summary>
    private static string[] StepTitles(BucketEndpoint endpoint)
    {
        var subject = (endpoint.ServiceUrl is not null && Uri.TryCreate(endpoint.ServiceUrl, UriKind.Absolute, out var uri)
            ? uri.Authority
            : endpoint.IsAzure
                ? "Azure Blob Storage"
                : $"AWS {endpoint.Region}");

        if (endpoint.IsAzure)
        {
            // Missing Azure settings and any unlisted auth mode both fall through to the
            // account-key title.
            var signIn = endpoint.Azure?.AuthMode switch
            {
                AzureAuthMode.SasToken => Resources.Strings.StepSignInSas,
                AzureAuthMode.ConnectionString => Resources.Strings.StepSignInConnectionString,
                AzureAuthMode.Default => Resources.Strings.StepSignInAzureDefault,
                _ => Resources.Strings.StepSignInAccountKey,
            };

            return new[]
            {
                string.Format(Resources.Strings.StepReach, subject),
                signIn,
                endpoint.BucketName.Length == 0
                    ? Resources.Strings.StepListContainers
                    : endpoint.RootPrefix.Length == 0
                        ? string.Format(Resources.Strings.StepList, $"'{endpoint.BucketName}'")
                        : string.Format(Resources.Strings.StepList, $"'{endpoint.BucketName}/{endpoint.RootPrefix}'"),
            };
        }

        // Without an access key ID the default sign-in title is used. Otherwise the key ID appears
        // only in masked form.
        return new[]
        {
            string.Format(Resources.Strings.StepReach, subject),
            endpoint.AccessKeyId is null ? Resources.Strings.StepSignInDefault : string.Format(Resources.Strings.StepSignInWithKey, ConnectionErrorClassifier.Mask(endpoint.AccessKeyId)),
            endpoint.BucketName.Length == 0
                ? Resources.Strings.StepListBuckets
                : endpoint.RootPrefix.Length == 0
                    ? string.Format(Resources.Strings.StepList, $"'{endpoint.BucketName}'")
                    : string.Format(Resources.Strings.StepList, $"'{endpoint.BucketName}/{endpoint.RootPrefix}'"),
        };
    }

    /// <summary>
    /// Only an Azure endpoint without a service URL is changed. A client is built without a timeout
    /// just to read its URI, with any trailing slash removed. If building the client fails with a
    /// format, argument or invalid-operation error, the endpoint is returned unchanged.
    /// </summary>
    private static BucketEndpoint WithAzureServiceUrl(BucketEndpoint endpoint)
    {
        if (!endpoint.IsAzure || endpoint.ServiceUrl is not null)
        {
            return endpoint;
        }

        try
        {
            var service = AzureBlobStorageClientFactory.CreateService(endpoint, null);
            return endpoint with { ServiceUrl = service.Uri.ToString().TrimEnd('/') };
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException or InvalidOperationException)
        {
            return endpoint;
        }
    }

    /// <summary>
    /// The default probe chooses Azure or S3 by the endpoint's IsAzure flag.
    /// </summary>
    private static Task<ProbeResult> ProbeAsync(BucketEndpoint endpoint, CancellationToken cancellationToken)
        => endpoint.IsAzure ? ProbeAzureAsync(endpoint, cancellationToken) : ProbeS3Async(endpoint, cancellationToken);

    private static async Task<ProbeResult> ProbeAzureAsync(BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        var service = AzureBlobStorageClientFactory.CreateService(endpoint, ProbeTimeout);

        // Service mode walks every page of the container listing, so the count covers all visible
        // containers.
        if (endpoint.BucketName.Length == 0)
        {
            var count = 0;
            await foreach (var _ in service.GetBlobContainersAsync(cancellationToken: cancellationToken))
            {
                count++;
            }

            // The hierarchical-namespace check asks for account information through a placeholder
            // blob client named "probe". The request concerns the account, so that blob does not
            // need to exist.
            return new ProbeResult(count, false, ReadCheck.NotChecked)
            {
                IsHierarchicalNamespace = await IsHierarchicalAsync(service.GetBlobContainerClient("probe").GetBlobClient("probe")),
            };
        }

        var container = service.GetBlobContainerClient(endpoint.BucketName);
        string? firstKey = null;
        // An empty root prefix is passed as null. A page size hint of 1 and the break after the
        // first page fetch at most one page, and only its first blob name is kept.
        await foreach (var page in container.GetBlobsAsync(
            Azure.Storage.Blobs.Models.BlobTraits.None,
            Azure.Storage.Blobs.Models.BlobStates.None,
            prefix: endpoint.RootPrefix.Length == 0 ? null : endpoint.RootPrefix,
            cancellationToken: cancellationToken).AsPages(pageSizeHint: 1))
        {
            firstKey = page.Values.FirstOrDefault()?.Name;
            break;
        }

        // The namespace check runs before the empty-container return, so an empty container still
        // reports it.
        var hierarchical = await IsHierarchicalAsync(container.GetBlobClient("probe"));

        // Nothing was listed, so there is no object whose read permission could be checked.
        if (firstKey is null)
        {
            return new ProbeResult(null, false, ReadCheck.NotChecked) { IsHierarchicalNamespace = hierarchical };
        }

        try
        {
            // Reading the blob's properties is the read check. A 403 becomes Denied, and any other
            // storage error becomes NotChecked instead of failing the whole probe.
            await container.GetBlobClient(firstKey).GetPropertiesAsync(cancellationToken: cancellationToken);
            return new ProbeResult(null, true, ReadCheck.Allowed) { IsHierarchicalNamespace = hierarchical };
        }
        catch (RequestFailedException ex) when (ex.Status == 403)
        {
            return new ProbeResult(null, true, ReadCheck.Denied) { IsHierarchicalNamespace = hierarchical };
        }
        catch (RequestFailedException)
        {
            return new ProbeResult(null, true, ReadCheck.NotChecked) { IsHierarchicalNamespace = hierarchical };
        }
    }

    /// <summary>
    /// Fragt ab, ob das Speicherkonto einen hierarchischen Namespace nutzt; scheitert die
    /// Abfrage, gilt er als nicht aktiv.
    /// </summary>
    private static async Task<bool> IsHierarchicalAsync(BlobClient blob)
    {
        // Only RequestFailedException is caught here. Any other exception reaches TryProbeAsync
        // and fails the probe.
        try
        {
            return (await blob.GetAccountInfoAsync()).Value.IsHierarchicalNamespaceEnabled;
        }
        catch (RequestFailedException)
        {
            return false;
        }
    }

    private static async Task<ProbeResult> ProbeS3Async(BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        // The client is disposed when the method returns. The factory's out value is discarded.
        using var s3 = S3ObjectStorageClientFactory.CreateS3(endpoint, out _, ProbeTimeout);

        if (endpoint.BucketName.Length == 0)
        {
            // Service mode lists all buckets the credentials can see.
            var buckets = await s3.ListBucketsAsync(new ListBucketsRequest(), cancellationToken);

            // Ein leeres Ergebnis ohne <c>Owner</c> und ohne Anfrage-ID stammt nicht von einem
            // S3-Server; mit diesen Signalen ist es ein echtes leeres Konto.
            if ((buckets.Buckets is not { Count: > 0 }) && buckets.Owner is null && IsMissingRequestId(buckets))
            {
                throw new NotAnS3ResponseException();
            }

            // A null bucket list counts as zero.
            return new ProbeResult(buckets.Buckets?.Count ?? 0, false, ReadCheck.NotChecked);
        }

        ListObjectsV2Response listing;
        try
        {
            // One key is enough to prove listing works and to pick an object for the read check.
            listing = await s3.ListObjectsV2Async(new ListObjectsV2Request
            {
                BucketName = endpoint.BucketName,
                Prefix = endpoint.RootPrefix,
                MaxKeys = 1,
            }, cancellationToken);
        }
        catch (AmazonS3Exception ex) when (IsRegionRedirect(ex) && string.IsNullOrEmpty(ConnectionErrorClassifier.ExtractRegion(ex)))
        {
            // Meldet AWS die richtige Region nicht mit, lässt sie sich direkt erfragen.
            var inTheRightPlace = await TryGetBucketRegionAsync(s3, endpoint, cancellationToken);
            // If a region was found, the thrown BucketInOtherRegionException carries that region
            // and the original exception. Otherwise the original exception is rethrown with
            // `throw;`, which keeps its stack trace.
            if (inTheRightPlace is not null)
            {
                throw new BucketInOtherRegionException(inTheRightPlace, ex);
            }

            throw;
        }

        // Ohne Bucket-Namen und ohne Anfrage-ID in der Antwort spricht der Server kein S3.
        if (string.IsNullOrEmpty(listing.Name) && IsMissingRequestId(listing))
        {
            throw new NotAnS3ResponseException();
        }

        // The first listed key, or null when the listing under the prefix is empty.
        var firstKey = listing.S3Objects?.FirstOrDefault()?.Key;

        if (firstKey is null)
        {
            return new ProbeResult(null, false, ReadCheck.NotChecked);
        }

        try
        {
            // A metadata request on the first key decides the read check. Forbidden becomes
            // Denied, and any other S3 error becomes NotChecked.
            await s3.GetObjectMetadataAsync(endpoint.BucketName, firstKey, cancellationToken);
            return new ProbeResult(null, true, ReadCheck.Allowed);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
        {
            return new ProbeResult(null, true, ReadCheck.Denied);
        }
        catch (AmazonS3Exception)
        {
            return new ProbeResult(null, true, ReadCheck.NotChecked);
        }
    }

    /// <summary>
    /// Missing response metadata and an empty request ID both count as missing.
    /// </summary>
    private static bool IsMissingRequestId(AmazonWebServiceResponse response)
        => string.IsNullOrEmpty(response.ResponseMetadata?.RequestId);

    /// <summary>
    /// A redirect is recognised either by HTTP 301 or by one of two S3 error codes.
    /// </summary>
    private static bool IsRegionRedirect(AmazonS3Exception ex)
        => ex.StatusCode == System.Net.HttpStatusCode.Moved
            || ex.ErrorCode is "PermanentRedirect" or "AuthorizationHeaderMalformed";

    /// <summary>
    /// Ermittelt die Region eines Buckets: zuerst über <c>HeadBucket</c>, sonst bei AWS über
    /// <c>GetBucketLocation</c> gegen <c>us-east-1</c>.
    /// </summary>
    private static async Task<string?> TryGetBucketRegionAsync(IAmazonS3 s3, BucketEndpoint endpoint, CancellationToken cancellationToken)
    {
        try
        {
            // A successful HeadBucket may report the bucket's region. An S3 error here is ignored,
            // and the lookup falls back to GetBucketLocation.
            var head = await s3.HeadBucketAsync(new HeadBucketRequest { BucketName = endpoint.BucketName }, cancellationToken);
            if (!string.IsNullOrEmpty(head.BucketRegion))
            {
                return head.BucketRegion;
            }
        }
        catch (AmazonS3Exception)
        {
        }

        // Bei eigenen Endpunkten gibt es kein `us-east-1` als Rückweg.
        if (endpoint.ServiceUrl is not null)
        {
            return null;
        }

        try
        {
            // A separate client pinned to us-east-1 asks for the bucket's location. It is disposed
            // after the call.
            using var home = S3ObjectStorageClientFactory.CreateS3(endpoint with { Region = "us-east-1" }, out _, ProbeTimeout);
            var location = await home.GetBucketLocationAsync(new GetBucketLocationRequest { BucketName = endpoint.BucketName }, cancellationToken);
            // An empty or null location means us-east-1, and the legacy value "EU" means
            // eu-west-1. Any other value is returned unchanged.
            return location.Location?.Value switch
            {
                null or "" => "us-east-1",
                "EU" => "eu-west-1",
                _ => location.Location!.Value,
            };
        }
        catch (AmazonS3Exception)
        {
            // A failed lookup returns null, which makes the caller rethrow the original redirect
            // error.
            return null;
        }
    }
}
