/*
 * Registers the navigation services as singletons, so every consumer resolving them from one
 * container gets the same instances.
 */
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Services.Navigation;

namespace Valdazo.Composition;

internal static class NavigationRegistrations
{
    internal static IServiceCollection AddNavigation(this IServiceCollection services)
    {
        // One NavigationService instance serves both interfaces through the two
        // forwarding registrations below.
        services.AddSingleton<NavigationService>();
        services.AddSingleton<INavigationService>(sp => sp.GetRequiredService<NavigationService>());
        services.AddSingleton<INavigationHost>(sp => sp.GetRequiredService<NavigationService>());
        // SettingsNavigator is a separate singleton, not another view of NavigationService.
        services.AddSingleton<ISettingsNavigator, SettingsNavigator>();

        return services;
    }
}
