/*
 * Writes a header line and then one CSV line per export row, with the file name, the description
 * as the title, the keywords joined by comma and space, and the first category stored under the
 * adobestock platform code, escaping each field before it is written.
 */
namespace Valdazo.Services.Export;

// The Adobe Stock option of the Export CSV dialog.
public sealed class AdobeStockCsvExportFormat : ICsvExportFormat
{
    public const string PlatformCode = "adobestock";

    public string Id => "adobe-stock";

    public string DisplayName => "Adobe Stock";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("Filename,Title,Keywords,Category");

        foreach (var row in rows)
        {
            var keywords = string.Join(", ", row.Keywords);
            IReadOnlyList<string> categories =
                row.CategoriesByPlatform.TryGetValue(PlatformCode, out var value)
                    ? value
                    : Array.Empty<string>();
            // Only the first category is written; a row with no categories under this platform
            // code gets an empty Category field.
            var category = categories.Count > 0 ? categories[0] : "";

            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName)},{CsvWriting.Escape(row.Description)},{CsvWriting.Escape(keywords)},{CsvWriting.Escape(category)}");
        }
    }
}
