// Stand-in for the Tmds.Fuse package (not served here): a running mount made by Fuse.Mount.
namespace Tmds.Fuse;

public interface IFuseMount : IDisposable
{
	/// <summary>Completes when the session loop has ended (unmounted here or from outside, e.g. fusermount3 -u).</summary>
	Task WaitForUnmountAsync();

	/// <summary>
	/// Unmounts (retrying while the mount is busy) and waits for the session loop to end; false when
	/// that did not happen within <paramref name="timeout"/> milliseconds (negative: no limit).
	/// </summary>
	Task<bool> UnmountAsync(int timeout);

	/// <summary>Detaches the mount point at once (fusermount3 -u -z); open files keep the session alive until closed.</summary>
	void LazyUnmount();
}
