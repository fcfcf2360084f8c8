/*
 * Runs a loopback-only HTTP service that drives the lifecycle of a tape-library filesystem and
 * exposes its reports and job controls. ListenAsync resets the library, then runs an accept loop
 * that hands each request to its own task. handleRequestAsync dispatches on the path to helpers
 * that return a payload plus a status or content type, and it writes the reply itself. The shared
 * State property is the hinge: loadAsync and unloadAsync move it from background tasks, and most
 * job routes refuse work unless it reads Loaded. DisposeAsync tears down the mount, cache,
 * filesystem and library in a fixed order.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using NLog;
using XoperoServerSDK.DataObjects.Tape;
using ZalreLor.Copies;
using ZalreLor.Diagnostics;
using ZalreLor.Library;
using ZalreLor.Logging;
using ZalreLor.Scheduling;
using ZalreLor.Setup;
using Tmds.Fuse;

namespace ZalreLor;

/// <summary>
/// Owns one FilesystemProvider built from the library controller and publishes its state over HTTP;
/// disposing it tears down whatever a load left mounted.
/// </summary>
public class RemoteControl : IAsyncDisposable, IDisposable
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Bound to the IPv4 loopback address, so only processes on this host reach the routes;
    /// HttpListener requires the trailing slash on a prefix.
    /// </summary>
    private const string ListenEndpoint = "http://127.0.0.1:8080/";
    /// <summary>
    /// True from the moment ListenAsync claims the service until the listener ends or fails; read
    /// and written only inside lock (this), so a second concurrent ListenAsync call is rejected.
    /// </summary>
    private bool _isListening;
    /// <summary>
    /// May be null; the constructor then builds no filesystem and ListenAsync reports Faulted.
    /// </summary>
    private readonly ITapeLibraryController _mtx;
    private readonly FilesystemProvider _filesystem;
    /// <summary>
    /// Lifecycle state reported by /status and checked by most routes. It is written by ListenAsync
    /// and by the background tasks of loadAsync and unloadAsync, and read by request handlers
    /// running on other threads.
    /// </summary>
    private ETapeFilesystemState State { get; set; }
    private readonly DirectoryInfo _mountPoint;
    /// <summary>
    /// FUSE mount handle; non-null only after a load succeeded and until an unload or DisposeAsync
    /// clears it.
    /// </summary>
    private IFuseMount? _fuse;

    /// <summary>
    /// Only the directories are checked for null. mtx may be null, in which case _filesystem stays
    /// null and every route answers with its not-configured variant. Performance settings fall back
    /// to PerformanceSettings.Default and are applied before anything can load the library.
    /// </summary>
    public RemoteControl(
        ITapeLibraryController mtx,
        DirectoryInfo mountPoint,
        DirectoryInfo persistentDirectory,
        DirectoryInfo temporaryDirectory,
        PerformanceSettings? performance = null)
    {
        ArgumentNullException.ThrowIfNull(mountPoint);
        ArgumentNullException.ThrowIfNull(persistentDirectory);
        ArgumentNullException.ThrowIfNull(temporaryDirectory);

        _mtx = mtx;
        _mountPoint = mountPoint;
        if (mtx != null) {
            _filesystem = new FilesystemProvider(mtx, persistentDirectory, temporaryDirectory);
            _filesystem.ApplyPerformanceSettings(performance ?? PerformanceSettings.Default);
        }
    }

    /// <summary>
    /// Claims the single-listener slot, resets the library, then serves requests until the listener
    /// ends. It never rethrows: every failure is logged and clears _isListening, so the method can
    /// be called again.
    /// </summary>
    public async Task ListenAsync(CancellationToken cancellationToken = default)
    {
        try {
            lock (this) {
                if (_isListening) {
                    throw new InvalidOperationException("Already listening");
                }

                _isListening = true;
            }

            if (_mtx != null) {
                // Unloaded is set only once the reset has succeeded; until then State holds the
                // enum's default value.
                State = default;
                try {
                    // Any exception other than DriveMappingException escapes to the outer catch,
                    // so in that case the HTTP listener is never started.
                    await _mtx.ResetAsync(cancellationToken);
                    State = ETapeFilesystemState.Unloaded;
                } catch (DriveMappingException fatal) {
                    // Keep the HTTP listener alive so the state shows the error.
                    _log.Fatal(fatal, "Drive mapping does not match the library — fix 'changers' in the configuration and restart the service");
                    State = ETapeFilesystemState.Faulted;
                }
            } else {
                // Without a library controller there is nothing to load, so the service listens in
                // Faulted; loadAsync refuses every call because it only accepts Unloaded.
                State = ETapeFilesystemState.Faulted;
            }

            // Returns only when the accept loop ends, through cancellation, a /stop request or a
            // listener failure.
            await listenAsync(cancellationToken);

            lock (this) {
                _isListening = false;
            }
        } catch (Exception ex) {
            _log.Error(ex, "ListenAsync failed");
            lock (this) {
                _isListening = false;
            }
        }
    }

    /// <summary>
    /// Runs the accept loop. Each accepted context goes to its own thread-pool task, so a slow
    /// handler, such as a POST to /verify awaiting a full tape check, never delays the next accept;
    /// handlers therefore run concurrently against the same State and filesystem.
    /// </summary>
    private async Task listenAsync(CancellationToken cancellationToken)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(ListenEndpoint);
        try {
            listener.Start();

            // Cancellation stops the listener, which makes the pending GetContextAsync throw; the
            // registration is disposed when this method leaves, unregistering the callback.
            await using CancellationTokenRegistration registration = cancellationToken.Register(() => {
                try {
                    listener.Stop();
                } catch (ObjectDisposedException) {
                    // The listener was disposed while this callback was still queued.
                }
            });

            while (true) {
                HttpListenerContext context;
                try {
                    context = await listener.GetContextAsync();
                } catch (HttpListenerException) when (cancellationToken.IsCancellationRequested) {
                    // A listener exception counts as a normal shutdown only after cancellation was
                    // requested; any other exception ends the loop through the outer catch and is
                    // logged as a failure.
                    break;
                }

                // The task is neither awaited nor observed; the handler writes and closes its own
                // response while the loop goes straight back to accepting.
                _ = Task.Run(() => handleRequestAsync(listener, context, cancellationToken));
            }
        } catch (Exception ex) {
            _log.Error(ex, "Tape library HTTP listener failed");
        } finally {
            // Close runs on every exit path; a failure here is only logged, so it cannot replace
            // the outcome of the loop.
            try {
                listener.Close();
            } catch (ObjectDisposedException) {
                // The listener was already disposed after cancellation.
            } catch (Exception ex) {
                _log.Warn(ex, "Failed to close the tape library HTTP listener");
            }
        }
    }

    /// <summary>
    /// Dispatches one request by path and always finishes by writing the payload with an explicit
    /// length and closing the response. Handlers set status and content type as they go. Anything
    /// they throw, including the state checks in loadAsync and unloadAsync, becomes a 500 whose
    /// body is the exception message; an unset status stays at 200.
    /// </summary>
    private async Task handleRequestAsync(HttpListener listener, HttpListenerContext context, CancellationToken cancellationToken)
    {
        var request = context.Request;
        var response = context.Response;

        // Set only by /stop; the listener is stopped after the reply is sent, so the caller still
        // receives its empty 200.
        bool stop = false;
        byte[] payload = Array.Empty<byte>();

        try {
            // AbsolutePath excludes the query string, so /copies?creator=x still matches the
            // /copies case; parameters are read later from request.QueryString.
            string path = request.Url?.AbsolutePath ?? request.RawUrl ?? "";
            switch (path) {
                case "/unload":
                    payload = await unloadAsync(cancellationToken);
                    break;

                case "/load":
                    payload = await loadAsync(cancellationToken);
                    break;

                case "/status":
                    // Plain enum name such as Loaded or Faulted, with no content type set.
                    payload = Encoding.UTF8.GetBytes(State.ToString());
                    break;

                case "/logs":
                    // Copies the ring buffer log target's current entries and joins them with the
                    // host's newline, one entry per line.
                    IReadOnlyList<string> recent = RingBufferTarget.Snapshot();
                    payload = Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, recent));
                    response.ContentType = "text/plain; charset=utf-8";
                    break;

                // All five copy routes share one handler that inspects the path again and returns
                // its own status code, such as 409 while the library is not loaded.
                case "/copies":
                case "/copies/backfill":
                case "/copies/backfill/cancel":
                case "/copies/repair-headers":
                case "/copies/plan":
                    (byte[] responseBytes, HttpStatusCode statusCode) = copiesResponse(path, request);
                    payload = responseBytes;
                    response.StatusCode = (int)statusCode;
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                case "/reclamation":
                case "/reclamation/start":
                case "/reclamation/abort":
                case "/reclamation/cancel":
                case "/reclamation/format":
                    (byte[] reclamationBytes, HttpStatusCode reclamationStatus) = reclamationResponse(path, request);
                    payload = reclamationBytes;
                    response.StatusCode = (int)reclamationStatus;
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                // The only awaited helper: a POST to /verify runs the tape check inside this
                // request, so the client waits for the report.
                case "/verify":
                case "/scrub/start":
                case "/scrub":
                case "/scrub/cancel":
                    (byte[] integrityBytes, HttpStatusCode integrityStatus) = await integrityResponseAsync(path, request, cancellationToken);
                    payload = integrityBytes;
                    response.StatusCode = (int)integrityStatus;
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                case "/tapes":
                    (byte[] tapesBytes, HttpStatusCode tapesStatus) = tapesResponse();
                    payload = tapesBytes;
                    response.StatusCode = (int)tapesStatus;
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                // Answers even when no library is configured, with an empty JSON object.
                case "/scheduler":
                    (byte[] schedulerBytes, string schedulerContentType) = schedulerResponse();
                    payload = schedulerBytes;
                    response.ContentType = schedulerContentType;
                    break;

                case "/performance":
                    payload = performanceResponse();
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                case "/metrics":
                    (byte[] metricBytes, string metricContentType) = metricsResponse();
                    payload = metricBytes;
                    response.ContentType = metricContentType;
                    break;

                case "/startup":
                    payload = startupResponse();
                    response.ContentType = "application/json; charset=utf-8";
                    break;

                case "/health":
                    (byte[] healthBytes, string healthContentType) = healthResponse();
                    payload = healthBytes;
                    response.ContentType = healthContentType;
                    break;

                case "/cache/list": {
                    (byte[] cacheBytes, string cacheContentType) = listCacheResponse();
                    payload = cacheBytes;
                    response.ContentType = cacheContentType;
                    break;
                }

                // Flushing removes cache entries, so any method other than POST gets a 405 with a
                // plain-text body before the label is read; an absent label flushes every cached
                // tape.
                case "/cache/flush":
                {
                    if (request.HttpMethod != "POST") {
                        response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
                        payload = Encoding.UTF8.GetBytes("POST required");
                        break;
                    }
                    string? flushLabel = request.QueryString["label"];
                    (byte[] flushBytes, HttpStatusCode flushStatus, string flushContentType) = flushCacheResponse(flushLabel);
                    payload = flushBytes;
                    response.StatusCode = (int)flushStatus;
                    response.ContentType = flushContentType;
                    break;
                }

                case "/stop":
                    payload = Array.Empty<byte>();
                    stop = true;
                    break;

                // Unknown paths get a 404 with an empty body.
                default:
                    response.StatusCode = (int)HttpStatusCode.NotFound;
                    break;
            }
        } catch (Exception ex) {
            payload = Encoding.UTF8.GetBytes(ex.Message);
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }

        // ContentLength64 must be set before the first write to the output stream; giving the
        // exact payload length lets the client read the body without chunked encoding.
        response.ContentEncoding = Encoding.UTF8;
        response.ContentLength64 = payload.Length;
        await response.OutputStream.WriteAsync(payload, cancellationToken);
        response.Close();

        if (stop) {
            listener.Stop();
        }
    }

    /// <summary>
    /// Serves the copy catalog and its jobs. Both guards apply to every /copies route, so restore
    /// plans, header repair and backfill all answer 409 unless a library is configured and loaded.
    /// After that the path selects plan, header repair, backfill start or cancel, and otherwise the
    /// filtered catalog listing.
    /// </summary>
    private (byte[] Bytes, HttpStatusCode Status) copiesResponse(string route, HttpListenerRequest request)
    {
        static byte[] json(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

        if (_filesystem == null) {
            return (json(new { error = "tape library not configured" }), HttpStatusCode.Conflict);
        }
        // The copy catalog lives on tape, so its state is only meaningful while the library is
        // loaded; answering while unloaded would report a stale snapshot as current.
        if (State != ETapeFilesystemState.Loaded) {
            return (json(new { error = "tape library is not loaded" }), HttpStatusCode.Conflict);
        }

        if (route == "/copies/plan") {
            return copyPlanResponse(request);
        }

        if (route == "/copies/repair-headers") {
            // listAll lifts the 50-entry cap on missing headers; only the text true, in any case,
            // enables it.
            bool listAll = string.Equals(request.QueryString["details"], "true", StringComparison.OrdinalIgnoreCase);
            // Any method other than POST only reports the current repair job, or status None when
            // none has run.
            if (request.HttpMethod != "POST") {
                return (json(headerRepairJson(_filesystem.CurrentHeaderRepair, listAll)), HttpStatusCode.OK);
            }
            // Dry run is the default: only dryRun=false, in any case, performs the repair. A dry
            // run answers 200 and a real run 202, because the job continues after the reply.
            bool dryRun = !string.Equals(request.QueryString["dryRun"], "false", StringComparison.OrdinalIgnoreCase);
            try {
                FilesystemProvider.HeaderRepairJob job = _filesystem.StartHeaderRepair(dryRun);
                return (json(headerRepairJson(job, listAll)), dryRun ? HttpStatusCode.OK : HttpStatusCode.Accepted);
            } catch (InvalidOperationException ex) {
                return (json(new { error = ex.Message }), HttpStatusCode.Conflict);
            }
        }

        if (route == "/copies/backfill" || route == "/copies/backfill/cancel") {
            if (request.HttpMethod != "POST") {
                return (json(new { error = "POST required" }), HttpStatusCode.MethodNotAllowed);
            }
            if (route == "/copies/backfill/cancel") {
                return (json(new { cancelled = _filesystem.CancelMetadataBackfill() }), HttpStatusCode.OK);
            }
            // Data backfill is on unless data=false is passed; for example ?data=FALSE starts a
            // metadata-only backfill.
            bool includeData = !string.Equals(request.QueryString["data"], "false", StringComparison.OrdinalIgnoreCase);
            FilesystemProvider.MetadataBackfillJob job = _filesystem.StartMetadataBackfill(includeData);
            // 202 because the job runs on after the reply; its progress is read back through the
            // backfill block of GET /copies.
            return (json(new { status = job.Status, startedUtc = job.StartedUtc, includeData = job.IncludeData }), HttpStatusCode.Accepted);
        }

        // creator filters by exact id ignoring case, and an empty or missing value lists every
        // creator; hidden copies are left out unless includeHidden=true.
        string? creator = request.QueryString["creator"];
        bool includeHidden = string.Equals(request.QueryString["includeHidden"], "true", StringComparison.OrdinalIgnoreCase);
        bool details = string.Equals(request.QueryString["details"], "true", StringComparison.OrdinalIgnoreCase);
        CopyCatalogResult catalog = _filesystem.GetCopyCatalog();
        FilesystemProvider.MetadataBackfillJob? current = _filesystem.CurrentMetadataBackfill;
        // Fetched once per request and used by every copy's availability check, so all copies in
        // one reply are judged against the same offline set.
        IReadOnlySet<string> offlineTapes = _filesystem.GetOfflineTapeLabels();

        // missingFiles is capped at 20 without details=true: a copy with 35 missing files lists
        // its first 20 while missingFilesCount still reports 35.
        return (json(new {
            copies = catalog.Copies
                .Where(c => includeHidden || !c.IsHidden)
                .Where(c => string.IsNullOrEmpty(creator) || string.Equals(c.CreatorId, creator, StringComparison.OrdinalIgnoreCase))
                .Select(c => new {
                    id = c.Id, resource = c.ResourceBase, createdUtc = c.CreatedUtc, type = c.Type, label = c.Label,
                    creatorId = c.CreatorId, creatorName = c.CreatorName, creatorType = c.CreatorType, collectionId = c.CollectionId, size = c.Size,
                    hidden = c.IsHidden, chain = c.Chain, chainComplete = c.ChainComplete, deduplicated = c.Deduplicated, deduplicationResolved = c.DeduplicationResolved,
                    requiredFiles = c.RequiredFiles, requiredTapes = c.RequiredTapes,
                    // Subset of requiredTapes currently offline (needs insert/import).
                    requiredTapesOffline = RestorePlanner.Availability(c, offlineTapes).RequiredTapesOffline,
                    restorableNow = RestorePlanner.Availability(c, offlineTapes).RestorableNow,
                    complete = c.Complete,
                    // Full lists would be enormous for big catalogs — by default limit the listing.
                    missingFiles = details || c.MissingFiles.Count <= 20 ? c.MissingFiles : c.MissingFiles.Take(20).ToList(),
                    missingFilesCount = c.MissingFiles.Count,
                    sizeMismatches = c.SizeMismatches,
                })
                .ToList(),
            footersWithoutMetadata = catalog.FootersWithoutMetadata,
            warnings = catalog.Warnings,
            backfill = current == null ? null : new {
                status = current.Status, startedUtc = current.StartedUtc, finishedUtc = current.FinishedUtc,
                totalFiles = current.TotalFiles, doneFiles = current.DoneFiles, failedFiles = current.FailedFiles,
                includeData = current.IncludeData, skippedDataFiles = current.SkippedDataFiles, dataFiles = current.DataFiles, dataFilesCached = current.DataFilesCached,
                dataParts = current.DataParts, dataPartsDone = current.DataPartsDone, dataPartsFailed = current.DataPartsFailed, error = current.Error,
            },
        }), HttpStatusCode.OK);
    }

    /// <summary>
    /// Shapes a header repair job for JSON: a null job becomes status None, and the missing list is
    /// cut to its first 50 entries unless listAll is set, while missingCount always gives the full
    /// number.
    /// </summary>
    private static object headerRepairJson(FilesystemProvider.HeaderRepairJob? job, bool listAll) =>
        job == null
            ? new { status = "None" }
            : new {
                status = job.Status, dryRun = job.DryRun, startedUtc = job.StartedUtc, finishedUtc = job.FinishedUtc,
                missingCount = job.Missing.Count,
                missing = listAll ? job.Missing : job.Missing.Take(50).ToList(),
                createdCount = job.Created.Count, failed = job.Failed, error = job.Error,
            };

    // LTO reclamation report + job control. Start/abort/cancel/format are POST-only
    // (they change tape media); format additionally passes ?confirm=<label>.
    private (byte[] Bytes, HttpStatusCode Status) reclamationResponse(string route, HttpListenerRequest request)
    {
        static byte[] json(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

        // Unlike the copy routes, the report below answers while unloaded as well; only the
        // job-control routes check State.
        if (_filesystem == null) {
            return (json(new { error = "tape library not configured" }), HttpStatusCode.Conflict);
        }
        // The report route accepts any method. The tapes list is null while not loaded. Sizes use
        // binary units: movedMB divides by 1048576, so 5,767,168 bytes gives 5.5, and the GB
        // fields divide by 2^30, so 2,684,354,560 bytes gives 2.5, rounded to two places.
        if (route == "/reclamation") {
            FilesystemProvider.ReclamationJob? job = _filesystem.CurrentReclamation;
            return (json(new {
                job = job == null ? null : new {
                    label = job.Label, status = job.Status, verify = job.Verify, startedUtc = job.StartedUtc, finishedUtc = job.FinishedUtc,
                    totalFiles = job.TotalFiles, movedFiles = job.MovedFiles, skippedFiles = job.SkippedFiles,
                    movedMB = Math.Round(job.MovedBytes / 1048576.0, 1),
                    error = job.Error,
                },
                tapes = State == ETapeFilesystemState.Loaded
                    ? _filesystem.GetTapeSpaceReport().Select(t => new {
                        label = t.Label, readOnly = t.IsReadOnly, draining = t.IsDraining, reclamationStatus = t.ReclamationStatus,
                        totalGB = Math.Round(t.TotalBytes / (double)(1UL << 30), 2),
                        freeGB = Math.Round(t.FreeBytes / (double)(1UL << 30), 2),
                        usedGB = t.UsedBytes.HasValue ? Math.Round(t.UsedBytes.Value / (double)(1UL << 30), 2) : (double?)null,
                        liveFiles = t.LiveFiles,
                        liveGB = Math.Round(t.LiveBytes / (double)(1UL << 30), 2),
                        deadGB = t.DeadBytes.HasValue ? Math.Round(t.DeadBytes.Value / (double)(1UL << 30), 2) : (double?)null,
                        deadRatio = t.DeadRatio.HasValue ? Math.Round(t.DeadRatio.Value, 3) : (double?)null,
                        tombstones = t.Tombstones, recommended = t.Recommended, offline = t.IsOffline, canStart = t.CanStart, reason = t.Reason,
                    }).ToList()
                    : null,
            }), HttpStatusCode.OK);
        }

        // Checked before the loaded state, so a GET on a job route gets 405 even while unloaded.
        if (request.HttpMethod != "POST") {
            return (json(new { error = "POST required" }), HttpStatusCode.MethodNotAllowed);
        }
        if (State != ETapeFilesystemState.Loaded) {
            return (json(new { error = "tape library is not loaded" }), HttpStatusCode.Conflict);
        }
        // The label is used by start, abort and format; cancel ignores it.
        string? label = request.QueryString["label"];
        try {
            switch (route) {
                case "/reclamation/start": {
                    if (string.IsNullOrEmpty(label)) {
                        return (json(new { error = "label required" }), HttpStatusCode.BadRequest);
                    }
                    // Verification stays on unless verify=false is passed.
                    bool verify = !string.Equals(request.QueryString["verify"], "false", StringComparison.OrdinalIgnoreCase);
                    FilesystemProvider.ReclamationJob job = _filesystem.StartReclamation(label, verify);
                    return (json(new { started = job.Label, verify = job.Verify }), HttpStatusCode.Accepted);
                }
                case "/reclamation/cancel":
                    // Needs no label and returns whatever boolean CancelReclamation reports.
                    return (json(new { cancelled = _filesystem.CancelReclamation() }), HttpStatusCode.OK);
                case "/reclamation/abort":
                    if (string.IsNullOrEmpty(label)) {
                        return (json(new { error = "label required" }), HttpStatusCode.BadRequest);
                    }
                    // Answers 200 with the label once AbortReclamation returns without throwing.
                    _filesystem.AbortReclamation(label);
                    return (json(new { returnedToPool = label }), HttpStatusCode.OK);
                case "/reclamation/format":
                    if (string.IsNullOrEmpty(label)) {
                        return (json(new { error = "label required" }), HttpStatusCode.BadRequest);
                    }
                    // The confirm value is handed to StartFormat as given, null when absent; any
                    // InvalidOperationException it raises becomes a 409 below.
                    _filesystem.StartFormat(label, request.QueryString["confirm"]);
                    return (json(new { formatting = label }), HttpStatusCode.Accepted);
            }
        } catch (InvalidOperationException ex) {
            return (json(new { error = ex.Message }), HttpStatusCode.Conflict);
        }
        // Reached only by a job route that is routed here but missing from the switch above.
        return (json(new { error = "unknown route" }), HttpStatusCode.NotFound);
    }

    /// <summary>
    /// Indented-JSON encoder used by the integrity routes; internal, so other code in the assembly
    /// can call it.
    /// </summary>
    internal static byte[] toJson(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Same encoding as toJson; used by the restore plan and tape overview replies.
    /// </summary>
    private static byte[] offlineJson(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));

    /// <summary>
    /// Parses with the invariant culture and float style, so 1.5 and 1e2 (100) are accepted while
    /// 1,5 is not; negatives, unparsable text and null all give null, whereas 0 passes.
    /// </summary>
    internal static double? parseNonNegative(string? value) => double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v) && v >= 0 ? v : null;

    /// <summary>
    /// Builds a restore plan for one copy. It is called only from copiesResponse after its
    /// configured and loaded checks, so _filesystem is set here. Every tuning parameter is optional
    /// and falls back to the RestorePlanOptions defaults.
    /// </summary>
    private (byte[] Bytes, HttpStatusCode Status) copyPlanResponse(HttpListenerRequest request)
    {
        string? id = request.QueryString["id"];
        if (string.IsNullOrEmpty(id)) {
            return (offlineJson(new { error = "id required" }), HttpStatusCode.BadRequest);
        }
        RestorePlanOptions defaults = new();
        // The read rate must be strictly positive: mbps=0 keeps the default, whereas loadSeconds=0
        // is taken as zero.
        RestorePlanOptions options = new() {
            ReadMBps = parseNonNegative(request.QueryString["mbps"]) is double mbps && mbps > 0 ? mbps : defaults.ReadMBps,
            LoadSeconds = parseNonNegative(request.QueryString["loadSeconds"]) ?? defaults.LoadSeconds,
            UnloadSeconds = parseNonNegative(request.QueryString["unloadSeconds"]) ?? defaults.UnloadSeconds,
            PerObjectSeconds = parseNonNegative(request.QueryString["perFileSeconds"]) ?? defaults.PerObjectSeconds,
        };
        // drives must parse as a positive integer; drives=0 or a non-number passes null to
        // GetRestorePlan.
        int? drives = int.TryParse(request.QueryString["drives"], out int d) && d > 0 ? d : null;
        bool details = string.Equals(request.QueryString["details"], "true", StringComparison.OrdinalIgnoreCase);

        FilesystemProvider.RestorePlanResult? plan = _filesystem.GetRestorePlan(id, options, drives);
        // A null plan answers 404 naming the requested id.
        if (plan == null) {
            return (offlineJson(new { error = $"copy {id} not found" }), HttpStatusCode.NotFound);
        }
        RestoreSchedule s = plan.Schedule;
        // estimatedSeconds and estimated use Math.Round's half-to-even rule; 3725.4 seconds
        // becomes 3725 and is shown as 01:02:05. bytes sums the file sizes, each step's mb divides
        // by 1048576, and fileList is built only with details=true, otherwise serializing as null.
        return (offlineJson(new {
            id = plan.Copy.Id,
            resource = plan.Copy.ResourceBase,
            type = plan.Copy.Type,
            createdUtc = plan.Copy.CreatedUtc,
            chain = plan.Copy.Chain,
            complete = plan.Copy.Complete,
            restorableNow = plan.Availability.RestorableNow,
            requiredTapes = plan.Copy.RequiredTapes,
            requiredTapesOffline = plan.Availability.RequiredTapesOffline,
            tapesToInsert = s.TapesToInsert,
            missingFiles = plan.Copy.MissingFiles,
            files = plan.Files.Count,
            bytes = plan.Files.Sum(f => f.Size),
            drives = s.Drives,
            loads = s.Loads,
            unloads = s.Unloads,
            estimatedSeconds = Math.Round(s.EstimatedSeconds),
            estimatedOnlineSeconds = Math.Round(s.OnlineEstimatedSeconds),
            estimated = TimeSpan.FromSeconds(Math.Round(s.EstimatedSeconds)).ToString(),
            tapes = s.Steps.Select(t => new {
                order = t.Order, label = t.Label, offline = t.Offline, drive = t.DriveId, lane = t.Lane, sequenceOnDrive = t.Sequence,
                needsLoad = t.NeedsLoad, needsUnload = t.NeedsUnload,
                files = t.Files, tapeFiles = t.Objects, bytes = t.Bytes,
                mb = Math.Round(t.Bytes / 1048576.0, 1),
                startSeconds = t.StartSeconds,
                readSeconds = t.ReadSeconds,
                endSeconds = t.EndSeconds,
            }).ToList(),
            assumptions = new {
                readMBps = options.ReadMBps,
                loadSeconds = options.LoadSeconds,
                unloadSeconds = options.UnloadSeconds,
                perFileSeconds = options.PerObjectSeconds,
                notes = s.Assumptions,
            },
            warnings = plan.Warnings,
            // Per file: which tapes the restore unavoidably touches.
            fileList = details ? plan.Files.Select(f => new { name = f.Name, path = f.LogicalPath, size = f.Size, tapes = f.Tapes, tapesKnown = f.TapesKnown }).ToList() : null,
        }), HttpStatusCode.OK);
    }

    /// <summary>
    /// Answers even without a library, with an error object and the default 200 status; otherwise
    /// it reports configuration and read counters from one snapshot.
    /// </summary>
    private byte[] performanceResponse()
    {
        static byte[] json(object value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        if (_filesystem == null) {
            return json(new { error = "tape library not configured" });
        }
        // partSizeMB uses integer division, so 1,610,612,736 bytes gives 1536 and any remainder
        // below a mebibyte is dropped; a null sync type is shown as (LTFS default).
        var snapshot = _filesystem.GetPerformanceSnapshot();
        return json(new {
            state = State.ToString(),
            configuration = new {
                partSizeMB = snapshot.PartSizeBytes / (1024L * 1024L),
                readOnlyScan = snapshot.ReadOnlyScan,
                ltfsSyncType = snapshot.LtfsSyncType ?? "(LTFS default)",
            },
            elevator = new {
                positionedReads = snapshot.PositionedReads,
                unpositionedReads = snapshot.UnpositionedReads,
                reorderedReads = snapshot.ReorderedReads,
            },
            startBlocks = new {
                capturedOnWrite = snapshot.StartBlocksCapturedOnWrite,
                missingOnWrite = snapshot.StartBlocksMissingOnWrite,
                recordedOnScan = snapshot.StartBlocksRecordedOnScan,
            },
            scanMounts = new {
                readOnly = snapshot.ScanMountsReadOnly,
                readWrite = snapshot.ScanMountsReadWrite,
            },
        });
    }

    // Live progress of the startup tape scan: per-drive steps and an ETA.
    private byte[] startupResponse()
    {
        object result;
        if (_filesystem == null) {
            // With no library the phase reads NotConfigured and no progress fields are included.
            result = new { state = State.ToString(), phase = "NotConfigured" };
        }
        else {
            // etaSeconds stays null when the snapshot has no estimate; otherwise it is rounded
            // half-to-even, so 12.5 becomes 12.
            StartupProgressSnapshot p = _filesystem.StartupProgress.Snapshot();
            result = new {
                state = State.ToString(),
                phase = p.Phase.ToString(),
                startedAtUnix = p.StartedAtUnix,
                finishedAtUnix = p.FinishedAtUnix,
                elapsedSeconds = Math.Round(p.ElapsedSeconds),
                libraryTapes = p.LibraryTapes,
                cacheHits = p.CacheHits,
                tapesToScan = p.TapesToScan,
                tapesScanned = p.TapesScanned,
                tapesSkipped = p.TapesSkipped,
                etaSeconds = p.EtaSeconds == null ? (double?)null : Math.Round(p.EtaSeconds.Value),
                drives = p.Drives.Select(d => new { drive = d.DriveId, label = d.Label, step = d.Step, idxRead = d.IdxRead, idxTotal = d.IdxTotal, stepSeconds = Math.Round(d.StepSeconds) }),
                error = p.Error,
            };
        }
        // SerializeToUtf8Bytes writes UTF-8 directly, matching the charset handleRequestAsync
        // declares for /startup.
        return JsonSerializer.SerializeToUtf8Bytes(result, new JsonSerializerOptions { WriteIndented = true });
    }

    // Prometheus `text exposition format`: throughput, load sources, queue, mounts, drive errors,
    // library state. Scrape target: http://127.0.0.1:8080/metrics.
    private (byte[] Bytes, string ContentType) metricsResponse()
    {
        string text;
        if (_filesystem == null) {
            // No library context (jukebox not configured): only the filesystem state.
            var w = new PrometheusTextWriter();
            DriverMetrics.WriteFilesystemState(w, State.ToString());
            text = w.ToString();
        }
        else {
            text = _filesystem.RenderMetrics(State.ToString());
        }
        // version=0.0.4 is the content type identifier of the Prometheus text exposition format.
        return (Encoding.UTF8.GetBytes(text), "text/plain; version=0.0.4; charset=utf-8");
    }

    /// <summary>
    /// Always answers 200; with no library the status field reads not-configured.
    /// </summary>
    private (byte[] Bytes, string ContentType) healthResponse()
    {
        object result;
        if (_filesystem == null) {
            result = new { state = State.ToString(), status = "not-configured" };
        }
        else {
            FilesystemProvider.HealthReport report = _filesystem.GetHealthReport();
            result = new {
                state = State.ToString(),
                status = report.Status,
                generatedUtc = report.GeneratedUtc,
                tapes = report.Tapes,
                drives = report.Drives,
                recentErrors = report.RecentErrors,
            };
        }
        // Web defaults camel-case every property name, including those of the objects inside the
        // report's tapes, drives and recentErrors, while the other routes keep the types' own
        // names.
        string json = JsonSerializer.Serialize(result, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
        return (Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
    }

    /// <summary>
    /// Lists the persisted tape inventory cache sorted by ordinal label comparison, so TAPE10 sorts
    /// before TAPE2; fileCount is the number of basenames recorded for a tape, and with no library
    /// the reply is an empty array.
    /// </summary>
    private (byte[] Bytes, string ContentType) listCacheResponse()
    {
        if (_filesystem == null) {
            return (Encoding.UTF8.GetBytes("[]"), "application/json; charset=utf-8");
        }

        string json = JsonSerializer.Serialize(_filesystem.ListInventoryCache()
            .OrderBy(e => e.Label, StringComparer.Ordinal)
            .Select(e => new {
                label = e.Label,
                schemaVersion = e.SchemaVersion,
                scannedAtUnix = e.ScannedAtUnix,
                fileCount = e.Basenames.Count,
                freeSpace = e.FreeSpace,
                isReadOnly = e.IsReadOnly,
            })
            .ToArray(), new JsonSerializerOptions { WriteIndented = true });
        return (Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
    }

    /// <summary>
    /// With no label every cache entry is flushed and removed carries the count
    /// FlushAllInventoryCaches returns; with a label the reply is 200 with removed 1 when an entry
    /// was dropped, or 404 with removed 0 when none existed. Without a library it reports removed
    /// 0.
    /// </summary>
    private (byte[] Bytes, HttpStatusCode Status, string ContentType) flushCacheResponse(string? label)
    {
        if (_filesystem == null) {
            return (Encoding.UTF8.GetBytes("{\"removed\":0}"), HttpStatusCode.OK, "application/json; charset=utf-8");
        }

        if (string.IsNullOrEmpty(label)) {
            string all = JsonSerializer.Serialize(new { removed = _filesystem.FlushAllInventoryCaches(), scope = "all" });
            return (Encoding.UTF8.GetBytes(all), HttpStatusCode.OK, "application/json; charset=utf-8");
        }

        bool removed = _filesystem.FlushInventoryCache(label);
        string json = JsonSerializer.Serialize(new { removed = removed ? 1 : 0, scope = "label", label });
        return (Encoding.UTF8.GetBytes(json), removed ? HttpStatusCode.OK : HttpStatusCode.NotFound, "application/json; charset=utf-8");
    }

    // Operator-facing tape states in one call, without mount noise.
    private (byte[] Bytes, HttpStatusCode Status) tapesResponse()
    {
        // Both guards answer 409, so the overview is only built from a loaded library.
        if (_filesystem == null) {
            return (offlineJson(new { error = "tape library not configured" }), HttpStatusCode.Conflict);
        }
        if (State != ETapeFilesystemState.Loaded) {
            return (offlineJson(new { error = "tape library is not loaded" }), HttpStatusCode.Conflict);
        }

        // The counts are not exclusive: a tape that is both offline and draining is counted in
        // both. online and unavailable compare the State string exactly and case-sensitively,
        // while the other counts use flags.
        IReadOnlyList<FilesystemProvider.TapeOverview> tapes = _filesystem.GetTapeOverview();
        return (offlineJson(new {
            tapes = tapes.Select(t => new {
                label = t.Label,
                state = t.State,
                offline = t.IsOffline,
                draining = t.IsDraining,
                readOnly = t.IsReadOnly,
                loaded = t.IsLoaded,
                slot = t.SlotId,
                drive = t.DriveId,
                totalBytes = t.TotalBytes,
                freeBytes = t.FreeBytes,
                totalGB = Math.Round(t.TotalBytes / (double)(1UL << 30), 2),
                freeGB = Math.Round(t.FreeBytes / (double)(1UL << 30), 2),
                files = t.Files, parts = t.Parts, liveBytes = t.LiveBytes,
                unverifiedDescriptors = t.UnverifiedDescriptors, missingDescriptors = t.MissingDescriptors,
                canRescan = t.CanRescan, scannedAtUnix = t.ScannedAtUnix,
            }).ToList(),
            counts = new {
                online = tapes.Count(t => t.State == FilesystemProvider.TapeStates.Online),
                offline = tapes.Count(t => t.IsOffline),
                draining = tapes.Count(t => t.IsDraining),
                readOnly = tapes.Count(t => t.IsReadOnly),
                unavailable = tapes.Count(t => t.State == FilesystemProvider.TapeStates.Unavailable),
            },
        }), HttpStatusCode.OK);
    }

    /// <summary>
    /// Reports drives, queues and totals from one scheduler snapshot, with numeric tape ids mapped
    /// to labels; without a library it returns an empty object.
    /// </summary>
    private (byte[] Bytes, string ContentType) schedulerResponse()
    {
        if (_filesystem == null) {
            return (Encoding.UTF8.GetBytes("{}"), "application/json; charset=utf-8");
        }

        TapeWorkQueue.Snapshot scheduler = _filesystem.GetSchedulerSnapshot();
        IReadOnlyDictionary<uint, string> labels = _filesystem.GetTapeLabels();
        // Returns null for a null id or one missing from the label map; tape queues then fall back
        // to the id's digits, so an unlabelled tape 7 shows as 7.
        string? tapeLabel(uint? id) => id is uint value && labels.TryGetValue(value, out string? label) ? label : null;

        // Rates appear only when time was spent: readMBps is null while ReadSeconds is zero, and
        // 524,288,000 bytes over 2.5 seconds gives 500 MB / 2.5 = 200.0.
        string json = JsonSerializer.Serialize(new {
            state = State.ToString(),
            drives = scheduler.Drives.Select(d => new {
                driveId = d.DriveId,
                loadedTape = tapeLabel(d.LoadedTapeId),
                claimedTape = tapeLabel(d.ClaimedTapeId),
                loadedTapeWritable = d.LoadedTapeWritable,
                currentAction = d.CurrentAction,
                currentTape = tapeLabel(d.CurrentTapeId),
                currentRunningSeconds = d.CurrentRunningSeconds.HasValue ? Math.Round(d.CurrentRunningSeconds.Value, 1) : (double?)null,
                lastDecision = d.LastDecision,
                processed = d.Processed,
                tapeLoads = d.TapeLoads,
                requeues = d.Requeues,
                readMB = Math.Round(d.ReadBytes / 1048576.0, 1),
                readMBps = d.ReadSeconds > 0 ? Math.Round(d.ReadBytes / 1048576.0 / d.ReadSeconds, 1) : (double?)null,
                writtenMB = Math.Round(d.WrittenBytes / 1048576.0, 1),
                writeMBps = d.WriteSeconds > 0 ? Math.Round(d.WrittenBytes / 1048576.0 / d.WriteSeconds, 1) : (double?)null,
            }),
            tapeQueues = scheduler.TapeQueues.Select(q => new {
                tape = tapeLabel(q.TapeId) ?? q.TapeId.ToString(), depth = q.Depth, oldestWaitSeconds = Math.Round(q.OldestWaitSeconds, 1),
            }),
            writeQueue = new {
                depth = scheduler.WriteQueueDepth,
                oldestWaitSeconds = Math.Round(scheduler.WriteQueueOldestWaitSeconds, 1),
            },
            localQueue = new {
                depth = scheduler.LocalQueueDepth,
            },
            totals = new {
                enqueued = scheduler.Enqueued,
                completed = scheduler.Completed,
                failed = scheduler.Failed,
                cancelled = scheduler.Cancelled,
                requeued = scheduler.Requeued,
            },
            waitTimes = scheduler.WaitTimes.Select(w => new {
                action = w.Action,
                count = w.Count,
                averageSeconds = Math.Round(w.AverageSeconds, 2),
                maxSeconds = Math.Round(w.MaxSeconds, 2),
            }),
            runTimes = scheduler.RunTimes.Select(w => new {
                action = w.Action,
                count = w.Count,
                averageSeconds = Math.Round(w.AverageSeconds, 2),
                maxSeconds = Math.Round(w.MaxSeconds, 2),
            }),
        }, new JsonSerializerOptions { WriteIndented = true });

        return (Encoding.UTF8.GetBytes(json), "application/json; charset=utf-8");
    }

    /// <summary>
    /// Handles audit and scrub routes in a set order: the /scrub report answers any method and
    /// state, a non-POST /verify returns audit results, other non-POST calls get 405, cancel works
    /// in any state, and only scrub start and verify need a loaded library and a label.
    /// </summary>
    private async Task<(byte[] Bytes, HttpStatusCode Status)> integrityResponseAsync(string route, HttpListenerRequest request, CancellationToken cancellationToken)
    {
        if (_filesystem == null) {
            return (toJson(new { error = "tape library not configured" }), HttpStatusCode.Conflict);
        }

        bool isPost = request.HttpMethod == "POST";
        string? label = request.QueryString["label"];
        if (route == "/scrub") {
            bool details = string.Equals(request.QueryString["details"], "true", StringComparison.OrdinalIgnoreCase);
            FilesystemProvider.ScrubJob? job = _filesystem.CurrentScrub;
            // Decides whether the state-dependent parts are included; scrub results and identity
            // events are returned regardless.
            bool loaded = State == ETapeFilesystemState.Loaded;
            return (toJson(new {
                job = job == null ? null : new {
                    status = job.Status, tapes = job.Labels, currentTape = job.CurrentLabel, tapesDone = job.TapesDone,
                    startedUtc = job.StartedUtc, finishedUtc = job.FinishedUtc,
                    totalFiles = job.TotalFiles, checkedFiles = job.CheckedFiles, verifiedFiles = job.VerifiedFiles,
                    recordedFiles = job.RecordedFiles, skippedFiles = job.SkippedFiles, failedFiles = job.FailedFiles,
                    readMB = Math.Round(job.BytesRead / 1048576.0, 1),
                    error = job.Error,
                },
                // While the library is unloaded the cache view is empty by design — don't report "all gone".
                backgroundQueueDepth = loaded ? _filesystem.BackgroundQueueDepth : 0,
                // With 50,000 bad files this would be megabytes of JSON, so cap each tape's detail list unless explicitly requested.
                results = _filesystem.GetScrubResults().Select(r => new {
                    label = r.Label, status = r.Status, startedUtc = r.StartedUtc, finishedUtc = r.FinishedUtc, order = r.Order,
                    totalFiles = r.TotalFiles, verifiedFiles = r.VerifiedFiles, recordedFiles = r.RecordedFiles,
                    skippedFiles = r.SkippedFiles, failedFiles = r.FailedFiles,
                    readMB = Math.Round(r.BytesRead / 1048576.0, 1), error = r.Error,
                    failures = (details ? r.Failures : r.Failures.Take(50))
                        .Select(f => new {
                            basename = f.Basename, path = f.Path, kind = f.Kind, detail = f.Detail,
                            expectedSha256 = f.ExpectedSha256, actualSha256 = f.ActualSha256, detectedUtc = f.DetectedUtc,
                        }),
                }),
                volumes = loaded ? _filesystem.GetVolumeIdentities().Select(v => new {
                    label = v.Label, volumeUuid = v.KnownUuid, cachedVolumeUuid = v.CachedUuid, changedThisSession = v.ChangedThisSession }) : null,
                identityEvents = _filesystem.GetVolumeIdentityEvents().Select(e => new {
                    label = e.Label, expectedUuid = e.Expected, observedUuid = e.Observed, detectedUtc = e.DetectedUtc }),
            }), HttpStatusCode.OK);
        }

        // Returns the stored audit results without touching a tape.
        if (route == "/verify" && !isPost) {
            return (toJson(_filesystem.GetAuditResults()), HttpStatusCode.OK);
        }

        if (!isPost) {
            return (toJson(new { error = "POST required" }), HttpStatusCode.MethodNotAllowed);
        }
        // Checked before the loaded state, so a scrub can be cancelled while State is not Loaded.
        if (route == "/scrub/cancel") {
            return (toJson(new { cancelled = _filesystem.CancelScrub() }), HttpStatusCode.OK);
        }
        if (State != ETapeFilesystemState.Loaded) {
            return (toJson(new { error = "tape library is not loaded" }), HttpStatusCode.Conflict);
        }
        // The scrub error text advertises all as a label value; the label is passed to StartScrub
        // unchanged.
        if (string.IsNullOrEmpty(label)) {
            return (toJson(new { error = route == "/scrub/start" ? "label=<label>|all required" : "label required" }), HttpStatusCode.BadRequest);
        }

        try {
            if (route == "/scrub/start") {
                FilesystemProvider.ScrubJob job = _filesystem.StartScrub(label);
                return (toJson(new { started = job.Labels }), HttpStatusCode.Accepted);
            }
            // Awaited with the listener's token, so this request stays open until the tape has
            // been verified or the service is cancelled.
            var report = await _filesystem.VerifyTapeAsync(label, cancellationToken);
            return (toJson(report), HttpStatusCode.OK);
        } catch (InvalidOperationException ex) {
            return (toJson(new { error = ex.Message }), HttpStatusCode.Conflict);
        }
    }

    /// <summary>
    /// Starts a load in the background and replies Loading at once; callers follow progress through
    /// /status and /startup. Only Unloaded is accepted, and State turns Loading under the lock
    /// before the reply, so of two loads arriving together only one starts.
    /// </summary>
    private async Task<byte[]> loadAsync(CancellationToken cancellationToken)
    {
        lock (this) {
            if (State != ETapeFilesystemState.Unloaded) {
                throw new InvalidOperationException("Tape library is not unloaded");
            }
            State = ETapeFilesystemState.Loading;
        }

        _ = Task.Run(async () => {
            if (_filesystem == null) { return; }
            try {
                await _filesystem.StartAsync(cancellationToken);
                // The mount is created only after StartAsync has finished, so FUSE callbacks,
                // which may run on several threads with SingleThread off, reach a started
                // filesystem.
                _fuse = Fuse.Mount(_mountPoint.FullName, _filesystem, new MountOptions { SingleThread = false });
                _log.Info("Tape library loaded");
                _filesystem.StartupProgress.Done();
                State = ETapeFilesystemState.Loaded;
            } catch (DriveMappingException fatal) {
                // Faulted — the operator must fix the drive mapping before reloading.
                _log.Fatal(fatal, "Library load aborted — drive mapping does not match the library; fix 'changers' in the configuration and restart the service");
                _filesystem.StartupProgress.Failed(fatal.Message);
                // Faulted cannot be loaded again, because loadAsync accepts only Unloaded and only
                // ListenAsync resets State.
                State = ETapeFilesystemState.Faulted;
            } catch (Exception ex) {
                _log.Fatal(ex, "Library load failed");
                _filesystem.StartupProgress.Failed(ex.GetBaseException().Message);
                // Any other failure returns to Unloaded, so a later /load can retry; the base
                // exception's message is shown by /startup.
                State = ETapeFilesystemState.Unloaded;
            }
        }, cancellationToken);

        return Encoding.UTF8.GetBytes("Loading");
    }

    /// <summary>
    /// Starts an unload in the background and replies Unloading at once; only Loaded is accepted.
    /// The FUSE mount goes first, so no new filesystem calls arrive while the cache is flushed and
    /// the filesystem stopped, and State returns to Unloaded only after StopAsync completes.
    /// </summary>
    private async Task<byte[]> unloadAsync(CancellationToken cancellationToken)
    {
        // Unloading is claimed under the lock, so of two unloads arriving together only one runs.
        lock (this) {
            if (State != ETapeFilesystemState.Loaded) {
                throw new InvalidOperationException("Tape library is not loaded");
            }
            State = ETapeFilesystemState.Unloading;
        }

        _ = Task.Run(async () => {
            if (_filesystem == null) { return; }

            if (_fuse != null) {
                _log.Info("Unmounting tape library...");
                // A lazy unmount detaches the mount point even while files on it are still open,
                // so this step does not wait for them.
                Fuse.LazyUnmount(_mountPoint.FullName);

                _log.Info("Disposing tape library...");
                _fuse.Dispose();
                _fuse = null;
            }

            _log.Info("Flushing tape library...");
            await _filesystem.FlushAsync(cancellationToken);
            // Runs after the explicit flush; the stop unloads the tapes and resets the library.
            await _filesystem.StopAsync(unloadTapes: true, resetLibrary: true);
            _log.Info("Tape library flushed");

            State = ETapeFilesystemState.Unloaded;
        }, cancellationToken);

        return Encoding.UTF8.GetBytes("Unloading");
    }

    /// <summary>
    /// Tears down in a fixed order: FUSE mount, write-cache flush, filesystem stop, LTFS release,
    /// then disposal of the filesystem. Each step has its own catch, so a failure is logged and the
    /// later steps still run; CancellationToken.None keeps any earlier cancellation from cutting
    /// the flush or release short.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_filesystem != null) {
            // 1) Umount the FUSE mount — otherwise it lingers with a dead driver.
            if (_fuse != null) {
                try {
                    _log.Info("RemoteControl.DisposeAsync: unmounting the tape filesystem…");
                    Fuse.LazyUnmount(_mountPoint.FullName);
                    _fuse.Dispose();
                } catch (Exception ex) {
                    _log.Warn(ex, "RemoteControl.DisposeAsync: unmounting the tape filesystem failed");
                }
                _fuse = null;
            }

            // 2) Flush the write cache — anything not yet persisted onto a tape is lost after a hard kill.
            try {
                _log.Info("RemoteControl.DisposeAsync: flushing descriptor store…");
                await _filesystem.FlushAsync(CancellationToken.None);
            } catch (Exception ex) {
                _log.Warn(ex, "RemoteControl.DisposeAsync: flush failed");
            }

            // 3) Filesystem stop.
            try {
                // Already flushed in step 2; the stop neither unloads the tapes nor resets the library.
                await _filesystem.StopAsync(unloadTapes: false, resetLibrary: false);
            } catch (Exception ex) {
                _log.Warn(ex, "RemoteControl.DisposeAsync: stopping the tape filesystem failed");
            }
        }

        // 4) Release the library — umount LTFS and wait for the index writes.
        if (_mtx != null) {
            try {
                _log.Info("RemoteControl.DisposeAsync: unmounting LTFS volumes and waiting for their index writes…");
                await _mtx.ReleaseMountsAsync(CancellationToken.None);
            } catch (Exception ex) {
                _log.Error(ex, "RemoteControl.DisposeAsync: releasing LTFS volumes failed");
            }
        }

        // Disposed last, after the library has released its mounts.
        _filesystem?.Dispose();
    }

    /// <summary>
    /// Blocks the calling thread until the asynchronous teardown has finished.
    /// </summary>
    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();
}
