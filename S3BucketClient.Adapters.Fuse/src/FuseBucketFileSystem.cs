/*
 * Exposes an `IBucketFileSystem` as a Linux FUSE file system by translating each kernel callback
 * into a call on that provider. Every callback blocks on the provider's async method through
 * `Run`, and `Call` or `ToErrno` turns any thrown exception into a negative errno, because FUSE
 * expects 0 or a byte count on success and `-errno` on failure. Open and Create store the
 * provider's handle in `fi.fh`, and later Read, Write, Flush, Truncate, GetAttr and Release reuse
 * it. Release then closes that handle. Attributes the bucket does not store, such as owner and
 * permissions, are synthesized in `FillStat`, and changes to them are accepted and ignored.
 */
using System.Buffers;
using System.Text;
using Microsoft.Extensions.Logging;
using S3BucketClient.Modules.FileSystem.Contracts;
using Tmds.Fuse;
using Tmds.Linux;
using static Tmds.Linux.LibC;

namespace S3BucketClient.Adapters.Fuse;

internal sealed class FuseBucketFileSystem : FuseFileSystemBase
{
	/// <summary>
	/// Bit values of the kernel's `RENAME_NOREPLACE` and `RENAME_EXCHANGE` flags as passed to
	/// `Rename`.
	/// </summary>
	private const int RenameNoReplace = 1 << 0;
	private const int RenameExchange = 1 << 1;
	/// <summary>
	/// Fixed block count reported for size, free space and file slots; at 4096 bytes per block it
	/// is 2^38 × 2^12 = 2^50 bytes.
	/// </summary>
	private const ulong ReportedBlocks = 1024UL * 1024UL * 1024UL * 256UL;
	private const int BlockSize = 4096;

	private readonly IBucketFileSystem _fileSystem;
	private readonly ILogger _logger;
	/// <summary>
	/// Every entry is reported as owned by the user and group running this process.
	/// </summary>
	private readonly uint _uid = (uint)getuid();
	private readonly uint _gid = (uint)getgid();

	public FuseBucketFileSystem(IBucketFileSystem fileSystem, ILogger logger)
	{
		_fileSystem = fileSystem;
		_logger = logger;
	}

	/// <summary>
	/// Callbacks may run concurrently; all instance fields are readonly, so the only shared mutable
	/// state lives in the provider.
	/// </summary>
	public override bool SupportsMultiThreading => true;

	public override int GetAttr(ReadOnlySpan<byte> path, ref stat stat, FuseFileInfoRef fiRef)
	{
		try
		{
			// A non-zero `fh` means the file is open here, so its entry is taken from the open
			// handle rather than looked up by path.
			FileSystemEntry? entry = !fiRef.IsNull && fiRef.Value.fh != 0
				? _fileSystem.GetOpenFileEntry(new FileHandle(fiRef.Value.fh))
				: Run(_fileSystem.GetEntryAsync(ToPath(path), CancellationToken.None));

			if (entry is null)
				return -ENOENT;

			FillStat(ref stat, entry);
			return 0;
		}
		catch (Exception ex)
		{
			return ToErrno(ex);
		}
	}

	public override int Access(ReadOnlySpan<byte> path, mode_t mode)
		=> 0;

	public override int OpenDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
	{
		var pathString = ToPath(path);
		return Call(() =>
		{
			var entry = Run(_fileSystem.GetEntryAsync(pathString, CancellationToken.None));
			if (entry is null)
				return -ENOENT;

			return entry.IsDirectory ? 0 : -ENOTDIR;
		});
	}

	public override int ReleaseDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
		=> 0;

	public override int ReadDir(
		ReadOnlySpan<byte> path,
		ulong offset,
		ReadDirFlags flags,
		DirectoryContent content,
		ref FuseFileInfo fi)
	{
		IReadOnlyList<FileSystemEntry> entries;
		try
		{
			// The whole listing is fetched in one call and `offset` is not used, so all entries
			// are added in a single pass.
			entries = Run(_fileSystem.ListDirectoryAsync(ToPath(path), CancellationToken.None));
		}
		catch (Exception ex)
		{
			return ToErrno(ex);
		}

		content.AddEntry(".");
		content.AddEntry("..");
		foreach (var entry in entries)
			content.AddEntry(entry.Name);

		return 0;
	}

