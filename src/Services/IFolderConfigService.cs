using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Loads and saves the per-folder job configuration.
/// </summary>
public interface IFolderConfigService
{
    /// <summary>
    /// Loads the settings for one folder, keyed by its path.
    /// </summary>
    Task<JobConfig> LoadAsync(string folderPath, CancellationToken ct = default);
    Task SaveAsync(string folderPath, JobConfig config, CancellationToken ct = default);
}
