// Stand-in for the Tmds.Fuse package (not served here): libfuse3's struct fuse_file_info, read and
// written in place through a reference into libfuse's own memory, and the nullable form of it.
using System.Runtime.InteropServices;

namespace Tmds.Fuse;

/// <summary>
/// The layout of struct fuse_file_info (libfuse 3): the open flags at 0, a word of bit fields at 4,
/// padding, the file handle at 16, lock_owner at 24, poll_events at 32. Only the members the file
/// systems use are named.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
public struct FuseFileInfo
{
	/// <summary>The open(2) flags (O_ACCMODE, O_TRUNC, O_APPEND, ...).</summary>
	[FieldOffset(0)] public int flags;

	/// <summary>The file system's own handle, set in open/create and given back in later calls.</summary>
	[FieldOffset(16)] public ulong fh;
}

/// <summary>A struct fuse_file_info that libfuse may pass as NULL (getattr, truncate, chmod, ...).</summary>
public readonly unsafe struct FuseFileInfoRef
{
	private readonly FuseFileInfo* _value;

	internal FuseFileInfoRef(FuseFileInfo* value) => _value = value;

	public bool IsNull => _value == null;

	/// <summary>The file info itself; only valid when <see cref="IsNull"/> is false.</summary>
	public ref FuseFileInfo Value
	{
		get
		{
			if (_value == null)
				throw new InvalidOperationException("The file info is NULL.");

			return ref *_value;
		}
	}
}
