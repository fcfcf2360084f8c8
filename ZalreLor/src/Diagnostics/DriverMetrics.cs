/*
 * Metric families that do not need a loaded library: the filesystem state as a one-hot gauge.
 */
using XoperoServerSDK.DataObjects.Tape;

namespace ZalreLor.Diagnostics;

public static class DriverMetrics
{
    public static void WriteFilesystemState(PrometheusTextWriter writer, string state) =>
        writer.Family("eldalin_tape_filesystem_state", "gauge", "Current state of the tape filesystem (1 for the current state).",
            Enum.GetNames<ETapeFilesystemState>().Select(name =>
                new PrometheusTextWriter.Sample(string.Equals(name, state, StringComparison.Ordinal) ? 1 : 0, ("state", name))));
}
