/*
 * Registers the media-processing services as singletons on the container: metadata and frame
 * tools, SVG rasterizing, payload preparation, the disk-backed preview cache and the preview
 * service. It also registers the stock CSV export formats and the export service that consumes
 * them, then returns the same collection so module calls chain.
 */
using Valdazo.Services;
using Valdazo.Services.Export;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Composition;

internal static class ProcessingRegistrations
{
    internal static IServiceCollection AddProcessing(this IServiceCollection services)
    {
        services.AddSingleton<ExifToolService>();
        services.AddSingleton<VideoFrameExtractor>();

        // Vector (SVG) rasterization and media payload preparation. The concrete
        // preparer is also resolvable as itself, sharing the same instance.
        services.AddSingleton<IVectorRasterizer, SvgRasterizer>();
        services.AddSingleton<IMediaPayloadPreparer, MediaPayloadPreparer>();
        // Going through the interface key keeps one instance for both keys; a plain
        // AddSingleton<MediaPayloadPreparer>() would build a second, separate object.
        services.AddSingleton(sp => (MediaPayloadPreparer)sp.GetRequiredService<IMediaPayloadPreparer>());

        // Disk-backed preview cache, created explicitly so it is registered once.
        services.AddSingleton(_ => new PreviewDiskCache());

        services.AddSingleton<IPreviewService, PreviewService>();

        // Stock CSV export formats.
        services.AddSingleton<ICsvExportFormat, AdobeStockCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, DreamstimeCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, ShutterstockCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, DepositphotosCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, Rf123CsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, FreepikCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, PixtaCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, VecteezyCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, MicrostockCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, IStockCsvExportFormat>();
        services.AddSingleton<ICsvExportFormat, Pond5CsvExportFormat>();
        // Resolving one ICsvExportFormat returns this last registration, while
        // IEnumerable<ICsvExportFormat> yields all twelve formats in the order listed here.
        services.AddSingleton<ICsvExportFormat, GettyImagesCsvExportFormat>();

        services.AddSingleton<IMediaExportService, MediaExportService>();

        return services;
    }
}
