using System;

namespace S3BucketClient.Shared.Cryptography;

/// <summary>
/// The filename-encryption options of an rclone crypt remote, with the same names and defaults as
/// rclone's own options.
/// </summary>
public sealed record RcloneCryptSettings(
    RcloneNameMode NameMode = RcloneNameMode.Standard,
    RcloneNameEncoding NameEncoding = RcloneNameEncoding.Base32,
    bool EncryptDirectoryNames = true,
    string Suffix = ".bin")
{
    /// <summary>rclone's default suffix for encrypted file names when name encryption is off.</summary>
    public const string DefaultSuffix = ".bin";

    /// <summary>The suffix normalized as rclone does and with the <c>none</c> sentinel removed.</summary>
    public string EffectiveSuffix => NormalizeSuffix(Suffix);

    /// <summary>
    /// Normalizes a suffix: <c>none</c> means no suffix and a suffix without a leading dot is given one.
    /// </summary>
    public static string NormalizeSuffix(string suffix)
    {
        if (suffix == null) return DefaultSuffix;
        // Only "none", in any letter case, gives an empty suffix; a null suffix falls back to
        // ".bin" instead.
        if (suffix.Equals("none", StringComparison.OrdinalIgnoreCase)) return "";
        // For example "bin" becomes ".bin", while ".bin" is kept as it is.
        return suffix.StartsWith('.') ? suffix : "." + suffix;
    }
}
