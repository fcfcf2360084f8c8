namespace S3BucketClient.Modules.FileSystem.Contracts;

/// <summary>
/// The reason a file-system operation failed.
/// </summary>
public enum FileSystemError
{
    /// <summary>
    /// NotFound is the zero value, so a default-initialized FileSystemError reads as NotFound;
    /// there is no member meaning success.
    /// </summary>
    NotFound,
    AlreadyExists,
    NotADirectory,
    IsADirectory,
    /// <summary>A folder still has entries in it, so <c>Delete</c> without recursion was refused.</summary>
    DirectoryNotEmpty,
    InvalidPath,
    AccessDenied,
    InvalidHandle,
    NotSupported,
    /// <summary>Anything else that failed at the remote (network, throttling, server-side errors).</summary>
    IoError,
    /// <summary>This connection is encrypted and the session has no password for it.</summary>
    EncryptionPasswordRequired,
    /// <summary>The password for this encrypted connection was rejected.</summary>
    EncryptionPasswordWrong
}
