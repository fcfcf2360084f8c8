namespace S3BucketClient.Modules.FileSystem.Infrastructure.Remote;

/// <summary>
/// The steps a server connection passes through. Recorded on the exception, so "could not open" is always
/// accompanied by where the failure sat — not only by a message the reader must guess at.
/// </summary>
internal enum FileServerStage
{
    /// <summary>Reaching the host and port.</summary>
    Reach = 0,

    /// <summary>The handshake: which certificate the server presented, and encryption negotiation.</summary>
    Identity = 1,

    /// <summary>Signing in once connected.</summary>
    SignIn = 2,

    /// <summary>Listing the area the operator asked for.</summary>
    List = 3,
}
