namespace S3BucketClient.Modules.FileSystem.Application.Encryption;

/// <summary>
/// Outcome of an encryption integrity test.
/// </summary>
public enum EncryptionCheck
{
    /// <summary>The stored content was read and matched the expected encryption.</summary>
    Verified = 0,

    /// <summary>The test could not reach a decision.</summary>
    Inconclusive = 1,

    /// <summary>There was nothing to test.</summary>
    Empty = 2,

    /// <summary>The encryption was set up during the test.</summary>
    Created = 3,

    /// <summary>The supplied password does not open the stored content.</summary>
    WrongPassword = 4,
}
