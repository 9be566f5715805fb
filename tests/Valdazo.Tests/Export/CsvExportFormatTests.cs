/*
 * Writes one shared row through each site's CSV export format into memory and compares the header
 * and data lines exactly. It also checks Dreamstime's per-media-kind split and licence columns,
 * and CsvWriting.TruncateAtWord.
 */
using System.Text;
using Valdazo.Models;
using Valdazo.Services.Export;

namespace Valdazo.Tests.Export;

public class CsvExportFormatTests
{
    /// <summary>
    /// The file name and description contain commas and the title contains double quotes, so both
    /// quoting and quote doubling are exercised. Each site gets its own category list.
    /// </summary>
    private static readonly ExportRow Row = new(
        "sea, sunset.jpg",
        "Editorial: Boats at \"golden\" hour",
        "Boats in a harbour, at sunset",
        ["boat", "sea"],
        new Dictionary<string, IReadOnlyList<string>>
        {
            ["shutterstock"] = ["Nature", "Travel"],
            ["adobestock"] = ["11", "3"],
            ["dreamstime"] = ["112"],
        },
        IsEditorial: true,
        Country: "Italy",
        City: "Genoa",
        ShootingDate: "2024-05-03T10:00:00");

    /// <summary>
    /// UTF-8 without a byte-order mark keeps the first line equal to the header. leaveOpen lets the
    /// stream be read after the writer is disposed, which flushes it. Splitting on
    /// Environment.NewLine with RemoveEmptyEntries drops the empty piece after the final line
    /// break.
    /// </summary>
    private static async Task<string[]> Write(Func<StreamWriter, Task> write)
    {
        var stream = new MemoryStream();
        await using (var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true))
            await write(writer);
        return Encoding.UTF8.GetString(stream.ToArray()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Examples from the expected rows: Adobe takes only the first category "11", Shutterstock
    /// joins categories without a space, Getty keeps only the date part of the shooting date, and
    /// Pond5 drops the "Editorial: " prefix from the title and writes the city as both City and
    /// Region.
    /// </summary>
    [Theory]
    [InlineData(typeof(ShutterstockCsvExportFormat), "Filename,Description,Keywords,Categories,Editorial,Mature content,illustration",
        "\"sea, sunset.jpg\",\"Boats in a harbour, at sunset\",\"boat, sea\",\"Nature,Travel\",yes,no,no")]
    [InlineData(typeof(AdobeStockCsvExportFormat), "Filename,Title,Keywords,Category",
        "\"sea, sunset.jpg\",\"Boats in a harbour, at sunset\",\"boat, sea\",11")]
    [InlineData(typeof(GettyImagesCsvExportFormat), "file name,created date,description,country,brief code,title,keywords",
        "\"sea, sunset.jpg\",2024-05-03,\"Boats in a harbour, at sunset\",Italy,,\"Editorial: Boats at \"\"golden\"\" hour\",\"boat, sea\"")]
    [InlineData(typeof(PixtaCsvExportFormat), "file_id,file_name,title,tags,comment",
        ",\"sea, sunset.jpg\",\"Editorial: Boats at \"\"golden\"\" hour\",\"boat, sea\",")]
    [InlineData(typeof(Pond5CsvExportFormat), "OriginalFilename,Title,Description,Keywords,City,Region,Country,SpecifySource,ModelReleased,PropertyReleased,Release,Copyright,Price,Pricelarge,Editorial",
        "\"sea, sunset.jpg\",\"Boats at \"\"golden\"\" hour\",\"Boats in a harbour, at sunset\",\"boat, sea\",Genoa,Genoa,Italy,,,,,,,,yes")]
    public async Task Format_writes_its_header_and_quotes_only_fields_that_need_it(Type format, string header, string row)
    {
        // Each format is built through its parameterless constructor.
        var csv = (ICsvExportFormat)Activator.CreateInstance(format)!;

        var lines = await Write(w => csv.WriteAsync(w, [Row]));

        Assert.Equal([header, row], lines);
    }

    [Fact]
    public async Task Dreamstime_splits_by_media_kind_and_gives_editorial_rows_no_licences()
    {
        // Free, W-EL and an SR price of 40 are switched on so the commercial row shows them.
        var csv = new DreamstimeCsvExportFormat(new DreamstimeExportOptions { Free = true, WebEl = true, SrPrice = 40 });
        var commercial = Row with { IsEditorial = false, Title = "Boats" };

        // The Video kind selects the video header, which has a "Video Name" column.
        var video = await Write(w => csv.WriteAsync(w, [Row, commercial], MediaKind.Video));

        Assert.StartsWith("Filename,Video Name,Description,", video[0]);
        // The editorial row gets 0 in every licence column, and its keywords are joined without a
        // space.
        Assert.Equal("\"sea, sunset.jpg\",\"Boats at \"\"golden\"\" hour\",\"Boats in a harbour, at sunset\",112,0,0,\"boat,sea\",0,0,0,0,,1,,", video[1]);
        // Only the commercial row carries the chosen licences and the price of 40.
        Assert.EndsWith(",1,1,0,0,40,0,,", video[2]);
    }

    /// <summary>
    /// A value with no space is cut hard at the limit, so "redappletree" at 5 gives "redap". A
    /// value within the limit is returned unchanged. One with spaces is cut back to a word end,
    /// here "red" for a limit of 9.
    /// </summary>
    [Theory]
    [InlineData("red apple tree", 9, "red")]
    [InlineData("redappletree", 5, "redap")]
    [InlineData("short", 80, "short")]
    public void Titles_are_cut_at_a_word_boundary(string value, int max, string expected)
        => Assert.Equal(expected, CsvWriting.TruncateAtWord(value, max));
}
