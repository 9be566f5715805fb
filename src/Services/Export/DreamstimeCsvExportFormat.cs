using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Valdazo.Models;

namespace Valdazo.Services.Export;

/// <summary>
/// Dreamstime CSV ("Bulk Upload" template). Columns:
/// Filename, Image Name/Video Name, Description, Category 1, Category 2, Category 3, keywords,
/// Free, W-EL, P-EL, SR-EL, SR-Price, Editorial, MR doc Ids, Pr Docs.
/// Dreamstime splits photos and videos into separate files — use the split overload.
/// </summary>
public sealed class DreamstimeCsvExportFormat : IMediaSplitCsvExportFormat
{
    public const string PlatformCode = "dreamstime";

    private readonly DreamstimeExportOptions _options;

    public DreamstimeCsvExportFormat() : this(new DreamstimeExportOptions()) { }

    public DreamstimeCsvExportFormat(DreamstimeExportOptions options)
    {
        // The options are copied with a with-expression, so later changes to the caller's instance
        // do not alter this format's output.
        _options = options with { };
    }

    public string Id => PlatformCode;
    public string DisplayName => "Dreamstime";

    /// <summary>
    /// Without a media kind the rows are written as photos, with the Image Name header.
    /// </summary>
    public Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows)
        => WriteAsync(writer, rows, MediaKind.Photo);

    public async Task WriteAsync(StreamWriter writer, IReadOnlyList<ExportRow> rows, MediaKind kind)
    {
        var nameHeader = kind == MediaKind.Video ? "Video Name" : "Image Name";

        await writer.WriteLineAsync(
            $"Filename,{nameHeader},Description,Category 1,Category 2,Category 3,keywords," +
            "Free,W-EL,P-EL,SR-EL,SR-Price,Editorial,MR doc Ids,Pr Docs");

        // License flags come from the options once per file, so every non-editorial row gets the
        // same cells.
        var free = _options.Free ? "1" : "0";
        var webEl = _options.WebEl ? "1" : "0";
        var printEl = _options.PrintEl ? "1" : "0";
        var srEl = _options.SrEl ? "1" : "0";
        // A null SR-Price becomes an empty cell; a set price is written with invariant culture, so
        // a decimal point never turns into a comma that would split the cell.
        var srPrice = _options.SrPrice?.ToString(CultureInfo.InvariantCulture) ?? "";
        var licenseCells = $"{free},{webEl},{printEl},{srEl},{srPrice},";

        foreach (var row in rows)
        {
            // A row with no Dreamstime categories still gets three category cells, each written as
            // 0.
            if (!row.CategoriesByPlatform.TryGetValue(PlatformCode, out var cats))
                cats = [];

            var keywords = string.Join(",", row.Keywords);
            // Only the first three categories are used; any more are dropped.
            var cat1 = cats.Count > 0 ? cats[0] : "0";
            var cat2 = cats.Count > 1 ? cats[1] : "0";
            var cat3 = cats.Count > 2 ? cats[2] : "0";
            var editorial = row.IsEditorial ? "1" : "0";
            // Editorial assets cannot be sold under commercial licenses: emit 0 and drop SR-Price.
            var cells = row.IsEditorial ? "0,0,0,0,," : licenseCells;
            // The title is capped at 130 characters.
            var title = CsvWriting.TruncateAtWord(CsvWriting.StripEditorialPrefix(row.Title, row.IsEditorial), 130);

            await writer.WriteLineAsync(
                $"{CsvWriting.Escape(row.FileName, ',')}," +
                $"{CsvWriting.Escape(title, ',')}," +
                $"{CsvWriting.Escape(row.Description, ',')}," +
                $"{CsvWriting.Escape(cat1, ',')}," +
                $"{CsvWriting.Escape(cat2, ',')}," +
                $"{CsvWriting.Escape(cat3, ',')}," +
                $"{CsvWriting.Escape(keywords, ',')}," +
                $"{cells}" +
                $"{editorial},,");
        }
    }
}
