using System.Diagnostics;
using System.Runtime.InteropServices;
using S3BucketClient.Adapters.MacFuse.Native;

namespace S3BucketClient.Adapters.MacFuse;

/// <summary>
/// The native half: builds the FUSE 2.x operations table, mounts it through the loaded macFUSE or
/// FUSE-T library (fuse_mount + fuse_new) and runs fuse_loop_mt on a thread of its own until the
/// volume is unmounted.
/// </summary>
internal sealed partial class MacFuseFileSystem
{
    /// <summary>FUSE 2.9's struct fuse_operations ends after fallocate, slot 44.</summary>
    private const int OperationSlots = 45;
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly List<nint> _allocations = [];
    private string _mountPoint = string.Empty;
    private nint _library;
    private nint _mountPointUtf8;
    private nint _channel;
    private nint _fuse;
    private int _unmountRequested;

    /// <summary>Completes when the session loop has ended, whoever unmounted the volume.</summary>
    public Task Completion => _completion.Task;

    /// <summary>
    /// Mounts at <paramref name="mountPoint"/> and returns once the kernel has initialised the
    /// volume. A refused mount throws an IOException.
    /// </summary>
    public async Task MountAsync(nint library, string mountPoint, string? volumeLabel, IEnumerable<string> extraOptions, CancellationToken cancellationToken)
    {
        _library = library;
        _mountPoint = mountPoint;
        // Commas separate -o options, so they cannot stay in the label.
        var options = new List<string> { $"volname={(volumeLabel ?? Path.GetFileName(mountPoint)).Replace(',', ' ')}" };
        options.AddRange(extraOptions);
        Start(["s3bucketclient", "-o", string.Join(',', options)]);

        var ready = await Task.WhenAny(Initialized, Completion, Task.Delay(TimeSpan.FromSeconds(30), cancellationToken));
        if (ready != Initialized)
        {
            Unmount();
            throw new IOException($"Mounting at '{mountPoint}' failed: the volume did not come up.");
        }
    }

    private unsafe void Start(string[] arguments)
    {
        var operations = Allocate(OperationSlots * nint.Size);
        RegisterCallbacks(operations);
        var args = CreateArgs(arguments);
        _mountPointUtf8 = AllocateString(_mountPoint);

        _channel = ((delegate* unmanaged[Cdecl]<nint, FuseArgs*, nint>)Export("fuse_mount"))(_mountPointUtf8, args);
        if (_channel == 0)
        {
            Free();
            throw new IOException($"Mounting at '{_mountPoint}' failed: the FUSE library refused it.");
        }

        _fuse = ((delegate* unmanaged[Cdecl]<nint, FuseArgs*, nint, nuint, nint, nint>)Export("fuse_new"))(
            _channel, args, operations, (nuint)(OperationSlots * nint.Size), 0);
        if (_fuse == 0)
        {
            ((delegate* unmanaged[Cdecl]<nint, nint, void>)Export("fuse_unmount"))(_mountPointUtf8, _channel);
            Free();
            throw new IOException($"Mounting at '{_mountPoint}' failed: the FUSE session could not be set up.");
        }

        new Thread(RunLoop) { IsBackground = true, Name = $"FUSE {_mountPoint}" }.Start();
    }

    /// <summary>Asks the system to unmount the volume; the loop then ends and Completion finishes.</summary>
    public void Unmount()
    {
        if (Completion.IsCompleted || Interlocked.Exchange(ref _unmountRequested, 1) == 1)
            return;

        if (!RunTool("/sbin/umount", _mountPoint))
            RunTool("/usr/sbin/diskutil", "unmount", "force", _mountPoint);
    }

    private unsafe void RunLoop()
    {
        try
        {
            ((delegate* unmanaged[Cdecl]<nint, int>)Export("fuse_loop_mt"))(_fuse);
            // After an outside unmount this only releases the channel.
            ((delegate* unmanaged[Cdecl]<nint, nint, void>)Export("fuse_unmount"))(_mountPointUtf8, _channel);
            ((delegate* unmanaged[Cdecl]<nint, void>)Export("fuse_destroy"))(_fuse);
        }
        finally
        {
            Free();
            _completion.TrySetResult();
        }
    }

    private unsafe static ref FuseFileInfo Info(nint fileInfo) => ref *(FuseFileInfo*)fileInfo;

    /// <summary>Hands one directory entry to libfuse's fuse_fill_dir_t filler.</summary>
    private unsafe static void FillDirectory(nint buffer, nint filler, string name, DarwinStat stat, long offset)
    {
        var nameUtf8 = Marshal.StringToCoTaskMemUTF8(name);
        try
        {
            ((delegate* unmanaged[Cdecl]<nint, nint, DarwinStat*, long, int>)filler)(buffer, nameUtf8, &stat, offset);
        }
        finally
        {
            Marshal.FreeCoTaskMem(nameUtf8);
        }
    }

    private nint Export(string name) => NativeLibrary.GetExport(_library, name);

    private unsafe FuseArgs* CreateArgs(string[] values)
    {
        var argv = (nint*)Allocate((values.Length + 1) * nint.Size);
        for (var i = 0; i < values.Length; i++)
            argv[i] = AllocateString(values[i]);

        var args = (FuseArgs*)Allocate(sizeof(FuseArgs));
        *args = new FuseArgs { Count = values.Length, Values = (nint)argv, Allocated = 0 };
        return args;
    }

    private unsafe nint Allocate(int size)
    {
        var memory = (nint)NativeMemory.AllocZeroed((nuint)size);
        _allocations.Add(memory);
        return memory;
    }

    private unsafe nint AllocateString(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value);
        var memory = Allocate(bytes.Length + 1);
        bytes.CopyTo(new Span<byte>((void*)memory, bytes.Length));
        return memory;
    }

    private unsafe void Free()
    {
        foreach (var memory in _allocations)
            NativeMemory.Free((void*)memory);

        _allocations.Clear();
    }

    private static bool RunTool(string fileName, params string[] arguments)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }
}
