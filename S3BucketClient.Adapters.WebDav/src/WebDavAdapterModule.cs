using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Adapters.WebDav;

/// <summary>
/// Registers the WebDAV mount adapter, which needs no driver and so is available on every system.
/// </summary>
public sealed class WebDavAdapterModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IMountAdapter, WebDavMountAdapter>();
    }

    public void RegisterViews(IServiceCollection services)
    {
    }
}
