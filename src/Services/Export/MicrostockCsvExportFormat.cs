/*
 * Writes a generic four-column comma-separated file: file name, title, description and keywords,
 * with one line per row in list order.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

public sealed class MicrostockCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "microstock";

    public string Id => PlatformCode;
    public string DisplayName => "Microstock";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("filename,title,description,keywords");
        foreach (var row in rows)
        {
            // Keywords are joined with ", " into one cell, and that cell is escaped with the comma
            // delimiter like the other cells.
            var keywords = string.Join(", ", row.Keywords);
            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(row.Title, ',')}," +
                $"{CsvWriting.Escape(row.Description, ',')}," +
                $"{CsvWriting.Escape(keywords, ',')}");
        }
    }
}
