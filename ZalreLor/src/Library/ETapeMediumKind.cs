/*
 * Tape medium kinds; Ltfs is the zero value and the default.
 */
namespace ZalreLor.Library;

public enum ETapeMediumKind
{
    Ltfs,
    Blank,
    Foreign,
    Unreadable,
}
