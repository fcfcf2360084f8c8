// Stand-in for the Tmds.Fuse package (not served here): mounts an IFuseFileSystem with Debian's
// libfuse3 (libfuse3.so.3) and unmounts with fusermount3, both from the packages fuse3 and libfuse3-3.
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Tmds.Fuse;

public static class Fuse
{
	public static string InstallationInstructions
		=> "FUSE 3 is needed: install the packages fuse3 and libfuse3-3 (apt-get install fuse3 libfuse3-3) and make sure /dev/fuse exists.";

	/// <summary>True when libfuse3.so.3 loads, fusermount3 is on the PATH and /dev/fuse exists.</summary>
	public static bool CheckDependencies()
	{
		if (!NativeLibrary.TryLoad(Native.LibraryName, out var handle))
			return false;

		NativeLibrary.Free(handle);
		return File.Exists("/dev/fuse") && FindOnPath(Native.FuserMount) != null;
	}

	/// <summary>
	/// Mounts <paramref name="fileSystem"/> at <paramref name="mountPoint"/> (an existing directory) and
	/// runs libfuse's session loop on a thread of its own. A mount that libfuse refuses throws an IOException.
	/// </summary>
	public static IFuseMount Mount(string mountPoint, IFuseFileSystem fileSystem, MountOptions options)
		=> new FuseMount(Path.GetFullPath(mountPoint), fileSystem, options.SingleThread || !fileSystem.SupportsMultiThreading);

	/// <summary>Detaches whatever FUSE file system is mounted at <paramref name="mountPoint"/> (fusermount3 -u -z); failures are ignored.</summary>
	public static void LazyUnmount(string mountPoint)
		=> RunFuserMount("-u", "-z", Path.GetFullPath(mountPoint));

	/// <summary>Runs fusermount3 with the arguments; true when it exits 0.</summary>
	internal static bool RunFuserMount(params string[] arguments)
	{
		var start = new ProcessStartInfo(Native.FuserMount)
		{
			RedirectStandardError = true,
			RedirectStandardOutput = true,
			UseShellExecute = false
		};
		foreach (var argument in arguments)
			start.ArgumentList.Add(argument);

		try
		{
			using var process = Process.Start(start)!;
			process.StandardOutput.ReadToEnd();
			process.StandardError.ReadToEnd();
			process.WaitForExit();
			return process.ExitCode == 0;
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			return false;
		}
	}

	private static string? FindOnPath(string name)
		=> (Environment.GetEnvironmentVariable("PATH") ?? "")
			.Split(':', StringSplitOptions.RemoveEmptyEntries)
			.Select(dir => Path.Combine(dir, name))
			.FirstOrDefault(File.Exists);
}
