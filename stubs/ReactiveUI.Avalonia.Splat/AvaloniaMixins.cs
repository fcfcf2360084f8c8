// Stand-in for UseReactiveUIWithMicrosoftDependencyResolver from the package
// ReactiveUI.Avalonia.Microsoft.Extensions.DependencyInjection, which is not served here. Written from its one
// caller (the host's Program.BuildAvaloniaApp): it initialises ReactiveUI for Avalonia, builds the application's
// ServiceCollection into a ServiceProvider once Avalonia is set up and hands the provider on. Views registered
// in the collection (IViewFor<T>) are also made known to Splat, whose locator ReactiveUI asks for views.
using Avalonia;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Builder;

namespace ReactiveUI.Avalonia.Splat;

public static class AvaloniaMixins
{
    public static AppBuilder UseReactiveUIWithMicrosoftDependencyResolver(
        this AppBuilder builder,
        Action<IServiceCollection> containerConfig,
        Action<IServiceProvider?>? withResolver = null,
        Action<ReactiveUIBuilder>? withReactiveUIBuilder = null)
    {
        ArgumentNullException.ThrowIfNull(containerConfig);

        return builder
            .UseReactiveUI(reactiveUIBuilder => withReactiveUIBuilder?.Invoke(reactiveUIBuilder))
            .AfterSetup(_ =>
            {
                var services = new ServiceCollection();
                containerConfig(services);
                var serviceProvider = services.BuildServiceProvider();

                foreach (var viewType in services.Select(descriptor => descriptor.ServiceType).Where(IsViewFor).Distinct())
                {
                    global::Splat.AppLocator.CurrentMutable.Register(() => serviceProvider.GetRequiredService(viewType), viewType);
                }

                withResolver?.Invoke(serviceProvider);
            });
    }

    private static bool IsViewFor(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ReactiveUI.Binding.IViewFor<>);
}
