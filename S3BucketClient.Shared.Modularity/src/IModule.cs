using Microsoft.Extensions.DependencyInjection;

namespace S3BucketClient.Shared.Modularity;

/// <summary>
/// Contract for platform modules. Each module bundles a feature area with its
/// service registrations and view registrations. The Shared project has no
/// platform dependencies and may only use DI abstractions.
/// </summary>
public interface IModule
{
    /// <summary>
    /// Registers the module's view models and application service implementations.
    /// </summary>
    void RegisterServices(IServiceCollection services);

    /// <summary>
    /// Registers the module's views.
    /// </summary>
    void RegisterViews(IServiceCollection services);

    /// <summary>
    /// Optional: the module offers a menu entry. Returns an empty collection by default.
    /// </summary>
    IEnumerable<MenuEntry> GetMenuEntries() => [];
}

/// <summary>
/// A menu entry offered by a module.
/// </summary>
public record MenuEntry(string Title, string Icon, Type ViewModelType);
