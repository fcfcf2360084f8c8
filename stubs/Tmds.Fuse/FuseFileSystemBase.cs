// Stand-in for the Tmds.Fuse package (not served here): a base class whose callbacks answer as if
// the operation were missing (ENOSYS), except those libfuse treats as succeeding when missing
// (open, opendir, release, releasedir). Subclasses override what they support.
using Tmds.Linux;
using static Tmds.Linux.LibC;

namespace Tmds.Fuse;

public abstract class FuseFileSystemBase : IFuseFileSystem
{
	public virtual bool SupportsMultiThreading => false;

	public virtual int GetAttr(ReadOnlySpan<byte> path, ref stat stat, FuseFileInfoRef fiRef) => -ENOSYS;
	public virtual int ReadLink(ReadOnlySpan<byte> path, Span<byte> buffer) => -ENOSYS;
	public virtual int MkDir(ReadOnlySpan<byte> path, mode_t mode) => -ENOSYS;
	public virtual int Unlink(ReadOnlySpan<byte> path) => -ENOSYS;
	public virtual int RmDir(ReadOnlySpan<byte> path) => -ENOSYS;
	public virtual int SymLink(ReadOnlySpan<byte> path, ReadOnlySpan<byte> target) => -ENOSYS;
	public virtual int Rename(ReadOnlySpan<byte> path, ReadOnlySpan<byte> newPath, int flags) => -ENOSYS;
	public virtual int Link(ReadOnlySpan<byte> fromPath, ReadOnlySpan<byte> toPath) => -ENOSYS;
	public virtual int ChMod(ReadOnlySpan<byte> path, mode_t mode, FuseFileInfoRef fiRef) => -ENOSYS;
	public virtual int Chown(ReadOnlySpan<byte> path, uint uid, uint gid, FuseFileInfoRef fiRef) => -ENOSYS;
	public virtual int Truncate(ReadOnlySpan<byte> path, ulong length, FuseFileInfoRef fiRef) => -ENOSYS;
	public virtual int Open(ReadOnlySpan<byte> path, ref FuseFileInfo fi) => 0;
	public virtual int Read(ReadOnlySpan<byte> path, ulong offset, Span<byte> buffer, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int Write(ReadOnlySpan<byte> path, ulong offset, ReadOnlySpan<byte> buffer, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int StatFS(ReadOnlySpan<byte> path, ref statvfs statfs) => -ENOSYS;
	public virtual int Flush(ReadOnlySpan<byte> path, ref FuseFileInfo fi) => -ENOSYS;
	public virtual void Release(ReadOnlySpan<byte> path, ref FuseFileInfo fi) { }
	public virtual int FSync(ReadOnlySpan<byte> path, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int SetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, ReadOnlySpan<byte> data, int flags) => -ENOSYS;
	public virtual int GetXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name, Span<byte> data) => -ENOSYS;
	public virtual int ListXAttr(ReadOnlySpan<byte> path, Span<byte> list) => -ENOSYS;
	public virtual int RemoveXAttr(ReadOnlySpan<byte> path, ReadOnlySpan<byte> name) => -ENOSYS;
	public virtual int OpenDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi) => 0;
	public virtual int ReadDir(ReadOnlySpan<byte> path, ulong offset, ReadDirFlags flags, DirectoryContent content, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int ReleaseDir(ReadOnlySpan<byte> path, ref FuseFileInfo fi) => 0;
	public virtual int FSyncDir(ReadOnlySpan<byte> path, bool onlyData, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int Access(ReadOnlySpan<byte> path, mode_t mode) => -ENOSYS;
	public virtual int Create(ReadOnlySpan<byte> path, mode_t mode, ref FuseFileInfo fi) => -ENOSYS;
	public virtual int UpdateTimestamps(ReadOnlySpan<byte> path, ref timespec atime, ref timespec mtime, FuseFileInfoRef fiRef) => -ENOSYS;
	public virtual int FAllocate(ReadOnlySpan<byte> path, int mode, ulong offset, long length, ref FuseFileInfo fi) => -ENOSYS;
}
