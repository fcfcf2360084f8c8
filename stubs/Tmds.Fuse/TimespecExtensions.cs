// Stand-in for the Tmds.Fuse package (not served here): DateTime to the timespec of struct stat.
using Tmds.Linux;

namespace Tmds.Fuse;

public static class TimespecExtensions
{
	/// <summary>Seconds and nanoseconds since 1970-01-01 UTC; a local time is converted to UTC first.</summary>
	public static timespec ToTimespec(this DateTime dateTime)
	{
		var ticks = (dateTime.Kind == DateTimeKind.Local ? dateTime.ToUniversalTime() : dateTime).Ticks - DateTime.UnixEpoch.Ticks;
		var seconds = Math.DivRem(ticks, TimeSpan.TicksPerSecond, out var remainder);
		if (remainder < 0)
		{
			seconds--;
			remainder += TimeSpan.TicksPerSecond;
		}

		return new timespec { tv_sec = seconds, tv_nsec = (long_t)(remainder * 100) };
	}
}
