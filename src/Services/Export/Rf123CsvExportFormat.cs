/*
 * Writes the 123RF CSV, one line per row, with the file name in both filename columns, the
 * description, all keywords joined by ", ", and an empty country cell.
 */
namespace Valdazo.Services.Export;

public sealed class Rf123CsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "123rf";

    public string Id => PlatformCode;
    public string DisplayName => "123RF";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("oldfilename,123rf_filename,description,keywords,country");
        foreach (var row in rows)
        {
            var keywords = string.Join(", ", row.Keywords);
            await writer.WriteLineAsync($"{CsvWriting.Escape(row.FileName, ',')},{CsvWriting.Escape(row.FileName, ',')},{CsvWriting.Escape(row.Description, ',')},{CsvWriting.Escape(keywords, ',')},");
        }
    }
}
