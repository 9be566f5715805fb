/*
 * Writes the Pond5 upload CSV: a fixed 15-column header, then one line per export row. Titles lose
 * their editorial prefix and are cut at a word boundary to at most 80 characters. Keywords are
 * capped at the first 50, and location cells are filled only for editorial rows. The media-kind
 * overload ignores the kind and writes the same layout.
 */
using System.IO;

namespace Valdazo.Services.Export;

public sealed class Pond5CsvExportFormat : IMediaSplitCsvExportFormat, ICsvExportFormat
{
    private const char Delimiter = ',';
    private const int TitleMaxLength = 80;
    private const int MaxKeywords = 50;

    public string Id => "pond5";
    public string DisplayName => "Pond5";

    public Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows, MediaKind kind)
        => WriteAsync(writer, rows);

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("OriginalFilename,Title,Description,Keywords,City,Region,Country,SpecifySource,ModelReleased,PropertyReleased,Release,Copyright,Price,Pricelarge,Editorial");
        foreach (var row in rows)
        {
            var title = CsvWriting.TruncateAtWord(CsvWriting.StripEditorialPrefix(row.Title, row.IsEditorial), TitleMaxLength);
            var keywords = string.Join(", ", row.Keywords.Take(MaxKeywords));
            // Non-editorial rows get empty City, Region and Country cells.
            var city = row.IsEditorial ? row.City : "";
            var country = row.IsEditorial ? row.Country : "";

            var fields = new[]
            {
                row.FileName,          // OriginalFilename
                title,                 // Title
                row.Description,       // Description
                keywords,              // Keywords
                city,                  // City
                city,                  // Region
                country,               // Country
                "",                    // SpecifySource
                "",                    // ModelReleased
                "",                    // PropertyReleased
                "",                    // Release
                "",                    // Copyright
                "",                    // Price
                "",                    // Pricelarge
                row.IsEditorial ? "yes" : "no" // Editorial
            };

            await writer.WriteLineAsync(string.Join(Delimiter, fields.Select(f => CsvWriting.Escape(f, Delimiter))));
        }
    }
}
