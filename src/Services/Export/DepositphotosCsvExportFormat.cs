/*
 * Writes ExportRow metadata as comma-separated lines under a fixed five-column header, one line
 * per row in list order, to the supplied writer.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

/// <summary>
/// Depositphotos CSV ("Easy Edit") format. Columns:
/// Filename, Description, Keywords, Nudity, Editorial.
/// </summary>
public sealed class DepositphotosCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "depositphotos";

    public string Id => PlatformCode;
    public string DisplayName => "Depositphotos";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("Filename,Description,Keywords,Nudity,Editorial");
        foreach (var row in rows)
        {
            // All keywords go into one cell joined by ", ", so that cell is passed through
            // CsvWriting.Escape with the comma delimiter like the other text cells.
            var keywords = string.Join(", ", row.Keywords);
            var editorial = row.IsEditorial ? "1" : "0";
            // The Nudity cell is always the literal 0, and Editorial is 1 or 0 from the row flag.
            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(row.Description, ',')}," +
                $"{CsvWriting.Escape(keywords, ',')}," +
                "0," +
                editorial);
        }
    }
}
