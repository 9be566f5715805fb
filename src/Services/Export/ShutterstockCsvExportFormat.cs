/*
 * Writes the Shutterstock CSV, one line per row, taking categories from the row's per-platform map
 * under the shutterstock code.
 */
namespace Valdazo.Services.Export;

public sealed class ShutterstockCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "shutterstock";

    public string Id => PlatformCode;
    public string DisplayName => "Shutterstock";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("Filename,Description,Keywords,Categories,Editorial,Mature content,illustration");

        foreach (var row in rows)
        {
            var keywords = string.Join(", ", row.Keywords);
            // Rows without a shutterstock entry get an empty Categories cell. Categories are
            // joined with a bare comma inside one escaped cell, while keywords use ", ". The last
            // two columns are always no.
            var categories = row.CategoriesByPlatform.TryGetValue(PlatformCode, out var c)
                ? c
                : Array.Empty<string>();
            var categoriesCell = string.Join(",", categories);
            var editorial = row.IsEditorial ? "yes" : "no";

            await writer.WriteLineAsync($"{CsvWriting.Escape(row.FileName, ',')},{CsvWriting.Escape(row.Description, ',')},{CsvWriting.Escape(keywords, ',')},{CsvWriting.Escape(categoriesCell, ',')},{editorial},no,no");
        }
    }
}
