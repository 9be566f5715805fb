using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Valdazo.Services;

// Extracts still JPEG frames from video files by running the bundled
// ffprobe/ffmpeg binaries at AppContext.BaseDirectory/tools/ffmpeg/<rid>/
// (never PATH).
//
// ExtractFrameAsync takes a single frame at the end time of the first chapter,
// or at 0 when the file has no chapters. ExtractFramesAsync takes one frame per
// point from SelectFramePercentages: [20%, 50%, 80%] for clips of 5s or more,
// [33%, 66%] for shorter clips, and a single frame at 0 when the duration is
// unknown; if none of them succeeds, it falls back to the frame at 0.
// Stderr is captured but only surfaced on failure.
public class VideoFrameExtractor
{
    private readonly ILogger<VideoFrameExtractor> _logger;
    private const double ShortClipThresholdSeconds = 5.0;

    // The bundled binaries' execute bit may not survive installation, so it is
    // set by the app on first use of each binary, lazily through Lazy<string>.
    private readonly Lazy<string> _ffprobePath = new(() => ResolveAndPrepare("ffprobe"));
    private readonly Lazy<string> _ffmpegPath = new(() => ResolveAndPrepare("ffmpeg"));
    private string FfprobePath => _ffprobePath.Value;
    private string FfmpegPath => _ffmpegPath.Value;

    public VideoFrameExtractor(ILogger<VideoFrameExtractor> logger)
    {
        _logger = logger;
    }

    public async Task<byte[]?> ExtractFrameAsync(string videoPath, CancellationToken ct = default, string? scaleFilter = null)
    {
        var chapterSeconds = await GetChapterTimeAsync(videoPath, ct);
        // A file with no chapters, or where ffprobe fails, takes its frame at 0.
        return await ExtractFrameAtTimeAsync(videoPath, chapterSeconds ?? 0.0, scaleFilter, ct);
    }

    public async Task<IReadOnlyList<byte[]>> ExtractFramesAsync(string videoPath, CancellationToken ct = default, string? scaleFilter = null)
    {
        var duration = await GetDurationSecondsAsync(videoPath, ct);
        var percentages = SelectFramePercentages(duration);
        var frames = new List<byte[]>(percentages.Length);

        foreach (var pct in percentages)
        {
            // A duration of 0 means unknown, so the single 0% point maps to 0s; a 10s clip gives
            // frames at 2s, 5s and 8s.
            var seconds = duration > 0 ? duration * pct : 0.0;
            var frame = await ExtractFrameAtTimeAsync(videoPath, seconds, scaleFilter, ct);
            if (frame is not null)
                frames.Add(frame);
        }

        // The fallback is skipped when the duration is unknown, because the loop already tried the
        // frame at 0.
        if (frames.Count == 0 && duration > 0)
        {
            var fallback = await ExtractFrameAtTimeAsync(videoPath, 0.0, scaleFilter, ct);
            if (fallback is not null)
                frames.Add(fallback);
        }

        return frames;
    }

    public static string? BuildScaleFilter(int longEdge, int shortEdge)
    {
        // A non-positive edge disables scaling; callers pass the null straight through as "no
        // -vf".
        if (longEdge <= 0 || shortEdge <= 0) return null;

        // The first scale caps the long edge at longEdge and the short edge at shortEdge without
        // upscaling; the second rounds both sides down to even, as mjpeg/yuv output needs even
        // dimensions.
        return
            $"scale=w='min(if(gte(iw,ih),{longEdge},{shortEdge}),iw)':" +
            $"h='min(if(gte(iw,ih),{shortEdge},{longEdge}),ih)':" +
            $"force_original_aspect_ratio=decrease," +
            $"scale=trunc(iw/2)*2:trunc(ih/2)*2";
    }

    public static double[] SelectFramePercentages(double durationSeconds)
    {
        if (durationSeconds <= 0)
            return [0.0];

        // A 4s clip gives frames at 1.32s and 2.64s; the 5s threshold is exclusive, so exactly 5s
        // takes three frames.
        return durationSeconds < ShortClipThresholdSeconds
            ? [0.33, 0.66]
            : [0.2, 0.5, 0.8];
    }

