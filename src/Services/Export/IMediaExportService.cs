namespace Valdazo.Services.Export;

/// <summary>
/// Exports one folder's saved metadata to CSV.
/// </summary>
public interface IMediaExportService
{
    /// <summary>
    /// Writes the CSV files for the enabled formats into <paramref name="outputDirectory"/>
    /// and returns the total row count written.
    /// </summary>
    Task<int> ExportFolderAsync(string folderPath, string outputDirectory, IReadOnlyList<ICsvExportFormat> formats, bool includeFolderNameInFileName = false, CancellationToken ct = default);
}
