using Avalonia.Media.Imaging;
using Valdazo.Data;

namespace Valdazo.Services;

/// <summary>
/// Disk cache of the large previews, keyed like the thumbnail cache by path, write time and
/// length, so an edited file gets a new entry. Past its size limit the oldest entries go.
/// </summary>
public sealed class PreviewDiskCache
{
    private const long MaxSizeBytes = 256L * 1024 * 1024;

    private readonly string _directory = ValdazoPaths.PreviewCacheDirectory;

    public PreviewDiskCache()
    {
        Directory.CreateDirectory(_directory);
    }

    public long GetSizeBytes() => DiskCacheMaintenance.GetDirectorySize(_directory);

    public void Clear() => DiskCacheMaintenance.ClearDirectory(_directory);

    /// <summary>
    /// Null when no preview is stored for the file as it is now, or the stored one cannot be read.
    /// </summary>
    internal Bitmap? TryLoad(string filePath)
    {
        var cachePath = CachePathFor(filePath);
        if (!File.Exists(cachePath)) return null;
        try
        {
            using var fs = File.OpenRead(cachePath);
            return new Bitmap(fs);
        }
        catch { return null; }
    }

    internal async Task StoreAsync(string filePath, Bitmap preview, CancellationToken ct)
    {
        await ThumbnailService.SaveToDiskCacheAsync(preview, CachePathFor(filePath), ct);
        DiskCacheMaintenance.EnforceSizeLimit(_directory, MaxSizeBytes);
    }

    private string CachePathFor(string filePath)
        => Path.Combine(_directory, ThumbnailService.ComputeCacheKey(filePath) + ".jpg");
}