	public override int Open(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
	{
		var pathString = ToPath(path);
		var flags = fi.flags;
		// Any access mode other than read-only, including `O_RDWR`, opens the file for writing.
		var write = (flags & O_ACCMODE) != O_RDONLY;
		var mode = (flags & O_TRUNC) != 0 ? FileOpenMode.Truncate : FileOpenMode.Open;
		ulong handle = 0;

		var result = Call(() =>
		{
			handle = Run(_fileSystem.OpenFileAsync(pathString, new FileOpenOptions(mode, write), CancellationToken.None)).Value;
			return 0;
		});
		fi.fh = handle;
		return result;
	}

	public override int Create(ReadOnlySpan<byte> path, mode_t mode, ref FuseFileInfo fi)
	{
		var pathString = ToPath(path);
		int flags = fi.flags;
		// `O_EXCL` takes precedence over `O_TRUNC`; with neither flag, an existing file is opened
		// as is.
		FileOpenMode openMode =
			(flags & O_EXCL) != 0 ? FileOpenMode.CreateNew :
			(flags & O_TRUNC) != 0 ? FileOpenMode.CreateOrTruncate :
			FileOpenMode.OpenOrCreate;
		ulong handle = 0;

		var result = Call(() =>
		{
			handle = Run(_fileSystem.OpenFileAsync(pathString, new FileOpenOptions(openMode, Write: true), CancellationToken.None)).Value;
			return 0;
		});
		fi.fh = handle;
		return result;
	}

	public override int Read(
		ReadOnlySpan<byte> path,
		ulong offset,
		Span<byte> buffer,
		ref FuseFileInfo fi)
	{
		var handle = new FileHandle(fi.fh);
		// A `Span` cannot be captured by the lambda passed to `Call`, so the data goes through a
		// pooled array. The array may be longer than requested, hence the slice to `requested`.
		var rented = ArrayPool<byte>.Shared.Rent(buffer.Length);
		try
		{
			var requested = buffer.Length;
			var read = Call(() => Run(_fileSystem.ReadAsync(handle, (long)offset, rented.AsMemory(0, requested), CancellationToken.None)));
			// `read` is either a byte count or a negative errno from `Call`; only a positive count
			// is copied back to the kernel's buffer.
			if (read > 0)
				rented.AsSpan(0, read).CopyTo(buffer);

			return read;
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(rented);
		}
	}

	public override int Write(
		ReadOnlySpan<byte> path,
		ulong offset,
		ReadOnlySpan<byte> buffer,
		ref FuseFileInfo fi)
	{
		var handle = new FileHandle(fi.fh);
		var append = (fi.flags & O_APPEND) != 0;
		var length = buffer.Length;
		// The read-only span is copied into a pooled array for the same reason as in `Read`: spans
		// cannot be captured by the lambda.
		var rented = ArrayPool<byte>.Shared.Rent(length);
		try
		{
			buffer.CopyTo(rented);
			return Call(() =>
			{
				// Resolved at write time so repeated appends see the current file size.
				var position = append ? _fileSystem.GetOpenFileEntry(handle).Size : (long)offset;
				return Run(_fileSystem.WriteAsync(handle, position, rented.AsMemory(0, length), CancellationToken.None));
			});
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(rented);
		}
	}

	public override int Truncate(ReadOnlySpan<byte> path, ulong length, FuseFileInfoRef fiRef)
	{
		var pathString = ToPath(path);
		// Without an open handle, the file is opened by path, resized and closed. The `finally`
		// closes it even when resizing throws.
		var openHandle = !fiRef.IsNull && fiRef.Value.fh != 0 ? fiRef.Value.fh : (ulong?)null;

		return Call(() =>
		{
			if (openHandle is { } handle)
			{
				Run(_fileSystem.SetLengthAsync(new FileHandle(handle), (long)length, CancellationToken.None));
				return 0;
			}

			var opened = Run(_fileSystem.OpenFileAsync(pathString, FileOpenOptions.WriteExisting, CancellationToken.None));
			try
			{
				Run(_fileSystem.SetLengthAsync(opened, (long)length, CancellationToken.None));
			}
			finally
			{
				Run(_fileSystem.CloseAsync(opened, CancellationToken.None));
			}

			return 0;
		});
	}

	public override int Flush(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
	{
		var handle = new FileHandle(fi.fh);
		return Call(() =>
		{
			Run(_fileSystem.FlushAsync(handle, CancellationToken.None));
			return 0;
		});
	}

	public override int FSync(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
		=> Flush(path, ref fi);

	/// <summary>
	/// Release returns no status to the kernel, so a failed close can only be logged.
	/// </summary>
	public override void Release(ReadOnlySpan<byte> path, ref FuseFileInfo fi)
	{
		var handle = new FileHandle(fi.fh);
		try
		{
			Run(_fileSystem.CloseAsync(handle, CancellationToken.None));
		}
		catch (Exception ex)
		{
			_logger.LogError(_fileSystem.LogException(ex), "Closing {Path} failed.", _fileSystem.LogPath(ToPath(path)));
		}
	}

	public override int MkDir(ReadOnlySpan<byte> path, mode_t mode)
	{
		var pathString = ToPath(path);
		return Call(() =>
		{
			Run(_fileSystem.CreateDirectoryAsync(pathString, CancellationToken.None));
			return 0;
		});
	}

	public override int Unlink(ReadOnlySpan<byte> path)
	{
		var pathString = ToPath(path);
		return Call(() =>
		{
			Run(_fileSystem.DeleteFileAsync(pathString, CancellationToken.None));
			return 0;
		});
	}

	public override int RmDir(ReadOnlySpan<byte> path)
	{
		var pathString = ToPath(path);
		return Call(() =>
		{
			Run(_fileSystem.DeleteDirectoryAsync(pathString, CancellationToken.None));
			return 0;
		});
	}

	public override int Rename(ReadOnlySpan<byte> path, ReadOnlySpan<byte> newPath, int flags)
	{
		// RENAME_EXCHANGE swaps two existing paths; the provider has no atomic exchange.
		if ((flags & RenameExchange) != 0)
			return -EINVAL;

		var source = ToPath(path);
		var destination = ToPath(newPath);
		// Replacing an existing destination is allowed unless the caller passed
		// `RENAME_NOREPLACE`.
		var replace = (flags & RenameNoReplace) == 0;
		return Call(() =>
		{
			Run(_fileSystem.MoveAsync(source, destination, replace, CancellationToken.None));
			return 0;
		});
	}

	/// <summary>
	/// The figures are constant and do not reflect the bucket's real usage.
	/// </summary>
	public override int StatFS(ReadOnlySpan<byte> path, ref statvfs statfs)
	{
		statfs.f_bsize = BlockSize;
		statfs.f_frsize = BlockSize;
		statfs.f_blocks = ReportedBlocks;
		statfs.f_bfree = ReportedBlocks;
		statfs.f_bavail = ReportedBlocks;
		statfs.f_files = ReportedBlocks;
		statfs.f_ffree = ReportedBlocks;
		statfs.f_favail = ReportedBlocks;
		statfs.f_namemax = 1024;
		return 0;
	}

	// Object stores keep no POSIX permissions or extended timestamps; accept the
	// request so tools that set modes or times do not fail.
	public override int UpdateTimestamps(ReadOnlySpan<byte> path, ref timespec atime, ref timespec mtime, FuseFileInfoRef fiRef)
		=> 0;

	/// <summary>
	/// Mode changes are ignored; the mode bits always come from `FillStat`.
	/// </summary>
	public override int ChMod(ReadOnlySpan<byte> path, mode_t mode, FuseFileInfoRef fiRef)
		=> 0;

	public override int Chown(ReadOnlySpan<byte> path, uint uid, uint gid, FuseFileInfoRef fiRef)
		=> 0;

	private void FillStat(ref stat stat, FileSystemEntry entry)
	{
		var time = entry.LastModified.UtcDateTime.ToTimespec();
		// The owner write bit is added to each entry only when the provider is writable.
		var modeBits = _fileSystem.IsReadOnly ? 0 : S_IWUSR;

		stat.st_uid = _uid;
		stat.st_gid = _gid;
		stat.st_atim = time;
		stat.st_mtim = time;
		stat.st_ctim = time;
		stat.st_blksize = BlockSize;

		if (entry.IsDirectory)
		{
			// Directories get read and execute bits for owner, group and others, and a link count
			// of 2 for themselves and their `.` entry.
			stat.st_mode = S_IFDIR | (mode_t)(S_IRUSR | S_IXUSR | S_IRGRP | S_IXGRP | S_IROTH | S_IXOTH | modeBits);
			stat.st_nlink = 2;
			stat.st_size = 0;
		}
		else
		{
			stat.st_mode = S_IFREG | (mode_t)(S_IRUSR | S_IRGRP | S_IROTH | modeBits);
			stat.st_nlink = 1;
			stat.st_size = (off_t)entry.Size;
			// `st_blocks` counts 512-byte units rounded up; for example, a size of 1000 gives
			// (1000 + 511) / 512 = 2.
			stat.st_blocks = (blkcnt_t)((entry.Size + 511) / 512);
		}
	}

	private int Call(Func<int> operation)
	{
		try
		{
			return operation();
		}
		catch (Exception ex)
		{
			return ToErrno(ex);
		}
	}

	private int ToErrno(Exception ex)
	{
		// Known provider errors map to specific errno values, and other `FileSystemError` values
		// map to `EIO` without logging. Any other exception type is logged and also returns `EIO`.
		if (ex is FileSystemException fileSystemException)
		{
			var errno = fileSystemException.Error switch
			{
				FileSystemError.NotFound => ENOENT,
				FileSystemError.AlreadyExists => EEXIST,
				FileSystemError.NotADirectory => ENOTDIR,
				FileSystemError.IsADirectory => EISDIR,
				FileSystemError.DirectoryNotEmpty => ENOTEMPTY,
				FileSystemError.InvalidPath => EINVAL,
				FileSystemError.AccessDenied => _fileSystem.IsReadOnly ? EROFS : EACCES,
				FileSystemError.InvalidHandle => EBADF,
				_ => EIO
			};

			return -errno;
		}

		_logger.LogError(_fileSystem.LogException(ex), "Unexpected error in a FUSE callback.");
		return -EIO;
	}

	private static string ToPath(ReadOnlySpan<byte> path)
		=> Encoding.UTF8.GetString(path);

	/// <summary>
	/// Blocks the FUSE thread until the task finishes and rethrows its exception unwrapped, so
	/// `ToErrno` sees the provider's own exception type.
	/// </summary>
	private static T Run<T>(Task<T> task)
		=> task.GetAwaiter().GetResult();

	private static void Run(Task task)
		=> task.GetAwaiter().GetResult();
}
