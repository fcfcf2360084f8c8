/*
 * Registers the FUSE mount adapter as the single shared `IMountAdapter` implementation in the
 * dependency injection container.
 */
using Microsoft.Extensions.DependencyInjection;
using S3BucketClient.Modules.Mounting.Contracts;
using S3BucketClient.Shared.Modularity;

namespace S3BucketClient.Adapters.Fuse;

public sealed class FuseAdapterModule : IModule
{
	public void RegisterServices(IServiceCollection services)
	{
		services.AddSingleton<IMountAdapter, FuseMountAdapter>();
	}

	public void RegisterViews(IServiceCollection services)
	{
	}
}
