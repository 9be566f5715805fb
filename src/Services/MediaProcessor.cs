/*
 * Static helpers that classify a path by its upload format, list the supported media files in one
 * folder, and merge extra keywords into a keyword list. Format and kind checks delegate to
 * UploadFormatsExtensions, so whatever it recognizes defines what counts as media here.
 */
using Valdazo.Models;
using Valdazo.Services.Upload;

namespace Valdazo.Services;

public static class MediaProcessor
{
    public static bool IsVideo(string path)
        => UploadFormatsExtensions.KindOf(path) == MediaKind.Video;

    public static bool IsSvg(string path)
        => UploadFormatsExtensions.FromFileName(path) == UploadFormats.Svg;

    public static List<string> ScanMediaFiles(
        string directory,
        int? maxResults = null,
        CancellationToken cancellationToken = default)
    {
        // A missing directory yields an empty list rather than an exception.
        if (!Directory.Exists(directory))
            return [];

        List<string> results = [];
        foreach (var file in Directory.EnumerateFiles(
            directory,
            "*",
            SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (UploadFormatsExtensions.FromFileName(file) == UploadFormats.None)
                continue;
            // Hidden dot-files are skipped even when their extension is supported.
            if (Path.GetFileName(file).StartsWith('.'))
                continue;
            results.Add(file);
            // The cap applies in enumeration order before sorting, so the kept files are the first
            // ones the file system yields, not the first alphabetically.
            if (maxResults is not null && results.Count >= maxResults.Value)
                break;
        }
        // An ordinal sort gives a culture-independent, repeatable order.
        results.Sort(StringComparer.Ordinal);
        return results;
    }

    public static List<string> InsertAdditionalKeywords(
        IReadOnlyList<string> keywords,
        IReadOnlyList<string> additional,
        KeywordsPosition position)
    {
        // Returns a new copy even when there is nothing to add.
        if (additional.Count == 0)
            return keywords.ToList();

        switch (position)
        {
            case KeywordsPosition.Start:
                return [.. additional, .. keywords];

            // Splits at Count/2, so with 5 keywords the additional ones go after the first 2;
            // duplicates are kept.
            case KeywordsPosition.Middle:
                return
                [
                    .. keywords.Take(keywords.Count / 2),
                    .. additional,
                    .. keywords.Skip(keywords.Count / 2),
                ];

            // Covers the end position and any other enum value.
            default:
                return [.. keywords, .. additional];
        }
    }
}
