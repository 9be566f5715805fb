/*
 * Exports one folder's media metadata to CSV files, one or two per requested format. It reads
 * catalog snapshots and folder configuration, keeps only complete snapshots, and turns each into
 * an ExportRow with its editorial flag worked out by EditorialRule. Every format in the call
 * shares one timestamp and an optional folder prefix in its file name. Formats that split by media
 * kind get separate photo and video files; the other formats get all rows in one file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Valdazo.Models;
using Valdazo.Services.Upload;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Export;

public sealed class MediaExportService : IMediaExportService
{
    /// <summary>
    /// The output files are UTF-8 with no byte order mark written at the start.
    /// </summary>
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// This shared empty map stands in for snapshots with null categories, so the formats always
    /// get a dictionary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EmptyCategories =
        new Dictionary<string, IReadOnlyList<string>>();

    private readonly IMediaCatalogService _catalog;
    private readonly IFolderConfigService _folderConfig;
    private readonly ILogger<MediaExportService> _logger;

    public MediaExportService(
        IMediaCatalogService catalog,
        IFolderConfigService folderConfig,
        ILogger<MediaExportService> logger)
    {
        _catalog = catalog;
        _folderConfig = folderConfig;
        _logger = logger;
    }

    public async Task<int> ExportFolderAsync(
        string folderPath,
        string outputDirectory,
        IReadOnlyList<ICsvExportFormat> formats,
        bool includeFolderNameInFileName = false,
        CancellationToken ct = default)
    {
        // With no formats requested, this returns 0 before reading the catalog or creating the
        // output directory.
        if (formats.Count == 0) return 0;

        var snapshots = await _catalog.GetSnapshotsAsync(folderPath, ct);
        var config = await _folderConfig.LoadAsync(folderPath, ct);
        var folderName = UploadPaths.FolderName(folderPath);

        // Rows are built once and reused by every format, so the row count and order are the same
        // in each file.
        var rows = snapshots
            .Where(IsExportable)
            .Select(s => ToRow(s, EditorialRule.Of(s.IsEditorial, config, folderName)))
            .ToList();

        Directory.CreateDirectory(outputDirectory);
        // One local timestamp is taken per call, so every file from the same export carries the
        // same suffix.
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
        var folderPrefix = includeFolderNameInFileName ? BuildFolderPrefix(folderPath) : "";

        foreach (var format in formats)
        {
            // A split format writes a file for a media kind only when it has rows, so a folder
            // with photos only gets just "<prefix><id>_photo_<timestamp>_valdazo.csv".
            if (format is IMediaSplitCsvExportFormat split)
            {
                var photos = rows.Where(r => !r.IsVideo).ToList();
                var videos = rows.Where(r => r.IsVideo).ToList();
                if (photos.Count > 0)
                    await WritePartitionAsync(outputDirectory, folderPrefix + format.Id + "_photo_" + timestamp,
                        w => split.WriteAsync(w, photos, MediaKind.Photo));
                if (videos.Count > 0)
                    await WritePartitionAsync(outputDirectory, folderPrefix + format.Id + "_video_" + timestamp,
                        w => split.WriteAsync(w, videos, MediaKind.Video));
            }
            else
            {
                // Non-split formats always get a file, which holds only the header line when no
                // row is exportable.
                await WritePartitionAsync(outputDirectory, folderPrefix + format.Id + "_" + timestamp,
                    w => format.WriteAsync(w, rows));
            }
        }

        _logger.LogInformation(
            "Exported {Count} rows from {Folder} to {Dir} using formats: {Formats}",
            rows.Count, folderPath, outputDirectory,
            string.Join(", ", formats.Select(f => f.Id)));
        // The count returned is the number of exportable rows, not the number of files written.
        return rows.Count;
    }

    private static async Task WritePartitionAsync(string outputDirectory, string baseName, Func<StreamWriter, Task> write)
    {
        var path = Path.Combine(outputDirectory, baseName + "_valdazo.csv");
        // append: false means an existing file with the same name is overwritten.
        await using var writer = new StreamWriter(path, append: false, encoding: Utf8NoBom);
        await write(writer);
    }

    private static string BuildFolderPrefix(string folderPath)
    {
        // Trailing separators are trimmed first so "/shots/Beach/" gives "Beach"; a path that
        // trims to nothing yields no prefix.
        var name = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrWhiteSpace(name)) return "";

        // Each character that is not allowed in a file name becomes "_", so the prefix can be used
        // in the output path.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name + "_";
    }

    /// <summary>
    /// A snapshot is exported only if its title and description contain non-whitespace text and it
    /// has at least one keyword.
    /// </summary>
    private static bool IsExportable(MediaFileSnapshot s) =>
        !string.IsNullOrWhiteSpace(s.Title) &&
        !string.IsNullOrWhiteSpace(s.Description) &&
        s.Keywords.Count > 0;

    /// <summary>
    /// Nullable snapshot fields become empty strings or the shared empty map, so the format writers
    /// never receive null text.
    /// </summary>
    private static ExportRow ToRow(MediaFileSnapshot s, bool isEditorial)
        => new(
            s.FileName,
            s.Title ?? "",
            s.Description ?? "",
            s.Keywords,
            s.Categories ?? EmptyCategories,
            isEditorial,
            s.Country ?? "",
            s.City ?? "",
            s.ShootingDate ?? "",
            s.IsVideo);
}
