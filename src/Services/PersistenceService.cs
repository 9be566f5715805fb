using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Valdazo.Data;
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Settings and window state kept between sessions, as two JSON files. Everything is synchronous:
/// the app saves from its exit handler, and the process may end as soon as that returns.
/// </summary>
public sealed class PersistenceService
{
    private const string SettingsFileName = "settings.json";
    private const string StateFileName = "state.json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ILogger<PersistenceService> _logger;
    private readonly string _directory;

    public PersistenceService(ILogger<PersistenceService> logger, string? directoryPath = null)
    {
        _logger = logger;
        _directory = directoryPath ?? ValdazoPaths.AppDataDirectory;
    }

    /// <summary>A missing or unreadable file loads as new settings, never null.</summary>
    public PersistedSettings LoadSettings() => Load<PersistedSettings>(SettingsFileName);

    public PersistedState LoadState() => Load<PersistedState>(StateFileName);

    public void SaveSettings(PersistedSettings settings) => Save(SettingsFileName, settings);

    public void SaveState(PersistedState state) => Save(StateFileName, state);

    private T Load<T>(string fileName) where T : new()
    {
        var path = Path.Combine(_directory, fileName);
        if (!File.Exists(path)) return new T();
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) ?? new T();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Could not read {Path} ({ExceptionType}); using defaults.", path, ex.GetType().Name);
            return new T();
        }
    }

    /// <summary>
    /// Written to a temp file and then moved over the old one, so a crash never leaves a
    /// half-written file; a failure is logged, not thrown.
    /// </summary>
    private void Save<T>(string fileName, T value)
    {
        var path = Path.Combine(_directory, fileName);
        var temp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(temp, JsonSerializer.Serialize(value, JsonOptions));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError("Could not write {Path} ({ExceptionType}).", path, ex.GetType().Name);
        }
    }
}
