using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Navigation;

namespace Valdazo.ViewModels;

/// <summary>
/// Every snapshot query except the name-filtered folder lookup yields an empty array, so bound
/// lists render with no items.
/// </summary>
internal sealed class DesignTimeMediaCatalogService : IMediaCatalogService
{
    public System.Threading.Tasks.Task<IReadOnlyList<MediaFileSnapshot>> SyncFolderAsync(string folderPath, IReadOnlyList<string> filesOnDisk, CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<MediaFileSnapshot>>(Array.Empty<MediaFileSnapshot>());

    public System.Threading.Tasks.Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(string folderPath, CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<MediaFileSnapshot>>(Array.Empty<MediaFileSnapshot>());

    /// <summary>
    /// Throws NotSupportedException, so any design-time view model that calls this overload fails
    /// instead of receiving an empty list.
    /// </summary>
    public System.Threading.Tasks.Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(string folderPath, IReadOnlyCollection<string> fileNames, CancellationToken ct = default)
        => throw new NotSupportedException();

    public System.Threading.Tasks.Task<IReadOnlyList<MediaFileSnapshot>> FindByFileNamesAsync(IReadOnlyCollection<string> fileNames, CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<IReadOnlyList<MediaFileSnapshot>>(Array.Empty<MediaFileSnapshot>());
}

/// <summary>
/// Saving completes immediately and stores nothing, so edits made in a designer preview are
/// discarded.
/// </summary>
internal sealed class DesignTimeMetadataEditService : IMetadataEditService
{
    public System.Threading.Tasks.Task SaveEditAsync(string folderPath, string filePath, bool isVideo, MediaMetadata metadata, CancellationToken ct = default)
        => System.Threading.Tasks.Task.CompletedTask;
}

internal sealed class DesignTimeFolderConfigService : IFolderConfigService
{
    /// <summary>
    /// Returns null, so callers take whatever path they use when a folder has no saved job
    /// configuration.
    /// </summary>
    public System.Threading.Tasks.Task<JobConfig?> LoadAsync(string folderPath, CancellationToken ct = default)
        => System.Threading.Tasks.Task.FromResult<JobConfig?>(null);

    public System.Threading.Tasks.Task SaveAsync(string folderPath, JobConfig config, CancellationToken ct = default)
        => System.Threading.Tasks.Task.CompletedTask;
}
