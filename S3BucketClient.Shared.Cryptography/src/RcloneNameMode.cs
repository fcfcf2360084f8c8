namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// Standard is declared first, so it is the default value.
/// </summary>
public enum RcloneNameMode
{
    /// <summary>
    /// Names are encrypted.
    /// </summary>
    Standard,

    /// <summary>
    /// Names are obfuscated.
    /// </summary>
    Obfuscate,

    /// <summary>
    /// Names are left as they are.
    /// </summary>
    Off
}
