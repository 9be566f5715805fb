/*
 * Runs one long-lived exiftool process in stay_open mode and sends every metadata read and write
 * through it one command at a time. Each public call builds an argument list and wraps it in a
 * request that holds a TaskCompletionSource. The request goes onto an unbounded channel, and a
 * lazily started worker loop drains that channel. For each request the worker starts or restarts
 * the process if needed, writes the arguments to stdin, and reads stdout and stderr up to numbered
 * marker lines. Read results are JSON that is mapped back to the caller's paths by SourceFile;
 * write results fail on any stderr line that starts with "Error". A failed or timed-out command
 * kills the process, so the next request gets a fresh one, and DisposeAsync shuts the process down
 * and cancels whatever is left in the queue.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Valdazo.Models;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public sealed class ExifToolService  :
	IAsyncDisposable,
	IMediaContentReader,
	IMetadataWriter
{
	/// <summary>
	/// Timeouts apply per command and start only after the command has been flushed to stdin; a
	/// write gets twice the read allowance.
	/// </summary>
	private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);
	private static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(60);
	/// <summary>
	/// Used for all three redirected streams; passing false turns off the byte-order mark.
	/// </summary>
	private static readonly UTF8Encoding Utf8NoBom = new(false);

	private readonly string _exifToolPath;
	private readonly ILogger<ExifToolService> _logger;
	/// <summary>
	/// This source is cancelled only by DisposeAsync, and its token is the worker loop's token, so
	/// cancelling it ends the loop and any command in progress.
	/// </summary>
	private readonly CancellationTokenSource _cts = new();

	/// <summary>
	/// Any number of callers may enqueue, but only WorkerLoop reads, which keeps commands to the
	/// single process strictly serialized.
	/// </summary>
	private readonly Channel<ExifRequest> _queue;
	private Task? _workerTask;
	/// <summary>
	/// Used by the worker loop, which replaces it after an exit or a kill; DisposeAsync also stops
	/// it.
	/// </summary>
	private Process? _process;
	private readonly object _startLock = new();
	/// <summary>
	/// Gives each command distinct markers: command 7 waits for {ready7} and {readyerr7}, and the
	/// closing brace keeps {ready1} from matching inside {ready10}.
	/// </summary>
	private int _commandCounter;
	private bool _disposed;

	/// <summary>
	/// The binary is resolved and made executable up front, so a missing binary throws
	/// FileNotFoundException here rather than on first use. The process itself is not started until
	/// the first request.
	/// </summary>
	public ExifToolService(ILogger<ExifToolService> logger)
	{
		_logger = logger;
		_exifToolPath = ResolveBinaryPath();
		EnsureExecutable(_exifToolPath);

		_queue = Channel.CreateUnbounded<ExifRequest>(new UnboundedChannelOptions
		{
			SingleReader = true,
			SingleWriter = false
		});
	}

	/// <summary>
	/// Completes once the worker has run the command and stderr held no Error line. Cancelling ct
	/// ends only the caller's wait; the queued request still runs.
	/// </summary>
	public async Task WriteMetadataAsync(
		string mediaPath,
		MediaMetadata metadata,
		bool isVideo,
		CancellationToken ct = default)
	{
		// SVG is handled CSV-only: no embedding.
		if (MediaProcessor.IsSvg(mediaPath))
		{
			_logger.LogInformation(
				"Skipping metadata embed for SVG (CSV-only): {Path}",
				mediaPath);
			return;
		}

		var args = BuildWriteArgs(metadata, isVideo);
		// The file path goes after all tag assignments, as the target of this command.
		args.Add(mediaPath);

		var request = new WriteRequest(args);
		await EnqueueAsync(request, ct).ConfigureAwait(false);
		await request.Task.WaitAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Pure arg builder. Images: XMP + IPTC + EXIF. Videos: XMP + QuickTime.
	/// </summary>
	public static List<string> BuildWriteArgs(MediaMetadata metadata, bool isVideo)
	{
		// -overwrite_original replaces the file without keeping a backup copy, and -P keeps the
		// file's modification date.
		var args = new List<string>
		{
			"-overwrite_original",
			"-P",
			"-F",
			"-codedcharacterset=UTF8"
		};

		if (isVideo)
		{
			// For videos, -m lets minor errors through instead of stopping the write.
			args.Add("-m");
		}

		// A null or empty value adds no argument, so the file's existing tags are left as they are
		// rather than cleared.
		if (!string.IsNullOrEmpty(metadata.Title))
		{
			args.Add("-XMP:Title=" + metadata.Title);
			args.Add("-XMP:Headline=" + metadata.Title);

			if (isVideo)
			{
				args.Add("-QuickTime:Title=" + metadata.Title);
			}
			else
			{
				args.Add("-IPTC:ObjectName=" + metadata.Title);
			}
		}

		if (!string.IsNullOrEmpty(metadata.Description))
		{
			args.Add("-XMP:Description=" + metadata.Description);

			if (!isVideo)
			{
				args.Add("-EXIF:ImageDescription=" + metadata.Description);
				args.Add("-IPTC:Caption-Abstract=" + metadata.Description);
			}
		}

		// Keywords become one argument each: [a, b] gives -XMP:Subject=a and -XMP:Subject=b, plus
		// the two matching IPTC lines for images.
		if (metadata.Keywords.Count > 0)
		{
			foreach (var keyword in metadata.Keywords)
			{
				args.Add("-XMP:Subject=" + keyword);
			}

			if (!isVideo)
			{
				foreach (var keyword in metadata.Keywords)
				{
					args.Add("-IPTC:Keywords=" + keyword);
				}
			}
		}

		return args;
	}

	public async Task<MediaExifInfo?> ReadMetadataAsync(
		string mediaPath,
		bool isVideo,
		CancellationToken ct = default)
	{
		// A single read goes through the batch path, so the result has exactly one slot, which is
		// null when no JSON entry matched the path.
		var results = await ReadMetadataBatchAsync([mediaPath], ct).ConfigureAwait(false);
		return results[0];
	}

	/// <summary>Technical metadata for many files. Results are index-aligned with <paramref name="mediaPaths"/>.</summary>
	public async Task<IReadOnlyList<MediaExifInfo?>> ReadMetadataBatchAsync(
		IReadOnlyList<string> mediaPaths,
		CancellationToken ct = default)
	{
		// An empty list returns without touching the queue, so no process is started.
		if (mediaPaths.Count == 0)
		{
			return Array.Empty<MediaExifInfo?>();
		}

		// With -json, stdout is one array that holds an object per file, each with a SourceFile
		// key used for mapping.
		var args = new List<string> { "-json" };
		args.AddRange(TechnicalReadArgs);

		for (var i = 0; i < mediaPaths.Count; i++)
		{
			args.Add(mediaPaths[i]);
		}

		var request = new ReadRequest(args);
		await EnqueueAsync(request, ct).ConfigureAwait(false);
		var json = await request.Task.WaitAsync(ct).ConfigureAwait(false);
		return MapBatchResults(mediaPaths, json, ParseExifElement);
	}

	/// <summary>Embedded content (title/description/keywords) for many files. Results index-aligned.</summary>
	public async Task<IReadOnlyList<MediaContentInfo?>> ReadFullMetadataBatchAsync(
		IReadOnlyList<string> mediaPaths,
		CancellationToken ct = default)
	{
		if (mediaPaths.Count == 0)
		{
			return Array.Empty<MediaContentInfo?>();
		}

		var args = new List<string> { "-json" };
		args.AddRange(TechnicalReadArgs);
		// The JSON keys come back as bare tag names, which is how ParseFullElement reads them
		// (Title, Headline, ObjectName and so on).
		args.AddRange(new[]
		{
			"-XMP:Title", "-XMP:Headline", "-IPTC:ObjectName", "-QuickTime:Title",
			"-XMP:Description", "-EXIF:ImageDescription", "-IPTC:Caption-Abstract",
			"-XMP:Subject", "-IPTC:Keywords"
		});

		for (var i = 0; i < mediaPaths.Count; i++)
		{
			args.Add(mediaPaths[i]);
		}

		var request = new ReadRequest(args);
		await EnqueueAsync(request, ct).ConfigureAwait(false);
		var json = await request.Task.WaitAsync(ct).ConfigureAwait(false);
		return MapBatchResults(mediaPaths, json, ParseFullElement);
	}

	/// <summary>
	/// Caps the text at 200 characters plus an ellipsis and escapes CR and LF, so a multi-line dump
	/// stays on one log line.
	/// </summary>
	private string LogPreview(string raw)
	{
		const int max = 200;
		var preview = raw.Length <= max ? raw : raw[..max] + "…";
		return preview.Replace("\r", "\\r").Replace("\n", "\\n");
	}

	private async Task EnqueueAsync(ExifRequest request, CancellationToken ct)
	{
		// A dispose that races past this check still stops the write, because the channel writer
		// is completed and WriteAsync then throws.
		if (_disposed)
		{
			throw new ObjectDisposedException(nameof(ExifToolService));
		}

		EnsureWorkerStarted();
		await _queue.Writer.WriteAsync(request, ct).ConfigureAwait(false);
	}

	private void EnsureWorkerStarted()
	{
		// Double-checked start: an unlocked fast path, then a recheck under the lock, so two first
		// callers cannot start two loops.
		if (_workerTask is not null)
		{
			return;
		}

		lock (_startLock)
		{
			if (_workerTask is not null)
			{
				return;
			}

			_workerTask = Task.Run(() => WorkerLoop(_cts.Token));
		}
	}

	/// <summary>
	/// Handles one request at a time. An ordinary failure fails only that request and kills the
	/// process, and the loop goes on; the next request restarts the process through
	/// EnsureProcessRunning.
	/// </summary>
	private async Task WorkerLoop(CancellationToken ct)
	{
		try
		{
			await foreach (var request in _queue.Reader.ReadAllAsync(ct))
			{
				try
				{
					EnsureProcessRunning();
					await ExecuteAsync(request, ct).ConfigureAwait(false);
				}
				catch (OperationCanceledException) when (ct.IsCancellationRequested)
				{
					// On shutdown the current request is cancelled here. Requests still in the
					// queue are cancelled when the loop exits.
					request.Cancel(ct);
					// Killing on shutdown discards any half-read output from the cancelled
					// command.
					KillProcess();
					return;
				}
				catch (Exception ex)
				{
					_logger.LogError(ex, "ExifTool command failed; restarting process");
					request.Fail(ex);
					// A fresh process ensures that leftover output from the failed command cannot
					// be read into the next command's result.
					KillProcess();
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// Settles every request that never ran, so its caller's await ends as cancelled
			// instead of waiting forever.
			while (_queue.Reader.TryRead(out var pending))
			{
				pending.Cancel(ct);
			}
		}
	}

	/// <summary>
	/// Either keeps a live process or disposes the exited one and starts another; Process.Start
	/// returning null becomes an exception that fails the current request.
	/// </summary>
	private void EnsureProcessRunning()
	{
		if (_process is { HasExited: false })
		{
			return;
		}

		if (_process is not null)
		{
			_logger.LogWarning("ExifTool process exited unexpectedly; restarting");
			_process.Dispose();
			_process = null;
		}

		// With -stay_open True -@ -, exiftool reads arguments from stdin, one per line, and runs
		// each batch when it sees -execute.
		var psi = new ProcessStartInfo
		{
			FileName = _exifToolPath,
			Arguments = "-stay_open True -@ -",
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			UseShellExecute = false,
			CreateNoWindow = true,
			StandardOutputEncoding = Utf8NoBom,
			StandardErrorEncoding = Utf8NoBom,
			StandardInputEncoding = Utf8NoBom
		};

		_process = Process.Start(psi)
			?? throw new InvalidOperationException("Failed to start exiftool");

		_logger.LogDebug("Started ExifTool stay_open process, PID {Pid}", _process.Id);
	}

	private async Task ExecuteAsync(ExifRequest request, CancellationToken ct)
	{
		// Interlocked.Increment returns the incremented value, so numbering starts at 1.
		var commandNum = Interlocked.Increment(ref _commandCounter);
		var stdoutMarker = $"{{ready{commandNum}}}";
		var stderrMarker = $"{{readyerr{commandNum}}}";

		// Only called from WorkerLoop, right after EnsureProcessRunning has set _process.
		var stdin = _process!.StandardInput;

		foreach (var arg in request.Args)
		{
			// One argument per line: a line break inside a value would start a new argument
			await stdin.WriteLineAsync(arg.ReplaceLineEndings(" ").AsMemory(), ct).ConfigureAwait(false);
		}

		// The markers are the only completion signal: -stay_open gives no exit code.
		// -echo4 puts a marker on stderr so both streams can be read to the end of this command.
		await stdin.WriteLineAsync("-echo4".AsMemory(), ct).ConfigureAwait(false);
		await stdin.WriteLineAsync(stderrMarker.AsMemory(), ct).ConfigureAwait(false);
		// The number on -execute makes exiftool end this command's stdout with the matching
		// {readyN} line.
		await stdin.WriteLineAsync($"-execute{commandNum}".AsMemory(), ct).ConfigureAwait(false);
		// Without the flush, the arguments could stay in the writer's buffer while the reads wait
		// for markers, ending in a timeout.
		await stdin.FlushAsync(ct).ConfigureAwait(false);

		// Linked to the worker token, so a shutdown also cancels the reads.
		using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeoutCts.CancelAfter(request.Timeout);

		try
		{
			// Both streams are read concurrently, because draining one first could stall if the
			// process filled the other pipe's buffer.
			var stdoutTask = ReadUntilMarkerAsync(_process.StandardOutput, stdoutMarker, timeoutCts.Token);
			var stderrTask = ReadUntilMarkerAsync(_process.StandardError, stderrMarker, timeoutCts.Token);

			await Task.WhenAll(stdoutTask, stderrTask).ConfigureAwait(false);

			request.Complete(await stdoutTask, await stderrTask);
		}
		catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
		{
			_logger.LogError("ExifTool command timed out after {Timeout}", request.Timeout);
			// A TimeoutException lands in WorkerLoop's general catch, which fails the request and
			// kills the process. A shutdown cancellation skips this filter and reaches the
			// shutdown handler instead.
			throw new TimeoutException($"ExifTool command timed out after {request.Timeout}");
		}
	}

	/// <summary>
	/// Collects every line before the marker and drops the marker line itself. A null line means
	/// end of stream, meaning the process exited mid-command.
	/// </summary>
	private static async Task<string> ReadUntilMarkerAsync(
		StreamReader reader,
		string marker,
		CancellationToken ct)
	{
		var sb = new StringBuilder();
		while (true)
		{
			ct.ThrowIfCancellationRequested();
			var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
			if (line is null)
			{
				throw new InvalidOperationException("ExifTool process exited unexpectedly");
			}

			// Matches the marker anywhere in the line; {ready3} does not match {ready30}, because
			// the brace must follow directly.
			if (line.Contains(marker))
			{
				break;
			}

			sb.AppendLine(line);
		}

		return sb.ToString();
	}

	private void KillProcess()
	{
		try
		{
			if (_process is { HasExited: false })
			{
				_process.Kill(entireProcessTree: true);
				// Waits at most 2 seconds. The finally clears _process whatever happens, so
				// EnsureProcessRunning will start a new one.
				_process.WaitForExit(2000);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Failed to kill ExifTool process");
		}
		finally
		{
			_process?.Dispose();
			_process = null;
		}
	}

	/// <summary>
	/// The order matters: mark disposed, close the queue, ask exiftool to exit, cancel the worker,
	/// kill anything left, wait for the worker, and only then dispose the token source it uses.
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		if (_disposed)
		{
			return;
		}

		_disposed = true;
		// New writes now fail, and ReadAllAsync ends once the queue is empty.
		_queue.Writer.TryComplete();

		try
		{
			if (_process is { HasExited: false })
			{
				// Sending -stay_open and False as two argument lines ends stay_open mode so the
				// process can exit on its own.
				await _process.StandardInput.WriteLineAsync("-stay_open");
				await _process.StandardInput.WriteLineAsync("False");
				await _process.StandardInput.FlushAsync();
				_process.WaitForExit(2000);
			}
		}
		catch (Exception ex)
		{
			_logger.LogDebug(ex, "Graceful ExifTool shutdown failed; killing");
		}

		// Cancelling here makes the worker's shutdown handler cancel the command in progress and
		// any requests still queued.
		_cts.Cancel();
		KillProcess();

		if (_workerTask is not null)
		{
			try
			{
				// Exceptions are swallowed because the worker has already settled its requests.
				await _workerTask.ConfigureAwait(false);
			}
			catch
			{
			}
		}

		_cts.Dispose();
	}

	/// <summary>
	/// Each subclass owns a TaskCompletionSource and settles it through Try* calls, so only the
	/// first of Complete, Fail or Cancel takes effect and later calls do nothing.
	/// </summary>
	private abstract class ExifRequest(IReadOnlyList<string> args)
	{
		public IReadOnlyList<string> Args { get; } = args;
		public abstract TimeSpan Timeout { get; }
		public abstract void Complete(string stdout, string stderr);
		public abstract void Fail(Exception ex);
		public abstract void Cancel(CancellationToken ct);
	}

	private sealed class ReadRequest(IReadOnlyList<string> args) : ExifRequest(args)
	{
		/// <summary>
		/// Asynchronous continuations keep a caller's code from running inline on the worker, which
		/// would hold up the queue.
		/// </summary>
		private readonly TaskCompletionSource<string> _tcs =
			new(TaskCreationOptions.RunContinuationsAsynchronously);

		public override TimeSpan Timeout => ReadTimeout;
		public Task<string> Task => _tcs.Task;

		/// <summary>
		/// Stderr is ignored for reads, so warnings never fail a read.
		/// </summary>
		public override void Complete(string stdout, string stderr) => _tcs.TrySetResult(stdout);

		public override void Fail(Exception ex) => _tcs.TrySetException(ex);

		public override void Cancel(CancellationToken ct) => _tcs.TrySetCanceled(ct);
	}

	private sealed class WriteRequest(IReadOnlyList<string> args) : ExifRequest(args)
	{
		private readonly TaskCompletionSource _tcs =
			new(TaskCreationOptions.RunContinuationsAsynchronously);

		public override TimeSpan Timeout => WriteTimeout;
		public Task Task => _tcs.Task;

		public override void Complete(string stdout, string stderr)
		{
			// Example: a stderr line "  Error: cannot write" becomes "exiftool failed: Error:
			// cannot write"; lines that start any other way, such as warnings, still let the write
			// succeed.
			if (TryFindError(stderr, out var error))
			{
				_tcs.TrySetException(new InvalidOperationException($"exiftool failed: {error}"));
				return;
			}

			_tcs.TrySetResult();
		}

		public override void Fail(Exception ex) => _tcs.TrySetException(ex);

		public override void Cancel(CancellationToken ct) => _tcs.TrySetCanceled(ct);

		/// <summary>
		/// Reports only the first matching line; the match ignores leading whitespace and case.
		/// </summary>
		private static bool TryFindError(string stderr, out string error)
		{
			error = "";
			if (string.IsNullOrEmpty(stderr))
			{
				return false;
			}

			using var reader = new StringReader(stderr);
			string? line;
			while ((line = reader.ReadLine()) is not null)
			{
				var trimmed = line.TrimStart();
				if (trimmed.StartsWith("Error", StringComparison.OrdinalIgnoreCase))
				{
					error = trimmed;
					return true;
				}
			}

			return false;
		}
	}

	/// <summary>
	/// ExifTool tags read with the `-json` option
	/// </summary>
	private static readonly string[] TechnicalReadArgs =
	[
		"-Make",
		"-Model",
		"-FNumber",
		"-ExposureTime",
		"-ISO",
		"-FocalLength",
		"-ImageWidth",
		"-ImageHeight",
		// Swapped-dimension flags. Images: Orientation. Videos: the display
		// rotation (QuickTime:Rotation) is used as the equivalent.
		"-Rotation#",
		"-Orientation#",
		// Capture timestamps, falling back to the file's modification date
		"-DateTimeOriginal",
		"-CreateDate",
		"-FileModifyDate",
		"-FileType",
		"-Duration"
	];

	/// <summary>
	/// Maps an ExifTool JSON batch onto <paramref name="paths"/> by matching each
	/// <c>SourceFile</c> back to its input path. Entries not found stay null.
	/// </summary>
	private IReadOnlyList<T?> MapBatchResults<T>(
		IReadOnlyList<string> paths,
		string json,
		Func<JsonElement, T> parser) where T : class
	{
		// Slots default to null, and that is what a caller gets for any path with no usable entry.
		var results = new T?[paths.Count];
		if (string.IsNullOrWhiteSpace(json))
		{
			return results;
		}

		// Resync to the first '[' so a warning/line echo on stdout can't break parsing
		var arrayStart = json.IndexOf('[');
		if (arrayStart < 0)
		{
			_logger.LogWarning("ExifTool returned no JSON array. Raw stdout: {Raw}", LogPreview(json));
			return results;
		}

		// Any text before the first '[' is dropped.
		var cleanJson = arrayStart == 0 ? json : json[arrayStart..];

		JsonDocument document;
		try
		{
			document = JsonDocument.Parse(cleanJson);
		}
		catch (JsonException ex)
		{
			_logger.LogWarning(ex, "Failed to parse ExifTool JSON. Raw stdout: {Raw}", LogPreview(json));
			return results;
		}

		using (document)
		{
			if (document.RootElement.ValueKind != JsonValueKind.Array)
			{
				return results;
			}

			// Keys are full paths with forward slashes, compared case-insensitively, so C:\a\B.jpg
			// and c:/a/b.jpg meet. If two entries share a path, the later one wins.
			var bySourceFile = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
			foreach (var element in document.RootElement.EnumerateArray())
			{
				var sourceFile = GetString(element, "SourceFile");
				if (string.IsNullOrEmpty(sourceFile))
				{
					continue;
				}

				// Clone yields an element that does not depend on the document, which is disposed
				// when the using block ends.
				bySourceFile[NormalizePath(sourceFile)] = element.Clone();
			}

			for (var i = 0; i < paths.Count; i++)
			{
				if (bySourceFile.TryGetValue(NormalizePath(paths[i]), out var element))
				{
					results[i] = parser(element);
				}
			}
		}

		return results;
	}

	/// <summary>
	/// Relative paths resolve against the current directory. If GetFullPath throws, only the
	/// separators are changed.
	/// </summary>
	private static string NormalizePath(string path)
	{
		try
		{
			return Path.GetFullPath(path).Replace('\\', '/');
		}
		catch
		{
			return path.Replace('\\', '/');
		}
	}

	private static MediaContentInfo ParseFullElement(JsonElement el)
	{
		var technical = ParseExifElement(el);

		var title = FirstNonEmpty(
			GetString(el, "Title"),
			GetString(el, "Headline"),
			GetString(el, "ObjectName"));

		var description = FirstNonEmpty(
			GetString(el, "Description"),
			GetString(el, "ImageDescription"),
			GetString(el, "Caption-Abstract"));

		// XMP:Subject is the canonical keyword list for both images and videos;
		// IPTC:Keywords is the fallback for files that only carry IPTC.
		var keywords = ReadStringList(el, "Subject");
		if (keywords.Count == 0)
		{
			keywords = ReadStringList(el, "Keywords");
		}

		return new MediaContentInfo(technical, title, description, keywords);
	}

	/// <summary>
	/// Whitespace-only values count as empty; the winner is returned untrimmed.
	/// </summary>
	private static string? FirstNonEmpty(params string?[] candidates)
	{
		foreach (var candidate in candidates)
		{
			if (!string.IsNullOrWhiteSpace(candidate))
			{
				return candidate;
			}
		}

		return null;
	}

	/// <summary>Reads a tag that ExifTool may emit as a JSON string or a JSON array of strings.</summary>
	private static List<string> ReadStringList(JsonElement el, string name)
	{
		if (!el.TryGetProperty(name, out var prop))
		{
			return [];
		}

		switch (prop.ValueKind)
		{
			case JsonValueKind.Array:
				var list = new List<string>();
				foreach (var item in prop.EnumerateArray())
				{
					// Non-string items keep their raw JSON text, so a numeric keyword 42 becomes
					// "42".
					var value = item.ValueKind == JsonValueKind.String ? item.GetString() : item.GetRawText();
					if (!string.IsNullOrWhiteSpace(value))
					{
						list.Add(value);
					}
				}
				return list;
			case JsonValueKind.String:
				var single = prop.GetString();
				return string.IsNullOrWhiteSpace(single) ? [] : [single];
			default:
				return [];
		}
	}

	/// <summary>
	/// The displayed dimensions after orientation correction. Width and height
	/// swap when the file carries a 90°/270° rotation (videos) or when the EXIF
	/// orientation is 5–8 (images).
	/// </summary>
	public static (int Width, int Height) DisplayedSize(
		int width, int height, int? rotation, int? orientation)
	{
		// Example: 1920 by 1080 with rotation 90 or orientation 6 returns (1080, 1920);
		// orientation 1 with no rotation keeps (1920, 1080).
		var swap = rotation is 90 or 270
			|| orientation is >= 5 and <= 8;

		return swap ? (height, width) : (width, height);
	}

	private static MediaExifInfo ParseExifElement(JsonElement el)
	{
		var make = GetString(el, "Make");
		var model = GetString(el, "Model");
		var camera = CombineCamera(make, model);
		string? dimensions = null;

		// Dimensions are set only when both values parse as integers; numeric JSON arrives through
		// GetString as raw text.
		if (int.TryParse(GetString(el, "ImageWidth"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) &&
			int.TryParse(GetString(el, "ImageHeight"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
		{
			// The # suffix in TechnicalReadArgs asks exiftool for numeric values, so these parse
			// as integers; anything else becomes null.
			int? rotation = int.TryParse(GetString(el, "Rotation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : null;
			int? orientation = int.TryParse(GetString(el, "Orientation"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var o) ? o : null;
			var displayed = DisplayedSize(width, height, rotation, orientation);
			// For example, "1080×1920" after a swap.
			dimensions = $"{displayed.Width}×{displayed.Height}";
		}

		var duration = GetString(el, "Duration");
		return new MediaExifInfo(
			camera,
			GetString(el, "FNumber"),
			GetString(el, "ExposureTime"),
			GetString(el, "ISO"),
			GetString(el, "FocalLength"),
			dimensions,
			duration is null ? null : NormalizeDuration(duration),
			// Images: DateTimeOriginal. Videos: CreateDate. Otherwise the
			// file's modification date
			ParseDate(GetString(el, "DateTimeOriginal")
				?? GetString(el, "CreateDate")
				?? GetString(el, "FileModifyDate")),
			GetString(el, "FileType"));
	}

	/// <summary>
	/// Numbers come back as raw text, so ISO 200 gives "200"; booleans, arrays, objects and absent
	/// keys give null.
	/// </summary>
	private static string? GetString(JsonElement el, string name) =>
		el.TryGetProperty(name, out var prop) ? prop.ValueKind switch
		{
			JsonValueKind.String => prop.GetString(),
			JsonValueKind.Number => prop.GetRawText(),
			_ => null
		} : null;

	/// <summary>
	/// Joins make and model, unless the model already starts with the make.
	/// </summary>
	private static string? CombineCamera(string? make, string? model)
	{
		// Example: make "Foo" with model "Foo 100" gives "Foo 100"; make "Foo" with model "Z9"
		// gives "Foo Z9"; with no model the result is the make, or null.
		if (string.IsNullOrWhiteSpace(model))
		{
			return string.IsNullOrWhiteSpace(make) ? null : make;
		}

		if (string.IsNullOrWhiteSpace(make))
		{
			return model;
		}

		return model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : $"{make} {model}";
	}

	/// <summary>
	/// ExifTool prints <c>DateTimeOriginal</c> in its own fixed format.
	/// </summary>
	private static DateTime? ParseDate(string? raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
		{
			return null;
		}

		// The fixed prefix is the date part; any trailing fraction/offset is dropped
		var datePart = raw.Length > "yyyy:MM:dd HH:mm:ss".Length ? raw[..19] : raw;

		// Only the first 19 characters are kept, so a value ending in ".123+02:00" parses on its
		// date and time alone; anything that still fails the exact format returns null.
		return DateTime.TryParseExact(
			datePart, "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture,
			DateTimeStyles.None, out var value) ? value : null;
	}

	/// <summary>
	/// ExifTool prints the short form as <c>0:00:13</c>; normalize to <c>0:13</c>.
	/// </summary>
	private static string? NormalizeDuration(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
		{
			return null;
		}

		// Example: "0:00:13" becomes "0:13", "1:02:03" stays "1:02:03", and a fraction such as
		// "0:00:13.6" shows as "0:13". Values without exactly three colon-separated parts, such as
		// "13.5 s", are returned unchanged.
		if (raw.Contains(':'))
		{
			var parts = raw.Split(':');
			if (parts.Length == 3 &&
				int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var hours) &&
				int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var minutes) &&
				double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
			{
				var total = TimeSpan.FromSeconds((hours * 3600) + (minutes * 60) + seconds);
				// Out-of-range parts are carried over, so "0:75:00" becomes "1:15:00".
				return total.TotalHours >= 1 ? total.ToString(@"h\:mm\:ss") : total.ToString(@"m\:ss");
			}
		}

		return raw;
	}

	private static string ResolveBinaryPath()
	{
		// The binary sits under the app's base directory in a folder per runtime identifier, such
		// as tools/exiftool/linux-x64/exiftool.
		var rid = RuntimeInformation.RuntimeIdentifier;
		var binaryName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "exiftool.exe" : "exiftool";
		var path = Path.Combine(AppContext.BaseDirectory, "tools", "exiftool", rid, binaryName);

		if (!File.Exists(path))
		{
			throw new FileNotFoundException("ExifTool binary not found: " + path);
		}

		return path;
	}

	private static void EnsureExecutable(string path)
	{
		if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
		{
			return;
		}

		// Execute bits are added only when the owner lacks execute permission; if the mode cannot
		// be changed, the exception surfaces from the constructor.
		var mode = File.GetUnixFileMode(path);
		if (!mode.HasFlag(UnixFileMode.UserExecute))
		{
			File.SetUnixFileMode(path, mode | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
		}
	}
}
