using System.Runtime.InteropServices;

namespace S3BucketClient.Modules.Browser.UI.Views;

/// <summary>
/// Notices a drag that left the window and was dropped into a desktop folder.
///
/// An empty marker file with a unique name is written to a temporary directory,
/// and the places a file manager can drop into are watched for a file of that
/// name. When a copy of the marker shows up anywhere else, the directory it
/// landed in is the drop target. The watcher only notices; on a machine where
/// nothing can be watched no watcher is returned, and dragging still works.
/// </summary>
internal sealed class OutsideDropWatcher : IDisposable
{
	private const string MarkerPrefix = ".s3bucketclient-drop-";

	private readonly string _markerDirectory;

	private readonly string _markerName;

	private readonly List<FileSystemWatcher> _watchers = [];

	/// <summary>
	/// Watcher events complete this from a watcher thread. Running continuations asynchronously
	/// keeps the awaiting code off that thread. Only the first sighting is kept.
	/// </summary>
	private readonly TaskCompletionSource<string> _landed = new(TaskCreationOptions.RunContinuationsAsynchronously);

	private int _disposed;

	private OutsideDropWatcher(string markerDirectory, string markerName)
	{
		_markerDirectory = markerDirectory;
		_markerName = markerName;
	}

	public string MarkerPath
	{
		get => Path.Combine(_markerDirectory, _markerName);
	}

	/// <summary>
	/// Writes the marker file and starts watching the places a file manager can
	/// see. Returns <c>null</c> when the platform offers nothing to watch; the
	/// caller can then only wait for the drag to come back in.
	/// </summary>
	public static OutsideDropWatcher? TryStart()
	{
		return TryStart(DefaultRoots());
	}

