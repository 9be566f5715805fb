using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Writes metadata into the media file itself, separate from the catalog record.
/// </summary>
public interface IMetadataWriter
{
    /// <summary>
    /// Writes the metadata into the media file.
    /// </summary>
    Task WriteMetadataAsync(string mediaPath, MediaMetadata metadata, bool isVideo, CancellationToken ct = default);
}
