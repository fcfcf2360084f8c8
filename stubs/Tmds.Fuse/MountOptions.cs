// Stand-in for the Tmds.Fuse package (not served here): how Fuse.Mount runs its session loop.
namespace Tmds.Fuse;

public sealed class MountOptions
{
	/// <summary>
	/// True runs libfuse's single-threaded loop (fuse_loop); false runs fuse_loop_mt when the file
	/// system's SupportsMultiThreading is true as well.
	/// </summary>
	public bool SingleThread { get; set; }
}
