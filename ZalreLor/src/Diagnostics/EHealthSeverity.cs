/*
 * Health severities, numbered from Critical at zero up to Ok.
 */
namespace ZalreLor.Diagnostics;

public enum EHealthSeverity
{
    Critical,
    Warning,
    Unknown,
    Ok,
}
