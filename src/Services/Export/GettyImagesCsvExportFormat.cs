/*
 * Writes rows in a seven-column layout that puts the shooting date, description, country, title
 * and keywords per file, with the brief code cell always empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

/// <summary>
/// Getty Images CSV format (flat schema shared with iStock):
/// file name,created date,description,country,brief code,title,keywords
/// Brief code stays empty.
/// </summary>
public sealed class GettyImagesCsvExportFormat : ICsvExportFormat
{
    /// <summary>
    /// There is no PlatformCode constant here, so this literal alone is the identifier, and
    /// MediaExportService uses it as the output file name prefix, as in
    /// "gettyimages_&lt;timestamp&gt;_valdazo.csv".
    /// </summary>
    public string Id => "gettyimages";
    public string DisplayName => "Getty Images";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("file name,created date,description,country,brief code,title,keywords");
        foreach (var row in rows)
        {
            var keywords = string.Join(", ", row.Keywords);
            // ShootingDate is an empty string when the snapshot had none, and
            // CsvWriting.FormatDate turns it into the created date cell.
            var createdDate = CsvWriting.FormatDate(row.ShootingDate);
            // The leading comma before the title adds the empty brief code cell between country
            // and title.
            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(createdDate, ',')}," +
                $"{CsvWriting.Escape(row.Description, ',')}," +
                $"{CsvWriting.Escape(row.Country, ',')}," +
                $",{CsvWriting.Escape(row.Title, ',')}," +
                $"{CsvWriting.Escape(keywords, ',')}");
        }
    }
}
