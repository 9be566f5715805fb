using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Opens media files and extracts their persisted content. Decoding touches the file, so it
/// must not run on the UI thread.
/// </summary>
public interface IMediaContentReader
{
    /// <summary>
    /// Batch form: one result per readable path, in input order.
    /// </summary>
    Task<IReadOnlyList<MediaContentInfo>> ReadFullMetadataBatchAsync(IReadOnlyList<string> mediaPaths, CancellationToken ct = default);
}
