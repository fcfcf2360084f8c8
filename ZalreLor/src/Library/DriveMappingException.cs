/*
 * The configured drive-to-device map does not match the library: the listed problems name the
 * drives and devices involved.
 */
namespace ZalreLor.Library;

public class DriveMappingException : Exception
{
    public DriveMappingException(IReadOnlyList<string> problems)
        : base("Drive mapping is wrong: " + string.Join("; ", problems)) => Problems = problems;

    public IReadOnlyList<string> Problems { get; }
}
