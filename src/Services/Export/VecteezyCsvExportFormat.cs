/*
 * Writes the Vecteezy CSV with file name, title, description and at most the first 50 keywords per
 * row.
 */
namespace Valdazo.Services.Export;

public sealed class VecteezyCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "vecteezy";
    private const int MaxKeywords = 50;

    public string Id => PlatformCode;
    public string DisplayName => "Vecteezy";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("Filename,Title,Description,Keywords");
        foreach (var row in rows)
        {
            // The file name passes through NormalizeStockFilename before escaping, unlike the
            // other formats here, which write it as given.
            var filename = CsvWriting.NormalizeStockFilename(row.FileName);
            var keywords = string.Join(", ", row.Keywords.Take(MaxKeywords));
            await writer.WriteLineAsync($"{CsvWriting.Escape(filename, ',')},{CsvWriting.Escape(row.Title, ',')},{CsvWriting.Escape(row.Description, ',')},{CsvWriting.Escape(keywords, ',')}");
        }
    }
}
