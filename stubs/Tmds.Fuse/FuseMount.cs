// Stand-in for the Tmds.Fuse package (not served here): one libfuse3 session. The constructor runs
// fuse_new and fuse_mount on the caller's thread, so a refused mount throws there; a thread then runs
// fuse_loop (or fuse_loop_mt) until the kernel ends the session, and finishes with fuse_unmount and
// fuse_destroy.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Tmds.Fuse;

internal sealed class FuseMount : IFuseMount
{
	private readonly string _mountPoint;
	private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private GCHandle _fileSystemHandle;
	private readonly List<nint> _allocations = new();
	private readonly bool _singleThread;
	private nint _fuse;

	public unsafe FuseMount(string mountPoint, IFuseFileSystem fileSystem, bool singleThread)
	{
		_mountPoint = mountPoint;
		_singleThread = singleThread;
		_fileSystemHandle = GCHandle.Alloc(fileSystem);
		try
		{
			// libfuse's own defaults: the arguments hold only a program name.
			var args = (Native.fuse_args*)Allocate(sizeof(Native.fuse_args));
			var argv = (byte**)Allocate(2 * sizeof(byte*));
			argv[0] = AllocateString("tmds-fuse");
			argv[1] = null;
			*args = new Native.fuse_args { argc = 1, argv = argv, allocated = 0 };

			var operations = Native.Operations;
			_fuse = Native.fuse_new_31(args, &operations, (nuint)sizeof(Native.fuse_operations), (void*)GCHandle.ToIntPtr(_fileSystemHandle));
			// Frees only what option parsing may have allocated; libfuse keeps nothing of the arguments.
			Native.fuse_opt_free_args(args);
			if (_fuse == 0)
				throw new IOException($"FUSE could not be set up for '{mountPoint}' (fuse_new failed).");

			var mountPointBytes = AllocateString(mountPoint);
			if (Native.fuse_mount(_fuse, mountPointBytes) != 0)
			{
				Native.fuse_destroy(_fuse);
				_fuse = 0;
				var reason = Directory.Exists(mountPoint) ? "libfuse refused it; it may be mounted already or not be accessible" : "the directory does not exist";
				throw new IOException($"Mounting FUSE at '{mountPoint}' failed: {reason}.");
			}
		}
		catch
		{
			Free();
			throw;
		}

		var thread = new Thread(RunLoop) { IsBackground = true, Name = $"FUSE {mountPoint}" };
		thread.Start();
	}

	public Task WaitForUnmountAsync() => _completion.Task;

	public async Task<bool> UnmountAsync(int timeout)
	{
		var watch = Stopwatch.StartNew();
		bool TimeLeft() => timeout < 0 || watch.ElapsedMilliseconds < timeout;

		// fusermount3 -u fails while the mount is busy; it is retried until the time is up.
		while (!_completion.Task.IsCompleted && !Fuse.RunFuserMount("-u", _mountPoint))
		{
			if (!TimeLeft())
				return false;

			await Task.Delay(50);
		}

		if (timeout < 0)
		{
			await _completion.Task;
			return true;
		}

		var remaining = Math.Max(0, timeout - (int)watch.ElapsedMilliseconds);
		return await Task.WhenAny(_completion.Task, Task.Delay(remaining)) == _completion.Task;
	}

	public void LazyUnmount()
	{
		if (!_completion.Task.IsCompleted)
			Fuse.RunFuserMount("-u", "-z", _mountPoint);
	}

	/// <summary>
	/// Detaches the mount if it is still there. The session thread frees libfuse's objects when the
	/// kernel ends the session, which is at once unless files on the mount are still open.
	/// </summary>
	public void Dispose() => LazyUnmount();

	private void RunLoop()
	{
		try
		{
			if (_singleThread)
			{
				Native.fuse_loop(_fuse);
			}
			else
			{
				var config = Native.fuse_loop_cfg_create();
				Native.fuse_loop_mt_312(_fuse, config);
				Native.fuse_loop_cfg_destroy(config);
			}

			// After an outside unmount this only closes the device; otherwise it unmounts too.
			Native.fuse_unmount(_fuse);
			Native.fuse_destroy(_fuse);
			_fuse = 0;
		}
		finally
		{
			Free();
			_completion.TrySetResult();
		}
	}

	private unsafe nint Allocate(int size)
	{
		var memory = (nint)NativeMemory.AllocZeroed((nuint)size);
		_allocations.Add(memory);
		return memory;
	}

	private unsafe byte* AllocateString(string value)
	{
		var bytes = Encoding.UTF8.GetBytes(value);
		var memory = (byte*)Allocate(bytes.Length + 1);
		bytes.CopyTo(new Span<byte>(memory, bytes.Length));
		return memory;
	}

	private unsafe void Free()
	{
		foreach (var memory in _allocations)
			NativeMemory.Free((void*)memory);

		_allocations.Clear();
		if (_fileSystemHandle.IsAllocated)
			_fileSystemHandle.Free();
	}
}
