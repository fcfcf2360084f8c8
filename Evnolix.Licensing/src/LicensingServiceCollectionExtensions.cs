using Evnolix.Licensing.Identity;
using Evnolix.Licensing.Persistence;
using Evnolix.Licensing.Server;
using Evnolix.Licensing.Tokens;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Evnolix.Licensing;

/// <summary>Registers the license manager and its dependencies.</summary>
public static class LicensingServiceCollectionExtensions
{
    /// <summary>Adds license activation, storage, server communication and offline verification.</summary>
    /// <param name="services">The service collection to update.</param>
    /// <param name="configure">Configures License Server details and local license storage.</param>
    /// <returns>A builder for optional application entitlement registrations.</returns>
    public static LicensingBuilder AddLicensing(
        this IServiceCollection services,
        Action<IServiceProvider, LicensingOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);

        // Options are built when first resolved, so configure can read other services and Validate
        // throws then, not at registration. With TryAdd the first AddLicensing call's configure
        // delegate wins.
        services.TryAddSingleton(serviceProvider =>
        {
            var options = new LicensingOptions();
            configure(serviceProvider, options);
            options.Validate();
            return options;
        });
        // Registered only if absent, so a test clock added earlier is kept.
        services.TryAddSingleton(TimeProvider.System);
        // Reads ServerTimeout from options, so creating this client also builds and validates the
        // options.
        services.AddHttpClient("Evnolix.Licensing.Server")
            .ConfigureHttpClient((serviceProvider, client) =>
                client.Timeout = serviceProvider.GetRequiredService<LicensingOptions>().ServerTimeout);

        // TryAdd lets an application replace any of these by registering its own implementation
        // before calling AddLicensing.
        services.TryAddSingleton<ILicenseRepository, JsonLicenseRepository>();
        services.TryAddSingleton<ILicenseServerClient, HttpLicenseServerClient>();
        services.TryAddSingleton<ILicenseTokenVerifier, EcdsaLicenseTokenVerifier>();
        services.TryAddSingleton<IClientIdentityProvider, ClientIdentityProvider>();
        services.TryAddSingleton<LicenseManager>();
        // Both interfaces resolve to the one LicenseManager singleton, so manager calls and status
        // reads share the same state.
        services.TryAddSingleton<ILicenseManager>(serviceProvider =>
            serviceProvider.GetRequiredService<LicenseManager>());
        services.TryAddSingleton<ILicenseStatusProvider>(serviceProvider =>
            serviceProvider.GetRequiredService<LicenseManager>());

        return new LicensingBuilder(services);
    }

    /// <summary>Adds license activation, storage, server communication and offline verification.</summary>
    /// <param name="services">The service collection to update.</param>
    /// <param name="configure">Configures License Server details and local license storage.</param>
    /// <returns>A builder for optional application entitlement registrations.</returns>
    public static LicensingBuilder AddLicensing(
        this IServiceCollection services,
        Action<LicensingOptions> configure)
    {
        // The services null check happens in the overload called below.
        ArgumentNullException.ThrowIfNull(configure);
        return services.AddLicensing((_, options) => configure(options));
    }
}

/// <summary>Configures optional entitlement registrations for an application.</summary>
public sealed class LicensingBuilder
{
    internal LicensingBuilder(IServiceCollection services) => Services = services;

    /// <summary>The underlying service collection.</summary>
    public IServiceCollection Services { get; }

    /// <summary>
    /// Maps Licensing State to an application's complete, typed entitlement object.
    /// </summary>
    public LicensingBuilder AddEntitlements<TEntitlements>(
        Func<LicenseStatus, TEntitlements> policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        // Plain AddSingleton, so registering the same TEntitlements twice makes the last policy
        // the one resolved.
        Services.AddSingleton<ILicenseEntitlements<TEntitlements>>(serviceProvider => new LicenseEntitlements<TEntitlements>(
            serviceProvider.GetRequiredService<ILicenseStatusProvider>(),
            policy));
        return this;
    }
}
