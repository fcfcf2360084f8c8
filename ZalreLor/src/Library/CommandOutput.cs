/*
 * What an external command left behind: its exit code and its standard output and error text.
 */
namespace ZalreLor.Library;

public class CommandOutput
{
    public int ExitCode { get; set; }
    public string Output { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
