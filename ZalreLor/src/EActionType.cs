/*
 * Enumerates eight action kinds; NoOp is the zero value and the default.
 */
namespace ZalreLor;

public enum EActionType
{
    NoOp,
    Read,
    Write,
    Delete,
    Rename,
    Truncate,
    Format,
    Inspect,
}
