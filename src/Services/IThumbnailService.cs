using Avalonia.Media.Imaging;

namespace Valdazo.Services;

public interface IThumbnailService
{
    /// <summary>
    /// Queues and decodes the thumbnail off the calling thread; <paramref name="onReady"/> runs on the UI thread once the bitmap exists.
    /// </summary>
    void Request(string filePath, bool isVideo, CancellationToken ct, Action<Bitmap?> onReady);

    /// <summary>Drop every queued (not yet in-flight) thumbnail job.</summary>
    void ClearQueue();

    /// <summary>Size of the thumbnail cache on disk.</summary>
    long GetDiskCacheSizeBytes();

    /// <summary>
    /// Removes the cached thumbnails on disk; GetDiskCacheSizeBytes reports how much space they
    /// take.
    /// </summary>
    void ClearDiskCache();
}
