// Stand-in for the Tmds.Fuse package (not served here): P/Invoke declarations for libfuse3's
// high-level API (libfuse3.so.3, Debian's libfuse3-3) and the struct fuse_operations table whose
// entries forward each callback to the IFuseFileSystem that fuse_new was given as private data.
using System.Runtime.InteropServices;
using Tmds.Linux;
using static Tmds.Linux.LibC;

namespace Tmds.Fuse;

internal static unsafe class Native
{
	public const string LibraryName = "libfuse3.so.3";
	public const string FuserMount = "fusermount3";

	[StructLayout(LayoutKind.Sequential)]
	public struct fuse_args
	{
		public int argc;
		public byte** argv;
		public int allocated;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct fuse_context
	{
		public nint fuse;
		public uint uid;
		public uint gid;
		public int pid;
		public void* private_data;
		public uint umask;
	}

	/// <summary>struct fuse_operations of libfuse 3.14, in its order; unset entries stay NULL.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct fuse_operations
	{
		public delegate* unmanaged<byte*, stat*, FuseFileInfo*, int> getattr;
		public delegate* unmanaged<byte*, byte*, nuint, int> readlink;
		public void* mknod;
		public delegate* unmanaged<byte*, uint, int> mkdir;
		public delegate* unmanaged<byte*, int> unlink;
		public delegate* unmanaged<byte*, int> rmdir;
		public delegate* unmanaged<byte*, byte*, int> symlink;
		public delegate* unmanaged<byte*, byte*, uint, int> rename;
		public delegate* unmanaged<byte*, byte*, int> link;
		public delegate* unmanaged<byte*, uint, FuseFileInfo*, int> chmod;
		public delegate* unmanaged<byte*, uint, uint, FuseFileInfo*, int> chown;
		public delegate* unmanaged<byte*, long, FuseFileInfo*, int> truncate;
		public delegate* unmanaged<byte*, FuseFileInfo*, int> open;
		public delegate* unmanaged<byte*, byte*, nuint, long, FuseFileInfo*, int> read;
		public delegate* unmanaged<byte*, byte*, nuint, long, FuseFileInfo*, int> write;
		public delegate* unmanaged<byte*, statvfs*, int> statfs;
		public delegate* unmanaged<byte*, FuseFileInfo*, int> flush;
		public delegate* unmanaged<byte*, FuseFileInfo*, int> release;
		public delegate* unmanaged<byte*, int, FuseFileInfo*, int> fsync;
		public delegate* unmanaged<byte*, byte*, byte*, nuint, int, int> setxattr;
		public delegate* unmanaged<byte*, byte*, byte*, nuint, int> getxattr;
		public delegate* unmanaged<byte*, byte*, nuint, int> listxattr;
		public delegate* unmanaged<byte*, byte*, int> removexattr;
		public delegate* unmanaged<byte*, FuseFileInfo*, int> opendir;
		public delegate* unmanaged<byte*, void*, delegate* unmanaged<void*, byte*, void*, long, int, int>, long, FuseFileInfo*, int, int> readdir;
		public delegate* unmanaged<byte*, FuseFileInfo*, int> releasedir;
		public delegate* unmanaged<byte*, int, FuseFileInfo*, int> fsyncdir;
		public void* init;
		public void* destroy;
		public delegate* unmanaged<byte*, int, int> access;
		public delegate* unmanaged<byte*, uint, FuseFileInfo*, int> create;
		public void* @lock;
		public delegate* unmanaged<byte*, timespec*, FuseFileInfo*, int> utimens;
		public void* bmap;
		public void* ioctl;
		public void* poll;
		public void* write_buf;
		public void* read_buf;
		public void* flock;
		public delegate* unmanaged<byte*, int, long, long, FuseFileInfo*, int> fallocate;
		public void* copy_file_range;
		public void* lseek;
	}

	[DllImport(LibraryName)]
	public static extern nint fuse_new_31(fuse_args* args, fuse_operations* op, nuint opSize, void* privateData);

