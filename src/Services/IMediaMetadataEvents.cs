using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Describes what kind of write changed one media file's metadata.
/// </summary>
public enum MediaMetadataChangeKind
{
    Describing,
    Applied,
    Edited,
    /// <summary>
    /// A scan found new content for a media file and wrote it back to the catalog.
    /// </summary>
    Scanned,
}

/// <summary>
/// Raised by a catalog write that changed one media file's metadata or save state.
/// </summary>
public interface IMediaMetadataEvents
{
    /// <summary>
    /// Handlers run on the thread that calls Raise.
    /// </summary>
    void Raise(MediaMetadataChange change);
    event EventHandler<MediaMetadataChange>? Changed;
}
