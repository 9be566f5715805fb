using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

/// <summary>
/// Pixta CSV format. Columns: file_id (empty for new uploads), file_name, title, tags (comma-separated), comment.
/// </summary>
public sealed class PixtaCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "pixta";

    public string Id => PlatformCode;
    public string DisplayName => "Pixta";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        // file_id and comment are always written empty, leaving five columns per row.
        await writer.WriteLineAsync("file_id,file_name,title,tags,comment");
        foreach (var row in rows)
        {
            // Tags are joined with comma and space and escaped as one cell, so their commas do not
            // split columns.
            var tags = string.Join(", ", row.Keywords);
            await writer.WriteLineAsync(
                $",{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(row.Title, ',')}," +
                $"{CsvWriting.Escape(tags, ',')},");
        }
    }
}

/// <summary>Read-side input for <see cref="IPixtaMetadataSource.ReadAllAsync"/>; row identified by source filename.</summary>
public sealed record PixtaSourceMetadata(string SourcePath, string? Title, IReadOnlyList<string> Keywords);
