/*
 * Turns one media file into a single JPEG-labelled payload sized to fit a 1024 by 720 box. Videos
 * have frames extracted with a matching scale filter, and ContactSheetComposer combines them into
 * one image. SVG files are rasterized through the injected rasterizer on a thread-pool thread.
 * Every other format is loaded and resized with ImageSharp. Each branch ends with a byte array
 * that is wrapped with a .jpg file name and the image/jpeg content type.
 */
using System.Threading;
using Valdazo.Models;
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Processing;

namespace Valdazo.Services;

public sealed class MediaPayloadPreparer : IMediaPayloadPreparer
{
    /// <summary>
    /// These are the long and short edges of the bounding box, not a fixed width and height, so
    /// portrait sources get a 720-wide by 1024-tall box.
    /// </summary>
    private const int PayloadLongEdge = 1024;
    private const int PayloadShortEdge = 720;
    private const int ImageJpegQuality = 85;
    private const string JpegContentType = "image/jpeg";

    private readonly VideoFrameExtractor _videoExtractor;
    private readonly IVectorRasterizer _rasterizer;
    private readonly ILogger<MediaPayloadPreparer> _logger;

    public MediaPayloadPreparer(
        VideoFrameExtractor videoExtractor,
        IVectorRasterizer rasterizer,
        ILogger<MediaPayloadPreparer> logger)
    {
        _videoExtractor = videoExtractor;
        _rasterizer = rasterizer;
        _logger = logger;
    }

    public async Task<MediaPayload> PrepareAsync(string mediaPath, CancellationToken ct = default)
    {
        // The name always gets a .jpg extension, so "clip.mp4" becomes "clip.jpg", matching the
        // content type every branch is labelled with.
        var fileName = Path.ChangeExtension(Path.GetFileName(mediaPath), ".jpg");
        byte[] bytes;
        if (MediaProcessor.IsVideo(mediaPath))
        {
            _logger.LogInformation(
                "Extracting AI payload frames from video: {File}",
                fileName);
            var frames = await _videoExtractor.ExtractFramesAsync(
                mediaPath,
                ct,
                VideoFrameExtractor.BuildScaleFilter(PayloadLongEdge, PayloadShortEdge));
            // An empty frame list throws instead of producing an empty sheet.
            if (frames.Count == 0)
                throw new InvalidOperationException(
                    $"Could not extract any frame from {fileName}.");
            bytes = ContactSheetComposer.Compose(frames);
        }
        else if (MediaProcessor.IsSvg(mediaPath))
        {
            _logger.LogInformation(
                "Rasterizing SVG AI payload: {File}",
                fileName);
            // Rendering is synchronous, so it is pushed to the thread pool; the token only stops
            // the work if cancelled before it is scheduled.
            bytes = await Task.Run(
                () => _rasterizer.RenderSvgToJpeg(
                    mediaPath,
                    PayloadLongEdge,
                    PayloadShortEdge,
                    ImageJpegQuality),
                ct);
        }
        else
        {
            _logger.LogInformation("Preparing AI image payload: {File}", fileName);
            bytes = await LoadAndResizeImageAsync(mediaPath, ct);
        }

        return new MediaPayload(fileName, JpegContentType, bytes);
    }

    public static async Task<byte[]> LoadAndResizeImageAsync(
        string imagePath,
        CancellationToken ct = default)
    {
        using var image = await Image.LoadAsync(imagePath, ct);
        // Square images count as landscape. For example, 3000x2000 gets the 1024x720 box, and Max
        // mode keeps the aspect ratio, giving about 1024x683.
        var landscape = image.Width >= image.Height;
        var boxWidth = landscape ? PayloadLongEdge : PayloadShortEdge;
        var boxHeight = landscape ? PayloadShortEdge : PayloadLongEdge;
        image.Mutate(x => x.Resize(
            new ResizeOptions
            {
                Size = new SixLabors.ImageSharp.Size(boxWidth, boxHeight),
                Mode = ResizeMode.Max,
            }));
        using var ms = new MemoryStream();
        await image.SaveAsJpegAsync(
            ms,
            new JpegEncoder { Quality = ImageJpegQuality },
            ct);
        // ToArray copies the buffer out before the stream is disposed.
        return ms.ToArray();
    }
}
