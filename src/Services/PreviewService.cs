using Avalonia.Media.Imaging;
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Loads the large preview of one file: images decoded as the thumbnails are, with their EXIF
/// orientation, vectors rendered, videos from one frame taken by ffmpeg. Previews are kept in the
/// disk cache.
/// </summary>
public sealed class PreviewService : IPreviewService
{
    /// <summary>Images decode to this width in pixels; a video frame fits in this square.</summary>
    private const int PreviewSize = 800;

    private readonly VideoFrameExtractor _frames;
    private readonly PreviewDiskCache _cache;
    private readonly IVectorRasterizer _rasterizer;

    public PreviewService(VideoFrameExtractor frames, PreviewDiskCache cache, IVectorRasterizer rasterizer)
    {
        _frames = frames;
        _cache = cache;
        _rasterizer = rasterizer;
    }

    /// <summary>
    /// Never throws: a file that cannot be read gives Failure, a cancelled load Empty.
    /// </summary>
    public async Task<PreviewResult> LoadAsync(FileRowItem file, CancellationToken ct)
    {
        var path = file.FilePath;
        try
        {
            var preview = await Task.Run(() => _cache.TryLoad(path), ct);
            if (preview is null)
            {
                preview = file.IsVideo
                    ? await LoadVideoFrameAsync(path, ct)
                    : await Task.Run(() => ThumbnailService.DecodeImage(path, PreviewSize, _rasterizer), ct);
                if (preview is null) return PreviewResult.Failure();
                await _cache.StoreAsync(path, preview, ct);
            }
            return PreviewResult.Success(preview);
        }
        catch (OperationCanceledException)
        {
            return PreviewResult.Empty;
        }
        catch (Exception)
        {
            return PreviewResult.Failure();
        }
    }

    private async Task<Bitmap?> LoadVideoFrameAsync(string path, CancellationToken ct)
    {
        var jpeg = await _frames.ExtractFrameAsync(path, ct, VideoFrameExtractor.BuildScaleFilter(PreviewSize, PreviewSize));
        if (jpeg is null) return null;
        using var stream = new MemoryStream(jpeg);
        return new Bitmap(stream);
    }
}
