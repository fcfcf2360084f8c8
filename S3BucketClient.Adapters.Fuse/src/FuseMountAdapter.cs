/*
 * Mounts an `IBucketFileSystem` at a local directory through FUSE and returns a session that can
 * later unmount it. `MountAsync` resolves the path, creates the directory and starts a
 * multithreaded mount. The returned session's `Completion` finishes when the mount goes away.
 */
using Microsoft.Extensions.Logging;
using S3BucketClient.Adapters.Fuse.Resources;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.Mounting.Contracts;
using Tmds.Fuse;

using System.Linq;

namespace S3BucketClient.Adapters.Fuse;

public sealed class FuseMountAdapter : IMountAdapter
{
	private readonly ILoggerFactory _loggerFactory;

	public FuseMountAdapter(ILoggerFactory loggerFactory)
	{
		_loggerFactory = loggerFactory;
	}

	public string Name => "fuse";

	public string Description => Strings.Description;

	/// <summary>
	/// The value is 0 on Linux and 100 on other systems.
	/// </summary>
	public int Priority => OperatingSystem.IsLinux() ? 0 : 100;

	public string MountPointHint => Strings.MountPointHint;

	public string SuggestMountPoint(string connectionName)
	{
		var folder = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
			"S3",
			SafeFolderName(connectionName));

		return folder;
	}

	private static string SafeFolderName(string name)
		=> string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c));

	public MountAdapterAvailability CheckAvailability()
	{
		if (!OperatingSystem.IsLinux())
			return MountAdapterAvailability.Unavailable(Strings.LinuxOnly);

		if (!Tmds.Fuse.Fuse.CheckDependencies())
			return MountAdapterAvailability.Unavailable(Tmds.Fuse.Fuse.InstallationInstructions);

		return MountAdapterAvailability.Available;
	}

	public Task<IMountSession> MountAsync(IBucketFileSystem fileSystem, MountRequest request, CancellationToken cancellationToken)
	{
		var mountPoint = Path.GetFullPath(request.MountPoint);
		// The mount point directory is created first, including any missing parents.
		Directory.CreateDirectory(mountPoint);

		var logger = _loggerFactory.CreateLogger<FuseBucketFileSystem>();
		var session = new FuseBucketFileSystem(fileSystem, logger);
		var mount = Tmds.Fuse.Fuse.Mount(mountPoint, session, new MountOptions
		{
			SingleThread = false
		});

		IMountSession result = new FuseMountSession(mountPoint, mount);
		return Task.FromResult(result);
	}

	private sealed class FuseMountSession : IMountSession
	{
		private readonly IFuseMount _mount;
		private int _unmounted;

		public FuseMountSession(string location, IFuseMount mount)
		{
			Location = location;
			_mount = mount;
			Completion = mount.WaitForUnmountAsync();
		}

		public string Location { get; }

		public Task Completion { get; }

		public async Task UnmountAsync()
		{
			// Only the first caller performs the unmount. If it does not finish within 5000, a
			// lazy unmount detaches it instead. Every caller, including later ones, then waits for
			// `Completion`.
			if (Interlocked.Exchange(ref _unmounted, 1) == 0)
			{
				if (!await _mount.UnmountAsync(5000))
					_mount.LazyUnmount();

				_mount.Dispose();
			}

			await Completion;
		}

		public async ValueTask DisposeAsync()
		{
			await UnmountAsync();
		}
	}
}
