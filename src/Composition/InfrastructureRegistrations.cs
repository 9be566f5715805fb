/*
 * Registers the app's local infrastructure: clock, persistence, media metadata and catalog
 * services, update and connectivity checks, the SQLite context factory, and the hosted background
 * services. Almost everything is a singleton. Where one class serves several interfaces, the class
 * is registered once and each interface is a lambda forwarding to it, so all of them share one
 * instance. Registering also has a side effect on disk: the app data directory is created here,
 * before the container is built.
 */
using System;
using System.IO;
using Valdazo.Data;
using Valdazo.Services;
using Valdazo.Services.NewBadges;
using Valdazo.ViewModels;
using Valdazo.Views;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdazo.Composition;

internal static class InfrastructureRegistrations
{
    internal static IServiceCollection AddInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<PersistenceService>();
        services.AddSingleton<IThumbnailService, ThumbnailService>();
        // Resolving the concrete ThumbnailService returns the same instance as IThumbnailService,
        // not a second copy.
        services.AddSingleton(sp => (ThumbnailService)sp.GetRequiredService<IThumbnailService>());
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<IExternalLauncher, ExternalLauncher>();
        services.AddSingleton<FolderPicker>();
        services.AddSingleton<IFolderPicker>(sp => sp.GetRequiredService<FolderPicker>());
        // A factory is needed because the container can't supply a CancellationToken itself.
        // Passing ApplicationStopping lets the service see cancellation once host shutdown begins.
        services.AddSingleton(sp => new UpdateService(sp.GetRequiredService<ILogger<UpdateService>>(), sp.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping));
        services.AddSingleton<ManualUpdateCheck>();
        services.AddSingleton<IAboutDialog, AboutDialog>();
        services.AddHostedService<UpdateBackgroundService>();
        services.AddSingleton<ConnectivityService>();
        services.AddHostedService<ConnectivityBackgroundService>();

        // This runs during composition, so the directory exists before NewBadgeStore, which is
        // given this path, is constructed. A failure throws here rather than at first use.
        Directory.CreateDirectory(ValdazoPaths.AppDataDirectory);

        // AppVersion.Current is read once, at registration, and that fixed value is shared.
        services.AddSingleton(new RunningAppVersion(AppVersion.Current));
        services.AddSingleton<INewBadgeStore>(sp => new NewBadgeStore(
            sp.GetRequiredService<ILogger<NewBadgeStore>>(),
            ValdazoPaths.AppDataDirectory));

        services.AddSingleton<SqlitePragmaInterceptor>();
        // The factory is a singleton so singleton services can hold it. The options use the
        // compiled model, the SQLite file at DatabasePath, and the interceptor resolved from the
        // container.
        services.AddDbContextFactory<ValdazoDbContext>(
            (sp, options) => options.UseModel(Data.CompiledModels.ValdazoDbContextModel.Instance)
                .UseSqlite($"Data Source={ValdazoPaths.DatabasePath}")
                .AddInterceptors(sp.GetRequiredService<SqlitePragmaInterceptor>()),
            ServiceLifetime.Singleton);

        // Both metadata interfaces forward to the ExifToolService registration rather than
        // constructing their own reader and writer.
        services.AddSingleton<IMediaContentReader>(sp =>
            sp.GetRequiredService<ExifToolService>());
        services.AddSingleton<IMetadataWriter>(sp =>
            sp.GetRequiredService<ExifToolService>());
        services.AddSingleton<MetadataWriteGate>();
        services.AddSingleton<MediaCatalogService>();
        // The catalog and its metadata-write interface share one MediaCatalogService instance.
        services.AddSingleton<IMediaCatalogService>(sp =>
            sp.GetRequiredService<MediaCatalogService>());
        services.AddSingleton<ICatalogMetadataWrites>(sp =>
            sp.GetRequiredService<MediaCatalogService>());
        services.AddSingleton<IMetadataEditService, MetadataEditService>();
        services.AddSingleton<IFolderConfigService, FolderConfigService>();
        services.AddSingleton<ILocalIdGenerator, UuidV7LocalIdGenerator>();
        services.AddSingleton<IRunStatusBroadcaster, RunStatusBroadcaster>();
        services.AddSingleton<IMediaMetadataEvents, MediaMetadataEvents>();
        services.AddSingleton<IRecentFoldersService, RecentFoldersService>();
        services.AddSingleton<TrayIconService>();
        services.AddSingleton<ITrayController>(sp =>
            sp.GetRequiredService<TrayIconService>());
        services.AddSingleton<LocalRunService>();
        services.AddSingleton<WorkflowTickSignal>();
        services.AddSingleton<BackgroundUploadService>();
        services.AddSingleton<JobStatusReducer>();
        services.AddSingleton<JobStatusPoller>();
        services.AddSingleton<ResultApplyService>();
        services.AddSingleton<BackgroundMediaWorkflowService>();
        // The host starts hosted services in registration order, so the update and connectivity
        // services start before the media workflow and server sync services.
        services.AddHostedService<MediaWorkflowBackgroundService>();
        services.AddHostedService<ServerSyncBackgroundService>();

        return services;
    }
}