	internal static OutsideDropWatcher? TryStart(IEnumerable<(string Path, bool Recursive)> roots)
	{
		OutsideDropWatcher? watcher = null;

		try
		{
			string markerDirectory = Path.Combine(Path.GetTempPath(), "S3BucketClient", "drag", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(markerDirectory);
			// One GUID makes the directory unique and another makes the marker's name unique, so
			// parallel drags never match each other's markers.
			watcher = new OutsideDropWatcher(markerDirectory, MarkerPrefix + Guid.NewGuid().ToString("N"));
			File.WriteAllBytes(watcher.MarkerPath, []);

			if (OperatingSystem.IsWindows())
			{
				File.SetAttributes(watcher.MarkerPath, FileAttributes.Hidden);
			}

			foreach ((string Path, bool Recursive) root in roots)
			{
				watcher.Watch(root.Path, root.Recursive);
			}

			if (watcher._watchers.Count > 0)
			{
				return watcher;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
		}

		// Removes the marker directory even when setup failed after writing it.
		watcher?.Dispose();
		return null;
	}

	/// <summary>
	/// Waits for a copy of the marker to appear in a watched place, or returns
	/// <c>null</c> after <paramref name="timeout"/>.
	///
	/// The copy is deleted and the directory it landed in is returned.
	/// </summary>
	public async Task<string?> WaitForDropAsync(TimeSpan timeout)
	{
		// A timeout returns null but leaves the watchers running until Dispose.
		Task winner = await Task.WhenAny(_landed.Task, Task.Delay(timeout));
		if (winner != _landed.Task)
		{
			return null;
		}

		string seen = _landed.Task.Result;

		await DeleteWithRetryAsync(seen);

		return Path.GetDirectoryName(seen);
	}

	public void Dispose()
	{
		// Dispose may be called more than once; only the first call cleans up.
		if (Interlocked.Exchange(ref _disposed, 1) == 1)
		{
			return;
		}

		foreach (FileSystemWatcher watcher in _watchers)
		{
			watcher.Dispose();
		}

		_watchers.Clear();

		try
		{
			File.SetAttributes(MarkerPath, FileAttributes.Normal);
			Directory.Delete(_markerDirectory, recursive: true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// Best effort.
		}
	}

	private void Watch(string path, bool recursive)
	{
		if (!Directory.Exists(path))
		{
			return;
		}

		FileSystemWatcher? watcher = null;

		try
		{
			// A recursive watch over a whole drive can raise many events. The larger buffer makes
			// an overflow that loses the marker's event less likely.
			watcher = new FileSystemWatcher(path, _markerName)
			{
				IncludeSubdirectories = recursive,
				NotifyFilter = NotifyFilters.FileName,
				InternalBufferSize = 64 * 1024,
			};

			watcher.Created += (_, e) => OnSeen(e.FullPath);
			// Catches a copy that first arrives under another name and is then renamed to the
			// marker's name.
			watcher.Renamed += (_, e) => OnSeen(e.FullPath);
			watcher.EnableRaisingEvents = true;

			_watchers.Add(watcher);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or PlatformNotSupportedException)
		{
			// This root cannot be watched; the others can still see the file.
			watcher?.Dispose();
		}
	}

	private void OnSeen(string fullPath)
	{
		// Only a file that ends up with the marker's exact name counts. A rename away from that
		// name is ignored.
		if (!string.Equals(Path.GetFileName(fullPath), _markerName, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		// On Windows the marker's own directory lies inside a recursively watched drive, so
		// activity there is not a drop.
		if (string.Equals(Path.GetDirectoryName(fullPath), _markerDirectory, StringComparison.OrdinalIgnoreCase))
		{
			return;
		}

		if (fullPath.Contains("$Recycle.Bin", StringComparison.OrdinalIgnoreCase)
			|| fullPath.Contains("/.Trash", StringComparison.Ordinal))
		{
			// A marker moved to the trash is not a drop.
			return;
		}

		_landed.TrySetResult(fullPath);
	}

	/// <summary>
	/// Some handlers keep the file open for a moment after the drop, so the
	/// deletion is retried briefly before giving up.
	/// </summary>
	private static async Task DeleteWithRetryAsync(string path)
	{
		int attempt = 0;

		// Up to 20 attempts 100 ms apart, about two seconds in all. After that the copy is left in
		// place.
		while (attempt < 20)
		{
			try
			{
				if (File.Exists(path))
				{
					// Attributes are reset first so an attribute carried by the copy does not
					// block the delete.
					File.SetAttributes(path, FileAttributes.Normal);
					File.Delete(path);
				}

				return;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				await Task.Delay(100);
			}

			attempt++;
		}
	}

	/// <summary>
	/// On Windows every ready drive is watched recursively; on macOS the home
	/// directory and /Volumes are. Elsewhere the home directory and its visible
	/// subdirectories are watched shallowly, never recursively.
	/// </summary>
	private static IEnumerable<(string Path, bool Recursive)> DefaultRoots()
	{
		if (OperatingSystem.IsWindows())
		{
			foreach (string drive in SafeDrives())
			{
				yield return (drive, true);
			}

			yield break;
		}

		string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

		if (OperatingSystem.IsMacOS())
		{
			if (home.Length > 0)
			{
				yield return (home, true);
			}

			yield return ("/Volumes", true);

			yield break;
		}

		if (home.Length == 0)
		{
			yield break;
		}

		yield return (home, false);

		string[] children;

		try
		{
			children = Directory.GetDirectories(home);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			yield break;
		}

		// Hidden directories are skipped, and each directory is watched only one level deep.
		foreach (string directory in children.Where(child => !Path.GetFileName(child).StartsWith('.')))
		{
			yield return (directory, false);
		}
	}

	private static IEnumerable<string> SafeDrives()
	{
		var roots = new List<string>();

		foreach (DriveInfo drive in DriveInfo.GetDrives())
		{
			try
			{
				// A drive that is not ready cannot report its type or root.
				if (!drive.IsReady)
				{
					continue;
				}

				DriveType type = drive.DriveType;
				if (type == DriveType.Removable || type == DriveType.Fixed || type == DriveType.Network)
				{
					roots.Add(drive.RootDirectory.FullName);
				}
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// An empty optical drive can refuse to be queried.
			}
		}

		return roots;
	}
}
