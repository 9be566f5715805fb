/*
 * Registers three typed HTTP clients. The generation-run and account clients use the API base
 * address and send every request through AuthDelegatingHandler. The handler is resolved from the
 * container, so AddAuth must also run on this collection.
 */
using System;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

internal static class ExternalApiRegistrations
{
    internal static IServiceCollection AddExternalApis(this IServiceCollection services)
    {
        // The upload client gets neither the base address nor the auth handler.
        services.AddHttpClient<IR2UploadService, R2UploadService>();
        services.AddHttpClient<IGenerationRunApiClient, GenerationRunApiClient>(client =>
            client.BaseAddress = new Uri(ApiConstants.BaseUrl))
            .AddHttpMessageHandler<AuthDelegatingHandler>();
        services.AddHttpClient<IAccountApiClient, AccountApiClient>(client =>
            client.BaseAddress = new Uri(ApiConstants.BaseUrl))
            .AddHttpMessageHandler<AuthDelegatingHandler>();

        return services;
    }
}
