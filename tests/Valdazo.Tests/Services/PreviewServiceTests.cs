/*
 * Runs the preview and thumbnail services in a headless Avalonia app against media that ffmpeg
 * writes into a fresh temporary folder. XDG_DATA_HOME points at that folder only while the
 * cache-owning service is constructed, and is restored right after.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Services;

public class PreviewServiceTests
{
    [AvaloniaFact]
    public async Task LoadAsync_shows_a_frame_of_a_video_and_keeps_it_in_the_cache_until_cleared()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var video = Path.Combine(dir, "clip.mp4");
        // The source is two seconds of ffmpeg's 320x240 test pattern at 10 frames per second.
        // ffmpeg must be on the PATH, and it must exit before the load starts.
        using (var ffmpeg = Process.Start("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x240:rate=10", "-pix_fmt", "yuv420p", video]))
            await ffmpeg.WaitForExitAsync();
        // The cache lives under the local data folder, here a fresh one.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var cache = new PreviewDiskCache();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        var previews = new PreviewService(new VideoFrameExtractor(NullLogger<VideoFrameExtractor>.Instance), cache, new SvgRasterizer());

        var result = await previews.LoadAsync(new FileRowItem { FilePath = video, IsVideo = true }, CancellationToken.None);

        Assert.False(result.Failed);
        // The preview keeps the video's full 320x240 frame size.
        Assert.Equal(new PixelSize(320, 240), result.Bitmap!.PixelSize);
        Assert.True(cache.GetSizeBytes() > 0);
        cache.Clear();
        Assert.Equal(0, cache.GetSizeBytes());
    }

    [AvaloniaFact]
    public async Task A_shown_thumbnail_stays_drawable_after_more_thumbnails_push_it_out_of_the_memory_cache()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The frames are written as 001.png to 600.png, and the zero padding lets Order() visit
        // them in number order.
        using (var ffmpeg = Process.Start("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "color=red:size=16x16", "-frames:v", "600", Path.Combine(dir, "%03d.png")]))
            await ffmpeg.WaitForExitAsync();
        var localData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        using var thumbnails = new ThumbnailService(new SvgRasterizer());
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", localData);

        // A row keeps the first thumbnail it was handed while the other 599 files load.
        Bitmap? shown = null;
        foreach (var file in Directory.GetFiles(dir, "*.png").Order())
        {
            var ready = new TaskCompletionSource<Bitmap>();
            // Each request is awaited before the next one starts, so files load one at a time
            // while the first bitmap is held.
            thumbnails.Request(file, false, CancellationToken.None, ready.SetResult);
            var bitmap = await ready.Task;
            shown ??= bitmap;
        }

        Assert.Equal(72, shown!.PixelSize.Width);
    }
}
