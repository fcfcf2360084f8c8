/*
 * Exceptions of the tape filesystem: a job that needs another tape in the drive (the worker
 * requeues it), a tape that is not in the library, and content whose hash differs from the
 * recorded one.
 */
namespace ZalreLor;

public class TapeSwitchingException : Exception
{
    public TapeSwitchingException() : base("The drive cannot switch to the requested tape now") { }
}

public class TapeOfflineException : Exception
{
    public TapeOfflineException(string label) : base($"Tape {label} is offline (not in the library)") => Label = label;

    public string Label { get; }
}

public class ContentHashMismatchException : Exception
{
    public ContentHashMismatchException(string what, string expected, string actual)
        : base($"Content hash mismatch for {what}: expected {expected}, got {actual}")
    {
        Expected = expected;
        Actual = actual;
    }

    public string Expected { get; }
    public string Actual { get; }
}
