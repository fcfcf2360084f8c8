using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using S3BucketClient.Modules.Connections.Contracts;
using S3BucketClient.Modules.FileSystem.Application;
using S3BucketClient.Modules.FileSystem.Application.Abstractions;
using S3BucketClient.Modules.FileSystem.Application.Services;
using S3BucketClient.Modules.FileSystem.Contracts;
using S3BucketClient.Modules.FileSystem.Infrastructure.Cache;
using S3BucketClient.Modules.FileSystem.Infrastructure.Remote;
using S3BucketClient.Modules.FileSystem.Infrastructure.Storage;
using S3BucketClient.Shared.Modularity;
using S3BucketClient.Shared.Persistence;

namespace S3BucketClient.Modules.FileSystem;

/// <summary>
/// Registers the file system module: bucket and file server connections opened as file systems, the
/// connection tester and the bucket lister. The licence service, the password prompt and the trust
/// prompt are left to the container, which hands them in where their modules registered them.
/// </summary>
public sealed class FileSystemModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        services.TryAddSingleton(provider =>
            provider.GetService<IConfiguration>()?.GetSection("FileSystem").Get<FileSystemOptions>() ?? new FileSystemOptions());
        services.TryAddSingleton(TimeProvider.System);

        services.AddSingleton<S3ObjectStorageClientFactory>();
        services.AddSingleton<AzureBlobStorageClientFactory>();
        services.AddSingleton<ObjectStorageClientFactory>();
        services.AddSingleton<IObjectStorageClientFactory>(provider => provider.GetRequiredService<ObjectStorageClientFactory>());
        services.AddSingleton<IBucketLister>(provider => provider.GetRequiredService<ObjectStorageClientFactory>());

        services.AddSingleton<IContentCacheFactory, DiskContentCacheFactory>();
        services.AddSingleton<IServerTrustStore>(provider =>
            new JsonServerTrustStore(AppPaths.KnownServersFilePath, provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IRemoteFileProtocolFactory, RemoteFileProtocolFactory>();

        services.AddSingleton<S3ConnectionTester>();
        services.AddSingleton<FileServerConnectionTester>();
        services.AddSingleton<IConnectionTester, ConnectionTester>();

        services.AddSingleton<IBucketFileSystemFactory, BucketFileSystemFactory>();
    }

    public void RegisterViews(IServiceCollection services)
    {
    }
}
