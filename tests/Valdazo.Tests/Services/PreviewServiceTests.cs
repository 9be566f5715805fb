using System.Diagnostics;
using Avalonia;
using Avalonia.Headless.XUnit;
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
        // A 2-second 320×240 clip at 10 frames per second.
        using (var ffmpeg = Process.Start("ffmpeg",
            ["-v", "error", "-f", "lavfi", "-i", "testsrc=duration=2:size=320x240:rate=10", "-pix_fmt", "yuv420p", video]))
            await ffmpeg.WaitForExitAsync();
        // The cache lives under the local data folder, here a fresh one.
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The variable is restored right after the cache is built, so the test relies on the cache
        // taking its folder at construction.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        var cache = new PreviewDiskCache();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        var previews = new PreviewService(new VideoFrameExtractor(NullLogger<VideoFrameExtractor>.Instance), cache, new SvgRasterizer());

        var result = await previews.LoadAsync(new FileRowItem { FilePath = video, IsVideo = true }, CancellationToken.None);

        Assert.False(result.Failed);
        // The preview frame keeps the video's full size.
        Assert.Equal(new PixelSize(320, 240), result.Bitmap!.PixelSize);
        Assert.True(cache.GetSizeBytes() > 0);
        cache.Clear();
        Assert.Equal(0, cache.GetSizeBytes());
    }
}
