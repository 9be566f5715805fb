/*
 * Writes rows in the same seven-column layout and cell order as the Getty Images format: shooting
 * date, description, country, an empty brief code cell, then title and keywords.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Valdazo.Services.Export;

/// <summary>
/// iStock CSV format (flat schema shared with Getty Images):
/// file name,created date,description,country,brief code,title,keywords
/// Brief code stays empty.
/// </summary>
public sealed class IStockCsvExportFormat : ICsvExportFormat
{
    /// <summary>
    /// This code is also the Id, so it starts every file name this format produces, for example
    /// "istock_&lt;timestamp&gt;_valdazo.csv".
    /// </summary>
    public const string PlatformCode = "istock";

    public string Id => PlatformCode;
    public string DisplayName => "iStock";

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
    {
        await writer.WriteLineAsync("file name,created date,description,country,brief code,title,keywords");
        foreach (var row in rows)
        {
            // Keywords become one cell joined with ", ", escaped as a whole because the joined
            // text contains the delimiter.
            var keywords = string.Join(", ", row.Keywords);
            var createdDate = CsvWriting.FormatDate(row.ShootingDate);
            // The ",," before the title leaves the brief code column empty.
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
