namespace Valdazo.Services.Export;

/// <summary>One CSV format for a media export class (photo or video).</summary>
public interface ICsvExportFormat
{
    /// <summary>Stable id used by callers to request specific formats.</summary>
    string Id { get; }

    /// <summary>Label shown on the export menu item.</summary>
    string DisplayName { get; }

    /// <summary>
    /// Writes <paramref name="rows"/> as CSV to an open writer.
    /// </summary>
    Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows);
}

/// <summary>
/// A format that writes differently depending on the media kind.
/// </summary>
public interface IMediaSplitCsvExportFormat : ICsvExportFormat
{
    /// <summary>
    /// Called once for each media kind, so photo and video rows can be written differently.
    /// </summary>
    Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows, MediaKind kind);
}
