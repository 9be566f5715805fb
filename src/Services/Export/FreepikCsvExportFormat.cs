/*
 * Writes rows as seven-column comma-separated lines, filling only file name, title and tags and
 * leaving the remaining cells fixed, so every line has the header's column count.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

/// <summary>
/// Magnific (Freepik) contributor CSV import format.
/// Columns: filename,title,tags,is_ai,ai_prompt,ai_model,people_count.
/// Filled: filename + title (≤100 chars) + tags; the remaining columns are written empty or 0.
/// </summary>
public sealed class FreepikCsvExportFormat : ICsvExportFormat
{
    private const int TitleMaxLength = 100;

    public const string PlatformCode = "freepik";

    public string Id => PlatformCode;
    public string DisplayName => "Magnific (Freepik)";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("filename,title,tags,is_ai,ai_prompt,ai_model,people_count");
        foreach (var row in rows)
        {
            // Tags are joined with a bare comma, with no space after it, and the whole list is
            // escaped as a single cell.
            var tags = string.Join(",", row.Keywords);
            // The title is limited to TitleMaxLength (100) characters through
            // CsvWriting.TruncateAtWord before escaping.
            var title = CsvWriting.TruncateAtWord(row.Title, TitleMaxLength);
            // The trailing ",,,0" leaves is_ai, ai_prompt and ai_model empty and writes 0 for
            // people_count.
            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(title, ',')}," +
                $"{CsvWriting.Escape(tags, ',')}," +
                ",,,0");
        }
    }
}
