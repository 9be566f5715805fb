using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Local media catalog: one <c>media_files</c> row per file seen in a folder.
/// </summary>
public interface IMediaCatalogService
{
    /// <summary>
    /// Reconcile DB rows against what is actually in the folder and return the folder's
    /// snapshot list.
    /// </summary>
    Task<IReadOnlyList<MediaFileSnapshot>> SyncFolderAsync(string folderPath, IReadOnlyList<string> filesOnDisk, CancellationToken ct = default);

    /// <summary>Every row for a folder.</summary>
    Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(string folderPath, CancellationToken ct = default);

    /// <summary>Just the named rows of a folder.</summary>
    Task<IReadOnlyList<MediaFileSnapshot>> GetSnapshotsAsync(string folderPath, IReadOnlyCollection<string> fileNames, CancellationToken ct = default);

    /// <summary>
    /// Just the rows for these file names, any folder.
    /// </summary>
    Task<IReadOnlyList<MediaFileSnapshot>> FindByFileNamesAsync(IReadOnlyCollection<string> fileNames, CancellationToken ct = default);
}
