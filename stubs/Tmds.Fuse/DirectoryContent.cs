// Stand-in for the Tmds.Fuse package (not served here): the receiver of a readdir listing, which
// hands each name to libfuse's fuse_fill_dir_t filler, and the readdir flags.
using System.Text;

namespace Tmds.Fuse;

public readonly unsafe struct DirectoryContent
{
	private readonly void* _buffer;
	private readonly delegate* unmanaged<void*, byte*, void*, long, int, int> _filler;

	internal DirectoryContent(void* buffer, delegate* unmanaged<void*, byte*, void*, long, int, int> filler)
	{
		_buffer = buffer;
		_filler = filler;
	}

	/// <summary>
	/// Adds one name. Names are passed with offset 0, so libfuse collects the whole listing and
	/// pages it to the kernel itself.
	/// </summary>
	public void AddEntry(string name)
	{
		var length = Encoding.UTF8.GetByteCount(name);
		Span<byte> bytes = length < 512 ? stackalloc byte[length + 1] : new byte[length + 1];
		Encoding.UTF8.GetBytes(name, bytes);
		bytes[length] = 0;
		fixed (byte* p = bytes)
			_filler(_buffer, p, null, 0, 0);
	}
}

/// <summary>libfuse's enum fuse_readdir_flags, passed on as given.</summary>
[Flags]
public enum ReadDirFlags
{
}
