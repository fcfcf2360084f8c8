// Stand-in for the Tmds.Fuse package (not served here): the file-system callbacks that
// S3BucketClient.Adapters.Fuse and ZalreLor implement, called from libfuse3's high-level API.
// Every int-returning callback returns 0 (or a byte count) on success and a negated errno on failure.
using Tmds.Linux;

namespace Tmds.Fuse;

public interface IFuseFileSystem
{
	/// <summary>When false, the mount runs libfuse's single-threaded loop whatever MountOptions says.</summary>
	bool SupportsMultiThreading { get; }

	int GetAttr(ReadOnlySpan<byte> path, ref stat stat, FuseFileInfoRef fiRef);
	int ReadLink(ReadOnlySpan<byte> path, Span<byte> buffer);
	int MkDir(ReadOnlySpan<byte> path, mode_t mode);
	int Unlink(ReadOnlySpan<byte> path);
	int RmDir(ReadOnlySpan<byte> path);
	/// <summary><paramref name="path"/> is the link to create, <paramref name="target"/> its content.</summary>
	int SymLink(ReadOnlySpan<byte> path, ReadOnlySpan<byte> target);
	int Rename(ReadOnlySpan<byte> path, ReadOnlySpan<byte> newPath, int flags);
	int Link(ReadOnlySpan<byte> fromPath, ReadOnlySpan<byte> toPath);
	int ChMod(ReadOnlySpan<byte> path, mode_t mode, FuseFileInfoRef fiRef);
	int Chown(ReadOnlySpan<byte> path, uint uid, uint gid, FuseFileInfoRef fiRef);
	int Truncate(ReadOnlySpan<byte> path, ulong length, FuseFileInfoRef fiRef);
	int Open(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	int Read(ReadOnlySpan<byte> path, ulong offset, Span<byte> buffer, ref FuseFileInfo fi);
	int Write(ReadOnlySpan<byte> path, ulong offset, ReadOnlySpan<byte> buffer, ref FuseFileInfo fi);
	int StatFS(ReadOnlySpan<byte> path, ref statvfs statfs);
	int Flush(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	void Release(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	int FSync(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	int SetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, ReadOnlySpan<byte> data, int flags);
	/// <summary>An empty <paramref name="data"/> asks for the value's size.</summary>
	int GetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, Span<byte> data);
	/// <summary>An empty <paramref name="list"/> asks for the list's size.</summary>
	int ListXAttr(ReadOnlySpan<byte> path, Span<byte> list);
	int RemoveXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name);
	int OpenDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	int ReadDir(ReadOnlySpan<byte> path, ulong offset, ReadDirFlags flags, DirectoryContent content, ref FuseFileInfo fi);
	int ReleaseDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi);
	int FSyncDir(ReadOnlySpan<byte> path, bool onlyData, ref FuseFileInfo fi);
	int Access(ReadOnlySpan<byte> path, mode_t mode);
	int Create(ReadOnlySpan<byte> path, mode_t mode, ref FuseFileInfo fi);
	int UpdateTimestamps(ReadOnlySpan<byte> path, ref timespec atime, ref timespec mtime, FuseFileInfoRef fiRef);
	int FAllocate(ReadOnlySpan<byte> path, int mode, ulong offset, long length, ref FuseFileInfo fi);
}
