namespace Valdazo.Services.Upload;

/// <summary>
/// Sort uses OrderBy, which is stable, so connections of the same preset keep their relative order
/// and the main connection stays first.
/// </summary>
public static class StockConnectionOrdering
{
    /// <summary>Ordered to match the catalog, because screens list connections in the order they are handed in.</summary>
    public static IReadOnlyList<StockConnection> Sort(
        IEnumerable<StockConnection> connections, StockPresetCatalog catalog)
        => connections.OrderBy(c => catalog.PresetOf(c) is { } preset ? catalog.Position(preset) : catalog.All.Count).ToList();

    /// <summary>
    /// The configured connection of a stock preset: the first connection that names the preset.
    /// </summary>
    public static StockConnection? MainConnection(UploadSettings settings, string presetId)
        => settings.Connections.FirstOrDefault(c => c.PresetId == presetId);

    /// <summary>
    /// Whether the connection is a copy kept for a second account rather than the preset's configured connection.
    /// A connection without a preset is never a copy.
    /// </summary>
    public static bool IsCopy(UploadSettings settings, StockConnection connection)
        => connection.PresetId is { } presetId && MainConnection(settings, presetId)?.Id != connection.Id;
}
