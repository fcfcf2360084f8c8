using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Adapters.WinFsp;

/// <summary>
/// Registers the WinFsp mount adapter. Registered unconditionally: the adapter reports itself
/// unavailable on non-Windows hosts or when WinFsp is not installed.
/// </summary>
public sealed class WinFspAdapterModule : IModule
{
    public void RegisterServices(IServiceCollection services)
    {
        // One adapter instance serves every mount. Whether WinFsp can actually be used is decided
        // later, by CheckAvailability.
        services.AddSingleton<IMountAdapter, WinFspMountAdapter>();
    }

    public void RegisterViews(IServiceCollection services)
    {
        // A mount adapter has no views.
    }
}
