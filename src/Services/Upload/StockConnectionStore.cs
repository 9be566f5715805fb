using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Valdazo.Data;

namespace Valdazo.Services.Upload;

/// <summary>
/// The upload settings, loaded once when the app starts and kept in memory. Changes are applied under a lock and
/// written to the disk in the background; the outcome of a connection's last test is kept with that connection until
/// its settings change.
/// </summary>
public sealed class StockConnectionStore
{
    private const string FileName = "upload-settings.json";

    /// <summary>
    /// Enums are written as names; a value that is not a single defined name is refused when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new StrictEnumConverterFactory(), new JsonStringEnumConverter(null, allowIntegerValues: false) }
    };

    private readonly ILogger<StockConnectionStore> _logger;
    private readonly StockPresetCatalog _catalog;
    private readonly string _path;
    private readonly Action<string, string> _copyFile;
    private readonly object _gate = new();
    /// <summary>
    /// Revisions live in memory only, so after a restart every id starts at 0 again.
    /// </summary>
    private readonly Dictionary<Guid, long> _testRevisions = [];

    private readonly object _writeGate = new();
    private Task _lastWrite = Task.CompletedTask;

    private UploadSettings _current;

    /// <summary>
    /// The newest snapshot that has not been taken for writing yet; <c>null</c> once the queued write has taken it.
    /// </summary>
    private UploadSettings? _unwritten;

    /// <summary>
    /// The file could not be read this run, so a backup of it is still owed and a save is refused until it exists.
    /// </summary>
    private bool _backupPending;

    /// <summary>Where the file that could not be read is set aside; <c>null</c> while the file was readable.</summary>
    private string _backupPath;

    private bool _loadFailed;

    public StockConnectionStore(ILogger<StockConnectionStore> logger, StockPresetCatalog catalog,
        string? directoryPath = null)
        : this(logger, catalog, directoryPath, (from, to) => File.Copy(from, to, overwrite: true))
    {
    }

    internal StockConnectionStore(ILogger<StockConnectionStore> logger, StockPresetCatalog catalog,
        string? directoryPath, Action<string, string> copyFile)
    {
        _logger = logger;
        _catalog = catalog;
        _copyFile = copyFile;
        _path = Path.Combine(directoryPath ?? ValdazoPaths.AppDataDirectory, FileName);
        _current = Load();
    }

    public UploadSettings Current
    {
        get { lock (_gate) return _current; }
    }

    /// <summary>
    /// The file was unreadable, so the defaults are in use until a write succeeds.
    /// </summary>
    public bool LoadFailed => Volatile.Read(ref _loadFailed);
    
    /// <summary>
    /// Raised after a change is applied, with the settings before and after it.
    /// </summary>
    public event EventHandler<UploadSettingsChange>? Changed;
    public event EventHandler? LoadFailedCleared;

    /// <summary>
    /// Replaces the settings and queues them for the disk.
    /// </summary>
    public void Update(Func<UploadSettings, UploadSettings> change)
    {
        UploadSettingsChange changed;
        lock (_gate)
        {
            var before = _current;
            // Order matters: the value is clamped, then sorted, then compared against the old
            // snapshot so that any connection whose test target changed loses its last test and
            // gets a new revision.
            _current = ClearStaleTests(before, Ordered(before, Clamp(change(_current))));
            QueueWrite(_current);
            changed = new UploadSettingsChange(before, _current);
        }

        // Raised outside the lock so handlers can read Current or call Update without deadlocking;
        // handlers may see changes in a different order than they were applied.
        Changed?.Invoke(this, changed);
    }

    /// <summary>
    /// The task of the last queued write. <see cref="Update"/> returns as soon as the change is applied in memory;
    /// a caller that needs the settings on disk waits for this.
    /// </summary>
    public Task FlushAsync()
    {
        lock (_writeGate) return _lastWrite;
    }

    /// <summary>
    /// The revision of <paramref name="connectionId"/>'s settings as far as tests are concerned; <c>0</c> for an id
    /// whose settings never changed. Read it before running a test and pass it to <see cref="TrySetLastTest"/>, which
    /// records the result only while the revision is unchanged.
    /// </summary>
    public long TestRevision(Guid connectionId)
    {
        lock (_gate) return _testRevisions.GetValueOrDefault(connectionId);
    }

    /// <summary>
    /// Forgets any recorded test of a connection whose credentials changed, so a test of the old ones is not kept.
    /// </summary>
    public void NoteCredentialsChanged(Guid connectionId)
    {
        UploadSettingsChange changed;
        lock (_gate)
        {
            // The revision is raised even when there is no test to clear, so a test already in
            // progress cannot record its result against the old credentials.
            BumpTestRevision(connectionId);
            if (_current.Connections.All(c => c.Id != connectionId || c.LastTest is null)) return;
            var before = _current;
            _current = _current with
            {
                Connections = _current.Connections.Select(c => c.Id == connectionId ? c with { LastTest = null } : c).ToList()
            };
            QueueWrite(_current);
            changed = new UploadSettingsChange(before, _current);
        }

        Changed?.Invoke(this, changed);
    }

    /// <summary>
    /// Records the outcome of a test, but only when <paramref name="expectedRevision"/> is still current: a test no
    /// longer about the settings that are saved must not overwrite a newer result. Returns whether it was applied.
    /// </summary>
    public bool TrySetLastTest(Guid connectionId, StockConnectionTest test, long expectedRevision)
    {
        UploadSettingsChange changed;
        lock (_gate)
        {
            // The test's revision is re-checked under the same lock as the write, so a change of settings that landed
            // while the test was running decides it instead: the result describes the settings the test ran against.
            // A connection that is gone has no test to record.
            if (_testRevisions.GetValueOrDefault(connectionId) != expectedRevision
                || _current.Connections.All(c => c.Id != connectionId))
                return false;

            var before = _current;
            _current = _current with
            {
                Connections = _current.Connections
                    .Select(c => c.Id == connectionId ? c with { LastTest = test } : c).ToList()
            };
            QueueWrite(_current);
            changed = new UploadSettingsChange(before, _current) { IsTestResult = true };
        }

        Changed?.Invoke(this, changed);
        return true;
    }

    private void BumpTestRevision(Guid connectionId) =>
        _testRevisions[connectionId] = _testRevisions.GetValueOrDefault(connectionId) + 1;

    private static bool SameTestTarget(StockConnection a, StockConnection b)
        => a.PresetId == b.PresetId && a.HasCredentials == b.HasCredentials && a.Overrides == b.Overrides;

    private UploadSettings ClearStaleTests(UploadSettings before, UploadSettings after)
    {
        // A change that leaves the list instance as it was, such as a change to
        // SimultaneousUploads alone, skips the comparison and keeps every last test.
        if (before.Connections == after.Connections) return after;
        var previous = new Dictionary<Guid, StockConnection>();
        // TryAdd keeps the first connection for a duplicated id; a later duplicate in the new list
        // finds no entry and is treated as new.
        foreach (var connection in before.Connections) previous.TryAdd(connection.Id, connection);
        var connections = new List<StockConnection>(after.Connections.Count);
        var cleared = false;
        foreach (var connection in after.Connections)
        {
            if (previous.Remove(connection.Id, out var old) && SameTestTarget(old, connection))
            {
                connections.Add(connection);
                continue;
            }

            BumpTestRevision(connection.Id);
            cleared |= connection.LastTest is not null;
            connections.Add(connection with { LastTest = null });
        }

        // Whatever is left in previous has been removed; raising its revision makes a test that is
        // still running fail TrySetLastTest.
        foreach (var connectionId in previous.Keys) BumpTestRevision(connectionId);
        // Revisions are raised even when no recorded test was cleared, but the list is rebuilt
        // only when something was cleared.
        return cleared ? after with { Connections = connections } : after;
    }

    private UploadSettings Ordered(UploadSettings before, UploadSettings after) =>
        before.Connections == after.Connections ? after : after with
        {
            Connections = StockConnectionOrdering.Sort(after.Connections, _catalog)
        };

    /// <summary>
    /// Keeps the number of simultaneous uploads between 1 and 8.
    /// </summary>
    private static UploadSettings Clamp(UploadSettings settings) =>
        settings with { SimultaneousUploads = Math.Clamp(settings.SimultaneousUploads,
            UploadSettings.MinSimultaneousUploads, UploadSettings.MaxSimultaneousUploads) };

    private UploadSettings Load()
    {
        // A missing file is a first run, not a failure: defaults are used and no backup is owed.
        if (!File.Exists(_path)) return new UploadSettings();
        try
        {
            var text = File.ReadAllText(_path);
            var settings = JsonSerializer.Deserialize<UploadSettings>(text, JsonOptions)
                ?? throw new JsonException($"{FileName} contains a null document.");
            // Normalize comes before Clamp so that a file with out-of-range values still loads,
            // with those values fixed, instead of failing.
            return Clamp(Normalize(settings));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not read {Path} ({ExceptionType}); using defaults.", _path, ex.GetType().Name);
            // These defaults will be written back over the file, taking whatever the user had with it. Leave a copy
            // before anything is written.
            _backupPending = true;
            _loadFailed = true;
            // The timestamp is taken in UTC to the second, so a later failed run gets its own
            // backup name unless it starts within the same second; the copy overwrites any file
            // with that name.
            _backupPath = $"{_path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}";
            TryBackUpUnreadableFile();
            return new UploadSettings();
        }
    }

    private UploadSettings Normalize(UploadSettings settings) => settings with
    {
        Connections = StockConnectionOrdering.Sort(
            (settings.Connections ?? Array.Empty<StockConnection>())
                .Where(c => c != null)
                .Where(IsInCatalog)
                .Select(c => c.Overrides is not null ? c : c with { Overrides = new StockConnectionOverrides() })
                .Select(DropInvalidOverrides)
                .Select(c => c with { Overrides = OverridesNormalizer.Normalize(_catalog.PresetOf(c), c.Overrides) }),
            _catalog)
    };

    /// <summary>
    /// A connection naming a preset this build does not know is dropped rather than carried forward: its login cannot be
    /// tested, saved, or used against a host chosen after an upgrade removed the preset. Plain connections are unaffected.
    /// </summary>
    private bool IsInCatalog(StockConnection connection)
    {
        if (connection.PresetId is not { } presetId || _catalog.Find(presetId) is not null) return true;
        _logger.LogWarning("Dropped connection {ConnectionId}: its preset {PresetId} is not in the catalog.",
            connection.Id, presetId);
        return false;
    }

    private StockConnection DropInvalidOverrides(StockConnection connection)
    {
        var overrides = connection.Overrides;
        // The validator reports one field at a time, so the loop clears fields until none is
        // invalid; every field it can report must have a case below, or the load throws.
        for (var invalid = OverridesValidator.FindInvalid(overrides); invalid is { } field; invalid = OverridesValidator.FindInvalid(overrides))
        {
            _logger.LogWarning("Dropped the invalid {Field} override of connection {ConnectionId}.", field, connection.Id);
            overrides = field switch
            {
                OverridesField.Port => overrides with { Port = null },
                OverridesField.Timeout => overrides with { TimeoutSeconds = null },
                OverridesField.Formats => overrides with { Formats = null },
                _ => throw new ArgumentOutOfRangeException(nameof(field), field, null)
            };
        }

        return overrides == connection.Overrides ? connection : connection with { Overrides = overrides };
    }

    private void TryBackUpUnreadableFile()
    {
        try
        {
            _copyFile(_path, _backupPath);
            _backupPending = false;
            _logger.LogWarning("Kept the unreadable settings file as {Backup}.", _backupPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Could not back up {Path} to {Backup} ({ExceptionType}).",
                _path, _backupPath, ex.GetType().Name);
        }
    }

    /// <summary>
    /// Queues <paramref name="snapshot"/> for the disk. Writes run one after another, and a snapshot that arrives
    /// before the queued write has started replaces the one that write would have taken.
    /// </summary>
    private void QueueWrite(UploadSettings snapshot)
    {
        lock (_writeGate)
        {
            // At most one write waits in the queue: a later snapshot replaces the waiting one, so
            // a burst of updates becomes one write of the newest state.
            var hasPending = _unwritten is not null;
            _unwritten = snapshot;
            if (hasPending) return; // the queued write has not started yet and will take this snapshot
            // Writes are chained so that two writes never touch the temporary file at once, and
            // the newest write always finishes last.
            _lastWrite = _lastWrite.ContinueWith(_ => WriteNewest(),
                CancellationToken.None, TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Writes the newest settings. A write that fails leaves the settings in memory, where they stay current until
    /// the app exits.
    /// </summary>
    private void WriteNewest()
    {
        UploadSettings? snapshot;
        // The snapshot is taken under the write lock, so an update queued after this point starts
        // a new write.
        lock (_writeGate) { snapshot = _unwritten; _unwritten = null; }
        if (snapshot is null) return;

        bool saved;
        try
        {
            saved = Save(snapshot);
        }
        catch (Exception ex)
        {
            // Save already covers IOException and UnauthorizedAccessException; anything else would otherwise fault
            // the write task and surface at FlushAsync.
            _logger.LogError("Could not write {Path} ({ExceptionType}); the change is kept in memory only.",
                _path, ex.GetType().Name);
            return;
        }

        // A save refused while a backup is still owed leaves LoadFailed true.
        if (!saved || !Volatile.Read(ref _loadFailed)) return;
        // A successful write ends the state in which the defaults replaced an unreadable file.
        Volatile.Write(ref _loadFailed, false);
        try
        {
            LoadFailedCleared?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // This runs on the write task: an exception out of a subscriber would otherwise surface at FlushAsync.
            _logger.LogError("A LoadFailedCleared handler failed ({ExceptionType}).", ex.GetType().Name);
        }
    }

    /// <returns>Whether the write reached the disk.</returns>
    private bool Save(UploadSettings settings)
    {
        // The unreadable file is gone, so there is nothing left to back up.
        if (_backupPending && !File.Exists(_path)) _backupPending = false;
        if (_backupPending)
        {
            TryBackUpUnreadableFile();
            if (_backupPending)
            {
                _logger.LogWarning(
                    "Not writing {Path} until the unreadable file is backed up; the change is kept in memory only.",
                    _path);
                return false;
            }
        }

        var temporaryPath = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temporary file is written and flushed to disk before the move, so a crash leaves
            // either the old file or the new one, never half of one.
            using (var stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, settings, JsonOptions);
                stream.Flush(flushToDisk: true);
            }

            // A failure in the move leaves the temporary file behind; the next write overwrites it
            // with FileMode.Create.
            File.Move(temporaryPath, _path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Could not write {Path} ({ExceptionType}); the change is kept in memory only.",
                _path, ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Reads enums that are not flags only as a single defined name.
    /// </summary>
    private sealed class StrictEnumConverterFactory : JsonConverterFactory
    {
        public override bool CanConvert(Type typeToConvert) => typeToConvert.IsEnum && !typeToConvert.IsDefined(typeof(FlagsAttribute), inherit: false);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(StrictEnumConverter<>).MakeGenericType(typeToConvert))!;
    }

    private sealed class StrictEnumConverter<T> : JsonConverter<T> where T : struct, Enum
    {
        /// <summary>
        /// allowIntegerValues is false, so numbers are refused and only names are read.
        /// </summary>
        private readonly JsonConverter<T> _inner = (JsonConverter<T>)new JsonStringEnumConverter(null, allowIntegerValues: false).CreateConverter(typeof(T), new JsonSerializerOptions())!;

        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A comma-separated name would be read as combined flags, so it is refused before
            // parsing.
            if (reader.TokenType == JsonTokenType.String && reader.GetString()!.Contains(','))
                throw new JsonException($"'{reader.GetString()}' is not a single {typeof(T).Name} value.");
            var value = _inner.Read(ref reader, typeToConvert, options);
            // This catches values that parse but are not defined members, in case the inner
            // converter accepts them.
            if (!Enum.IsDefined(value)) throw new JsonException($"{value} is not a defined {typeof(T).Name} value.");
            return value;
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => _inner.Write(writer, value, options);
    }
}