	[DllImport(LibraryName)]
	public static extern void fuse_opt_free_args(fuse_args* args);

	[DllImport(LibraryName)]
	public static extern int fuse_mount(nint fuse, byte* mountPoint);

	[DllImport(LibraryName)]
	public static extern void fuse_unmount(nint fuse);

	[DllImport(LibraryName)]
	public static extern void fuse_destroy(nint fuse);

	[DllImport(LibraryName)]
	public static extern int fuse_loop(nint fuse);

	[DllImport(LibraryName)]
	public static extern int fuse_loop_mt_312(nint fuse, nint config);

	[DllImport(LibraryName)]
	public static extern nint fuse_loop_cfg_create();

	[DllImport(LibraryName)]
	public static extern void fuse_loop_cfg_destroy(nint config);

	[DllImport(LibraryName)]
	public static extern fuse_context* fuse_get_context();

	public static fuse_operations Operations => new()
	{
		getattr = &GetAttr,
		readlink = &ReadLink,
		mkdir = &MkDir,
		unlink = &Unlink,
		rmdir = &RmDir,
		symlink = &SymLink,
		rename = &Rename,
		link = &Link,
		chmod = &ChMod,
		chown = &Chown,
		truncate = &Truncate,
		open = &Open,
		read = &Read,
		write = &Write,
		statfs = &StatFS,
		flush = &Flush,
		release = &Release,
		fsync = &FSync,
		setxattr = &SetXAttr,
		getxattr = &GetXAttr,
		listxattr = &ListXAttr,
		removexattr = &RemoveXAttr,
		opendir = &OpenDir,
		readdir = &ReadDir,
		releasedir = &ReleaseDir,
		fsyncdir = &FSyncDir,
		access = &Access,
		create = &Create,
		utimens = &UpdateTimestamps,
		fallocate = &FAllocate
	};

	/// <summary>The file system of the session whose thread is calling (fuse_new's private data).</summary>
	private static IFuseFileSystem FileSystem
		=> (IFuseFileSystem)GCHandle.FromIntPtr((nint)fuse_get_context()->private_data).Target!;

	private static ReadOnlySpan<byte> Text(byte* value)
		=> MemoryMarshal.CreateReadOnlySpanFromNullTerminated(value);

	// No exception may cross into libfuse: one that escapes a file system becomes EIO.

