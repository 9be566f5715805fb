/*
 * Registers the upload stack as singletons: the shipped preset catalog, connection and credential
 * storage, transport and connection testing, then planning, runtime, queue and overview services.
 * Those are shared with a hosted orchestrator that the host starts.
 */
using Valdazo.Services.Upload;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

internal static class UploadRegistrations
{
    internal static IServiceCollection AddUpload(this IServiceCollection services)
    {
        // Shipped stock presets.
        services.AddSingleton<StockPresetCatalog>(StockPresetCatalog.Shipped);

        // Stock connections and their credentials.
        services.AddSingleton<StockConnectionStore>();
        services.AddSingleton<IStockCredentialStore, KeychainStockCredentialStore>();
        services.AddSingleton<IEffectiveConnectionProvider, EffectiveConnectionProvider>();
        services.AddSingleton<IUploadTransportFactory, UploadTransportFactory>();
        services.AddSingleton<IStockConnectionTester, StockConnectionTester>();
        services.AddSingleton<StockConnectionEditor>();

        services.AddSingleton<StockCredentialQueue>();

        // Upload planning, runtime, queue and overview, driven by the hosted
        // orchestrator.
        services.AddSingleton<UploadPlanService>();
        services.AddSingleton<UploadRuntime>();
        services.AddSingleton<UploadQueueService>();
        services.AddSingleton<UploadOverviewService>();
        // A single default options object is handed to the container, so every consumer sees the
        // same settings.
        services.AddSingleton(new UploadEngineOptions());
        // The host calls StartAsync on this service when the host starts; only resolving services
        // from the container does not run it.
        services.AddHostedService<UploadOrchestrator>();

        return services;
    }
}
