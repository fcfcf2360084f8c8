/*
 * Checks license entitlements, resolves a connection and an adapter, and mounts a file system
 * opened for that connection. MountAsync runs these steps in order: the general mount entitlement,
 * then the separate point-in-time entitlement, then the connection lookup, adapter selection,
 * opening the file system and the adapter's mount call. GetAdapters orders adapters by ascending
 * Priority and calls CheckAvailability on each one every time it runs, so availability is never
 * cached. SelectAdapter builds on that ordered list. On success the opened file system is handed
 * to the returned ActiveMount; on failure it is disposed here.
 */
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Licensing.Contracts;
using S3BucketClient.Modules.Mounting.Application.DTO;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Modules.Mounting.Resources;

namespace S3BucketClient.Modules.Mounting.Application.Interactors;

/// <summary>
/// Finds connections, verifies license entitlements and mounts a file system through a mount adapter.
/// </summary>
public class MountInteractor(
    IEnumerable<IMountAdapter> adapters,
    IBucketConnectionCatalog connectionCatalog,
    IBucketFileSystemFactory fileSystemFactory,
    Evnolix.Licensing.ILicenseEntitlements<LicenseFeatures> licenseEntitlements,
    ILogger<MountInteractor> logger)
{
    /// <summary>
    /// Returns the registered adapters with their availability on the current machine,
    /// sorted by priority.
    /// </summary>
    public IReadOnlyList<(IMountAdapter Adapter, MountAdapterAvailability Availability)> GetAdapters() =>
        adapters.OrderBy(adapter => adapter.Priority)
            .Select(adapter => (adapter, adapter.CheckAvailability()))
            .ToList();

    /// <summary>
    /// Resolves an adapter by name. "Auto" (or empty) selects the highest prioritized available one.
    /// </summary>
    public IMountAdapter SelectAdapter(string adapterName)
    {
        var all = GetAdapters();

        // A null, blank or "auto" name means automatic selection; any other name must match an
        // adapter name exactly, ignoring case.
        if (string.IsNullOrWhiteSpace(adapterName) || adapterName.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var available = all.FirstOrDefault(item => item.Availability.IsAvailable);
            // With no available adapter, FirstOrDefault yields the default tuple, whose Adapter is
            // null.
            if (available.Adapter is not null)
                return available.Adapter;

            // Lists every adapter with its reason, one per line, so the error shows why each one
            // was rejected.
            var reasons = string.Join(Environment.NewLine, all.Select(item => $"  {item.Adapter.Name}: {item.Availability.Reason}"));
            throw new InvalidOperationException(Strings.NoAdapterAvailable + Environment.NewLine + reasons);
        }

        // If two adapters share a name, the one with the lower Priority value wins because the
        // list is ordered.
        var (match, availability) = all.FirstOrDefault(item => item.Adapter.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            var names = string.Join(", ", all.Select(item => item.Adapter.Name));
            throw new InvalidOperationException(string.Format(Strings.UnknownAdapter, adapterName, names));
        }
        // A named adapter that is unavailable fails rather than falling back to another adapter.
        if (!availability.IsAvailable)
            throw new InvalidOperationException(string.Format(Strings.AdapterNotAvailable, match.Name, availability.Reason));

        return match;
    }

    /// <summary>
    /// Mounts the given connection (by id or name) at the given mount point using the given adapter.
    /// </summary>
    public async Task<ActiveMount> MountAsync(
        string connectionIdOrName,
        string mountPoint,
        string adapterName,
        bool readOnly,
        DateTimeOffset? pointInTime,
        CancellationToken cancellationToken)
    {
        var entitlements = await licenseEntitlements.GetAsync(cancellationToken);
        if (!entitlements.CanMount)
            throw new Evnolix.Licensing.LicenseLimitReachedException(string.Format(Strings.LicenseRequired, LicenseFeatures.ActivationHint));

        // the point in time feature is licensed separately
        if (pointInTime is not null && !entitlements.CanBrowsePointInTime)
            throw new Evnolix.Licensing.LicenseLimitReachedException(string.Format(Strings.PointInTimeLicenseRequired, LicenseFeatures.ActivationHint));

        var connection = await connectionCatalog.FindAsync(connectionIdOrName, cancellationToken)
            ?? throw new InvalidOperationException(string.Format(Strings.ConnectionNotFound, connectionIdOrName));

        // The adapter is chosen before any file system is opened, so a selection error leaves
        // nothing to dispose.
        var adapter = SelectAdapter(adapterName);

        // A snapshot is opened without the readOnly flag; readOnly only reaches the live file
        // system.
        var fileSystem = pointInTime is { } timestamp
            ? await fileSystemFactory.OpenSnapshotAsync(connection.Id, timestamp, cancellationToken)
            : await fileSystemFactory.OpenAsync(connection.Id, readOnly, cancellationToken);

        try
        {
            var session = await adapter.MountAsync(fileSystem, new MountRequest(mountPoint, connection.Name), cancellationToken);
            logger.LogInformation("Mounted '{Connection}' at {Location} using {Adapter}.", connection.Name, session.Location, adapter.Name);
            return new ActiveMount(connection.Id.ToString(), connection.Name, mountPoint, adapter.Name, session, fileSystem, pointInTime);
        }
        catch
        {
            // The file system is disposed only when mounting fails; on success the ActiveMount
            // keeps it open.
            await fileSystem.DisposeAsync();
            throw;
        }
    }
}