	[UnmanagedCallersOnly]
	private static int GetAttr(byte* path, stat* st, FuseFileInfo* fi)
	{
		try { return FileSystem.GetAttr(Text(path), ref *st, new FuseFileInfoRef(fi)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int ReadLink(byte* path, byte* buffer, nuint size)
	{
		try { return FileSystem.ReadLink(Text(path), new Span<byte>(buffer, (int)size)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int MkDir(byte* path, uint mode)
	{
		try { return FileSystem.MkDir(Text(path), (mode_t)mode); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Unlink(byte* path)
	{
		try { return FileSystem.Unlink(Text(path)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int RmDir(byte* path)
	{
		try { return FileSystem.RmDir(Text(path)); } catch { return -EIO; }
	}

	/// <summary>symlink(target, linkpath): the link's own path goes first to SymLink.</summary>
	[UnmanagedCallersOnly]
	private static int SymLink(byte* target, byte* linkPath)
	{
		try { return FileSystem.SymLink(Text(linkPath), Text(target)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Rename(byte* path, byte* newPath, uint flags)
	{
		try { return FileSystem.Rename(Text(path), Text(newPath), (int)flags); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Link(byte* fromPath, byte* toPath)
	{
		try { return FileSystem.Link(Text(fromPath), Text(toPath)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int ChMod(byte* path, uint mode, FuseFileInfo* fi)
	{
		try { return FileSystem.ChMod(Text(path), (mode_t)mode, new FuseFileInfoRef(fi)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Chown(byte* path, uint uid, uint gid, FuseFileInfo* fi)
	{
		try { return FileSystem.Chown(Text(path), uid, gid, new FuseFileInfoRef(fi)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Truncate(byte* path, long length, FuseFileInfo* fi)
	{
		try { return FileSystem.Truncate(Text(path), (ulong)length, new FuseFileInfoRef(fi)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Open(byte* path, FuseFileInfo* fi)
	{
		try { return FileSystem.Open(Text(path), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Read(byte* path, byte* buffer, nuint size, long offset, FuseFileInfo* fi)
	{
		try { return FileSystem.Read(Text(path), (ulong)offset, new Span<byte>(buffer, (int)size), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Write(byte* path, byte* buffer, nuint size, long offset, FuseFileInfo* fi)
	{
		try { return FileSystem.Write(Text(path), (ulong)offset, new ReadOnlySpan<byte>(buffer, (int)size), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int StatFS(byte* path, statvfs* st)
	{
		try { return FileSystem.StatFS(Text(path), ref *st); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Flush(byte* path, FuseFileInfo* fi)
	{
		try { return FileSystem.Flush(Text(path), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Release(byte* path, FuseFileInfo* fi)
	{
		try { FileSystem.Release(Text(path), ref *fi); } catch { }
		return 0;
	}

	[UnmanagedCallersOnly]
	private static int FSync(byte* path, int dataSync, FuseFileInfo* fi)
	{
		try { return FileSystem.FSync(Text(path), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int SetXAttr(byte* path, byte* name, byte* value, nuint size, int flags)
	{
		try { return FileSystem.SetXAttr(Text(path), Text(name), new ReadOnlySpan<byte>(value, (int)size), flags); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int GetXAttr(byte* path, byte* name, byte* value, nuint size)
	{
		try { return FileSystem.GetXAttr(Text(path), Text(name), new Span<byte>(value, (int)size)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int ListXAttr(byte* path, byte* list, nuint size)
	{
		try { return FileSystem.ListXAttr(Text(path), new Span<byte>(list, (int)size)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int RemoveXAttr(byte* path, byte* name)
	{
		try { return FileSystem.RemoveXAttr(Text(path), Text(name)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int OpenDir(byte* path, FuseFileInfo* fi)
	{
		try { return FileSystem.OpenDir(Text(path), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int ReadDir(byte* path, void* buffer, delegate* unmanaged<void*, byte*, void*, long, int, int> filler, long offset, FuseFileInfo* fi, int flags)
	{
		try { return FileSystem.ReadDir(Text(path), (ulong)offset, (ReadDirFlags)flags, new DirectoryContent(buffer, filler), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int ReleaseDir(byte* path, FuseFileInfo* fi)
	{
		try { return FileSystem.ReleaseDir(Text(path), ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int FSyncDir(byte* path, int dataSync, FuseFileInfo* fi)
	{
		try { return FileSystem.FSyncDir(Text(path), dataSync != 0, ref *fi); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Access(byte* path, int mask)
	{
		try { return FileSystem.Access(Text(path), (mode_t)mask); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int Create(byte* path, uint mode, FuseFileInfo* fi)
	{
		try { return FileSystem.Create(Text(path), (mode_t)mode, ref *fi); } catch { return -EIO; }
	}

	/// <summary>tv[0] is the access time, tv[1] the modification time (UTIME_NOW/UTIME_OMIT pass through).</summary>
	[UnmanagedCallersOnly]
	private static int UpdateTimestamps(byte* path, timespec* times, FuseFileInfo* fi)
	{
		try { return FileSystem.UpdateTimestamps(Text(path), ref times[0], ref times[1], new FuseFileInfoRef(fi)); } catch { return -EIO; }
	}

	[UnmanagedCallersOnly]
	private static int FAllocate(byte* path, int mode, long offset, long length, FuseFileInfo* fi)
	{
		try { return FileSystem.FAllocate(Text(path), mode, (ulong)offset, length, ref *fi); } catch { return -EIO; }
	}
}
