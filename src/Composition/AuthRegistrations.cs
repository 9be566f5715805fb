/*
 * Registers the authentication services as singletons and a typed API client whose base address is
 * ApiConstants.BaseUrl. AuthDelegatingHandler is registered as transient so each HTTP client
 * pipeline the factory builds gets its own handler instance.
 */
using System;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

internal static class AuthRegistrations
{
    /// <summary>
    /// Returns the same collection so registration calls can be chained.
    /// </summary>
    internal static IServiceCollection AddAuth(this IServiceCollection services)
    {
        services.AddSingleton<ITokenStore, MsalTokenStore>();
        services.AddSingleton<IAuthService, AuthService>();
        services.AddSingleton<IBrowserAuthService, BrowserAuthService>();

        // Auth handler
        services.AddTransient<AuthDelegatingHandler>();

        // Valdazo API client
        services.AddHttpClient<IValdazoAuthApiClient, ValdazoAuthApiClient>(client =>
            client.BaseAddress = new Uri(ApiConstants.BaseUrl));

        return services;
    }
}