    private async Task<double> GetDurationSecondsAsync(string videoPath, CancellationToken ct)
    {
        // Any ffprobe failure or missing field reads as 0, which callers treat as an unknown
        // duration.
        using var doc = await RunFfprobeAsync(videoPath, ["-show_entries", "format=duration"], ct);
        if (doc is null)
            return 0;
        if (doc.RootElement.TryGetProperty("format", out var format) &&
            format.TryGetProperty("duration", out var durationElem) &&
            double.TryParse(durationElem.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var duration))
        {
            return duration;
        }

        return 0;
    }

    private async Task<double?> GetChapterTimeAsync(string videoPath, CancellationToken ct)
    {
        using var doc = await RunFfprobeAsync(videoPath, ["-show_chapters"], ct);
        if (doc is null)
            return null;
        if (doc.RootElement.TryGetProperty("chapters", out var chapters) &&
            chapters.GetArrayLength() > 0 &&
            chapters[0].TryGetProperty("end_time", out var endTimeElem) &&
            double.TryParse(endTimeElem.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var end_time))
        {
            return end_time;
        }

        return null;
    }

    // Runs ffprobe as -i <videoPath> ...query... -print_format json -v error and
    // returns the parsed document. A non-zero exit or a malformed document is
    // logged as a warning and yields null.
    private async Task<JsonDocument?> RunFfprobeAsync(string videoPath, string[] query, CancellationToken ct)
    {
        var run = await ToolProcess.RunAsync(FfprobePath,
            ["-i", videoPath, ..query, "-print_format", "json", "-v", "error"], ct);
        if (run.ExitCode == 0)
        {
            try { return JsonDocument.Parse(run.Output); }
            catch (JsonException) { }
        }
        LogFailedRun("ffprobe", videoPath, run);
        return null;
    }

    private async Task<byte[]?> ExtractFrameAtTimeAsync(string videoPath, double seconds, string? scaleFilter, CancellationToken ct)
    {
        // -ss before -i seeks on the input, which is fast; the time is formatted invariantly to
        // three decimals, e.g. 2.5 becomes "2.500".
        var args = new List<string>
        {
            "-v", "error", "-nostats",
            "-ss", seconds.ToString("F3", CultureInfo.InvariantCulture),
            "-i", videoPath,
            "-frames:v", "1",
        };
        if (scaleFilter is not null)
        {
            args.Add("-vf");
            args.Add(scaleFilter);
        }
        // The frame is written as MJPEG to stdout, so the returned bytes are a single JPEG image
        // with no temp file.
        args.AddRange(["-f", "image2pipe", "-vcodec", "mjpeg", "-y", "pipe:1"]);

        var run = await ToolProcess.RunAsync(FfmpegPath, args, ct);
        // A successful exit that wrote nothing (0-byte output) is logged as a failure too.
        if (run.ExitCode != 0 || run.Output.Length == 0)
            LogFailedRun("ffmpeg", videoPath, run);
        // Bytes written before a non-zero exit are still returned.
        return run.Output.Length > 0 ? run.Output : null;
    }

    private void LogFailedRun(string tool, string videoPath, ToolRun run)
        => _logger.LogWarning("{Tool} failed on {File} (exit {ExitCode}): {Error}",
            tool, Path.GetFileName(videoPath), run.ExitCode, run.ErrorTail.Trim());

    // Resolves the bundled binary and sets its execute bit if it is missing
    // (not on Windows). A missing binary throws FileNotFoundException.
    private static string ResolveAndPrepare(string toolName)
    {
        var path = ResolveBinaryPath(toolName);
        EnsureExecutable(path);
        return path;
    }

    private static string ResolveBinaryPath(string toolName)
    {
        // The runtime identifier selects the per-platform folder, e.g.
        // tools/ffmpeg/linux-x64/ffmpeg.
        var rid = RuntimeInformation.RuntimeIdentifier;
        var executable = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"{toolName}.exe" : toolName;

        var path = Path.Combine(AppContext.BaseDirectory, "tools", "ffmpeg", rid, executable);
        if (File.Exists(path)) return path;

        throw new FileNotFoundException($"{toolName} binary not found: {path}");
    }

    private static void EnsureExecutable(string path)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return; // Windows has no execute bit

        // Only a missing user execute bit triggers the change; execute is then added for user,
        // group and other, keeping the existing mode bits.
        var mode = File.GetUnixFileMode(path);
        if (mode.HasFlag(UnixFileMode.UserExecute))
            return;
        File.SetUnixFileMode(path, mode
            | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
}
