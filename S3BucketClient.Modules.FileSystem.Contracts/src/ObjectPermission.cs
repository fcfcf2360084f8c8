namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>What a grantee is allowed on a file.</summary>
public enum ObjectPermission
{
    /// <summary>
    /// Read is the zero value, so a default-initialized permission means Read.
    /// </summary>
    Read,
    Write,
    ReadAcl,
    WriteAcl,
    FullControl
}
