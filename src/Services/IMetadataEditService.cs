/*
 * Saves edited metadata for one file in a folder, photo or video.
 */
using Valdazo.Models;

namespace Valdazo.Services;

public interface IMetadataEditService
{
    Task SaveEditAsync(string folderPath, string filePath, bool isVideo, MediaMetadata metadata, CancellationToken ct = default);
}
