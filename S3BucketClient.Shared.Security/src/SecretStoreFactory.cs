using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Shared.Security;

public static class SecretStoreFactory
{
    /// <summary>The secret store of this user: a file store in <see cref="AppPaths.SecretsDirectory"/>.</summary>
    public static ISecretStore Create() => new FileSecretStore(AppPaths.SecretsDirectory);
}
