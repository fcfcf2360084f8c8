/*
 * Registers two singleton IMountAdapter services, each a MacFuseMountAdapter built with the logger
 * factory resolved from the container: one for the FuseT library and one for MacFuse. Both are
 * registered under the same interface. RegisterViews registers nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Adapters.MacFuse;

public sealed class MacFuseAdapterModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IMountAdapter>(serviceProvider => new MacFuseMountAdapter(
            MacFuseLibrary.FuseT,
            serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        services.AddSingleton<IMountAdapter>(serviceProvider => new MacFuseMountAdapter(
            MacFuseLibrary.MacFuse,
            serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
    }

    public void RegisterViews(IServiceCollection services)
    {
    }
}
