/*
 * Scans a /proc-style tree for ltfs daemons bound to a tape device and waits for them to go away.
 * Find lists the numeric process directories and splits each NUL-separated cmdline into argv. It
 * keeps the processes that IsLtfsFor accepts and IsAlive confirms. WaitForExitAsync re-polls
 * IsAlive at a fixed interval. procRoot is passed through every call so tests can point all of
 * them at a fake tree, and a process that vanishes mid-scan is simply skipped.
 */
using System.Diagnostics;

namespace ZalreLor.Library
{
    /// <summary>
    /// finds `ltfs` daemons bound to a given tape device via their /proc cmdline, and
    /// counts those that are actually running (not zombies) — the basis for evidence-based
    /// "is the tape still mounted?" checks that don't trust kernel bookkeeping alone
    /// </summary>
    public static class LtfsProcesses
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// true when argv is `ltfs …` with `devname=&lt;device&gt;` among the comma-split `-o`
        /// options — pure function (takes argv, not /proc), so it's unit-testable
        /// </summary>
        public static bool IsLtfsFor(IReadOnlyList<string> argv, string device)
        {
            // Only the executable's basename counts, so /usr/bin/ltfs matches, but ltfs-wrapper,
            // or a shell running ltfs, does not.
            if (argv.Count == 0 || System.IO.Path.GetFileName(argv[0]) != "ltfs")
                return false;

            string exact = "devname=" + device;
            for (int i = 1; i < argv.Count; i++)
            {
                // Handles both "-odevname=/dev/sg3" and the separate "-o" "devname=/dev/sg3" form;
                // the bare "-o" turns into an empty option that matches nothing.
                string option = argv[i].StartsWith("-o", StringComparison.Ordinal) ? argv[i][2..] : argv[i];
                foreach (string part in option.Split(','))
                {
                    // Exact comparison: devname=/dev/sg10 does not match device /dev/sg1.
                    if (part == exact)
                        return true;
                }
            }

            return false;
        }

        /// <summary>pids of running `ltfs` processes whose cmdline binds <paramref name="device"/></summary>
        public static IReadOnlyList<int> Find(string device, string procRoot = "/proc")
        {
            var pids = new List<int>();
            IEnumerable<string> dirs;
            try { dirs = Directory.EnumerateDirectories(procRoot); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return pids; }

            foreach (string dir in dirs)
            {
                // Skips entries that aren't process ids, such as self or sys.
                if (!int.TryParse(System.IO.Path.GetFileName(dir), out int pid))
                    continue;
                string cmdline;
                try { cmdline = File.ReadAllText(System.IO.Path.Combine(dir, "cmdline")); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

                if (IsLtfsFor(cmdline.Split('\0', StringSplitOptions.RemoveEmptyEntries), device)
                    && IsAlive(pid, procRoot))
                {
                    pids.Add(pid);
                }
            }

            return pids;
        }

        /// <summary>kernel still has the pid and it isn't a zombie waiting to be reaped</summary>
        public static bool IsAlive(int pid, string procRoot = "/proc")
        {
            string stat;
            try { stat = File.ReadAllText(System.IO.Path.Combine(procRoot, pid.ToString(), "stat")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }

            // state is the field after the last ')', e.g. "S", "R", "Z", "X"
            int end = stat.LastIndexOf(')');
            // LastIndexOf is used because the command name in parentheses may itself contain ')';
            // end + 2 skips the parenthesis and the following space. Stat text that can't be
            // parsed this way counts as alive, while stat that can't be read counts as gone.
            if (end < 0 || end + 2 >= stat.Length)
                return true;

            char state = stat[end + 2];
            // Z, X and x count as dead; every other state, including stopped or sleeping, counts
            // as alive.
            return state is not 'X' and not ('Z' or 'x');
        }

        /// <summary>
        /// polls <see cref="IsAlive"/> until every pid has exited or
        /// <paramref name="timeout"/> elapses — returns the pids still alive at exit
        /// </summary>
        public static async Task<IReadOnlyList<int>> WaitForExitAsync(
            IReadOnlyCollection<int> pids, TimeSpan timeout, CancellationToken cancellationToken,
            string procRoot = "/proc")
        {
            var sw = Stopwatch.StartNew();
            while (true)
            {
                // Polls before the first delay, so pids that are already gone return at once. The
                // timeout is checked only after a poll, so the wait can run past it by up to one
                // 250 ms interval.
                var alive = pids.Where(pid => IsAlive(pid, procRoot)).ToList();
                if (alive.Count == 0 || sw.Elapsed >= timeout)
                    return alive;

                // Cancellation surfaces as an OperationCanceledException from Task.Delay rather
                // than as a returned list.
                await Task.Delay(PollInterval, cancellationToken);
            }
        }
    }
}
