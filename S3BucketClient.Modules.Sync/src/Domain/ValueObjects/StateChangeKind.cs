/*
 * Names the two kinds of change, Adopt and Forget, for recorded sync state.
 */
namespace S3BucketClient.Modules.Sync.Domain.ValueObjects;

public enum StateChangeKind
{
    Adopt,
    Forget
}
