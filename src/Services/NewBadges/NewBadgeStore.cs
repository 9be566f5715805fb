/*
 * Keeps the set of badge ids marked as seen, loaded from a versioned JSON file when the store is
 * constructed and saved again after each new mark. MarkSeen adds the id under a lock, raises Seen
 * and chains a background write onto the previous one, so writes run one after another. Each write
 * rereads the file, merges its ids with the in-memory set and replaces the file by way of a
 * temporary file. A file with a newer format version is read but never rewritten, and a corrupt
 * one is moved aside to a .bad file on the next write.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.NewBadges;

public sealed class NewBadgeStore : INewBadgeStore
{
    private const string FileName = "new-badges.json";
    private const int FormatVersion = 1;
    private const string VersionProperty = "version";
    private const string SeenProperty = "seen";

    private readonly ILogger<NewBadgeStore> _logger;
    private readonly string _directory;
    private readonly string _path;
    /// <summary>
    /// A corrupt file is moved here before a fresh one is written; an earlier .bad file is
    /// overwritten.
    /// </summary>
    private readonly string _badPath;
    /// <summary>
    /// Guarded by _gate; ordinal comparison means ids match only when they are identical character
    /// for character.
    /// </summary>
    private readonly HashSet<string> _seen;
    private readonly object _gate = new();
    /// <summary>
    /// Tail of the write chain; each queued write continues from it, so Write calls never overlap
    /// and run in the order they were queued.
    /// </summary>
    private Task _lastWrite = Task.CompletedTask;

    public event EventHandler<NewBadgeSeenEventArgs>? Seen;

    public NewBadgeStore(ILogger<NewBadgeStore> logger, string directoryPath)
    {
        _logger = logger;
        _directory = directoryPath;
        _path = Path.Combine(directoryPath, FileName);
        _badPath = _path + ".bad";

        // The initial read is synchronous. Unreadable and corrupt files both start the store with
        // an empty set; a newer file still supplies whatever ids it holds.
        var read = Read();

        switch (read.State)
        {
            case FileState.Newer:
                _logger.LogInformation(
                    "{Path} was written by a newer build; it is read but never rewritten.",
                    _path);
                break;
            case FileState.Corrupt:
                _logger.LogWarning("{Path} is corrupt; no badge reads as seen from it.", _path);
                break;
        }

        _seen = new HashSet<string>(read.Seen, StringComparer.Ordinal);
    }

    public bool IsSeen(string id)
    {
        lock (_gate)
            return _seen.Contains(id);
    }

    public void MarkSeen(string id)
    {
        lock (_gate)
        {
            // An id that is already present returns here, so a duplicate mark raises no event and
            // queues no write.
            if (!_seen.Add(id))
                return;
        }

        // Raised after the lock is released, so handlers do not run while _gate is held.
        IsolatedEvent.Raise(Seen, this, new NewBadgeSeenEventArgs(id), _logger, nameof(Seen));

        QueueWrite();
    }

    /// <summary>
    /// The returned task covers only writes queued before this call; a mark made afterwards is not
    /// included.
    /// </summary>
    public Task FlushAsync()
    {
        lock (_gate)
            return _lastWrite;
    }

    private void QueueWrite()
    {
        lock (_gate)
        {
            // The continuation runs whatever the previous write's outcome, on the thread pool
            // rather than the caller's scheduler. Write catches its own failures, so a failed
            // write does not stop later ones.
            _lastWrite = _lastWrite.ContinueWith(
                _ => Write(),
                CancellationToken.None,
                TaskContinuationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }
    }

    private void Write()
    {
        string[] snapshot;

        // The snapshot is taken under the lock so a concurrent MarkSeen cannot change the set
        // while it is being copied.
        lock (_gate)
            snapshot = _seen.ToArray();

        // A fresh name for each write keeps FileMode.CreateNew from colliding with a leftover temp
        // file.
        var temp = Path.Combine(_directory, $"new-badges.{Guid.NewGuid():N}.tmp");

        try
        {
            // Rereading before each write keeps ids that reached the file from elsewhere; an
            // unreadable or newer file stops the write, leaving the marks in memory only.
            var disk = Read();

            switch (disk.State)
            {
                case FileState.Unreadable:
                    _logger.LogWarning(
                        "Not writing {Path}: it could not be read; the marks stay in memory only.",
                        _path);
                    return;
                case FileState.Newer:
                    _logger.LogWarning(
                        "Not writing {Path}: a newer build wrote it; the marks stay in memory only.",
                        _path);
                    return;
                case FileState.Corrupt:
                    // A corrupt read carries no ids, so the merged content below is just the
                    // in-memory snapshot.
                    File.Move(_path, _badPath, overwrite: true);
                    _logger.LogWarning(
                        "Moved the corrupt {Path} aside to {BadPath}.", _path, _badPath);
                    break;
            }

            // For example, a file holding b and a and a memory set of a and c is written as a, b,
            // c: duplicates are dropped and the result is sorted ordinally.
            var merged = disk.Seen
                .Union(snapshot, StringComparer.Ordinal)
                .Order(StringComparer.Ordinal);

            Directory.CreateDirectory(_directory);

            // The content is forced to disk before the move, so the real file is replaced only
            // after the new content has been fully written.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                WriteContent(stream, merged);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception e)
        {
            // Any failure, including from the move, is logged here; the marks stay in the set, and
            // the next new mark queues another attempt.
            _logger.LogError(
                "Could not write {Path} ({ExceptionType}); the marks stay in memory only.",
                _path, e.GetType().Name);
        }
        finally
        {
            // After a successful move the temp file no longer exists, and File.Delete does not
            // throw for a missing file, so this runs harmlessly on every path.
            DeleteTemp(temp);
        }
    }

    private void DeleteTemp(string temp)
    {
        try
        {
            File.Delete(temp);
        }
        catch (Exception e)
        {
            _logger.LogWarning(
                "Could not delete {Temp} ({ExceptionType}).", temp, e.GetType().Name);
        }
    }

    private static void WriteContent(Stream stream, IEnumerable<string> ids)
    {
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteNumber(VersionProperty, FormatVersion);
        writer.WriteStartArray(SeenProperty);

        foreach (var id in ids)
            writer.WriteStringValue(id);

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private FileRead Read()
    {
        // A missing file counts as valid and empty, so the first write creates it.
        if (!File.Exists(_path))
            return new FileRead(FileState.Valid, Array.Empty<string>());

        string text;

        try
        {
            text = File.ReadAllText(_path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(
                "Could not read {Path} ({ExceptionType}).", _path, e.GetType().Name);
            return new FileRead(FileState.Unreadable, Array.Empty<string>());
        }

        return Parse(text);
    }

    private static FileRead Parse(string text)
    {
        var corrupt = new FileRead(FileState.Corrupt, Array.Empty<string>());

        JsonDocument document;

        try
        {
            document = JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            return corrupt;
        }

        using (document)
        {
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
                return corrupt;

            // The version must be a whole number of at least 1; for example, "version": 1.5 fails
            // TryGetInt64 and the file reads as corrupt.
            if (!root.TryGetProperty(VersionProperty, out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt64(out var version)
                || version < 1)
            {
                return corrupt;
            }

            var ids = root.TryGetProperty(SeenProperty, out var seenElement)
                ? ReadIds(seenElement)
                : null;

            // For a newer version, a missing or malformed seen array gives an empty list instead
            // of marking the file corrupt.
            if (version > FormatVersion)
                return new FileRead(FileState.Newer, ids ?? new List<string>());

            // At the current version, a missing or malformed seen array makes the whole file
            // corrupt.
            return ids is null ? corrupt : new FileRead(FileState.Valid, ids);
        }
    }

    private static List<string>? ReadIds(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array)
            return null;

        var result = new List<string>();

        foreach (var item in element.EnumerateArray())
        {
            // A single non-string entry rejects the whole array; for example, ["a", 3] yields
            // null.
            if (item.ValueKind != JsonValueKind.String)
                return null;

            result.Add(item.GetString()!);
        }

        return result;
    }

    private enum FileState
    {
        Valid,
        Newer,
        Corrupt,
        Unreadable,
    }

    private readonly record struct FileRead(
        FileState State, IReadOnlyCollection<string> Seen);
}
