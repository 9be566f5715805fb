using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Prepares a media file's payload for sending.
/// </summary>
public interface IMediaPayloadPreparer
{
    /// <summary>
    /// Prepares one file's payload; the result goes to IR2UploadService.
    /// </summary>
    Task<MediaPayload> PrepareAsync(string mediaPath, CancellationToken ct = default);
}
