/*
 * Tape read ordering methods; StartBlock is the zero value and the default.
 */
namespace ZalreLor.Library;

public enum ETapeReadOrderMethod
{
    StartBlock,
    StartBlockAndTimestamp,
    Timestamp,
    Directory,
}
