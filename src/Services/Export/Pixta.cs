/*
 * Fills in title and tags in an uploaded CSV from source metadata keyed by file name, and reports
 * which rows matched, were not found or had conflicting candidates. Match parses the CSV, locates
 * the required columns in the header row, then asks Resolve for one metadata entry per data row.
 * On a match it overwrites the title and tag cells, and it writes every row back out, changed or
 * not. An optional choices map from file name to source path lets a caller settle an earlier
 * ambiguity on a later call.
 */
using System.Text;

namespace Valdazo.Services.Export;

public sealed record PixtaAmbiguity(string FileName, IReadOnlyList<PixtaSourceMetadata> Candidates);

public sealed record PixtaMatchSummary(
    int TotalRows,
    int Matched,
    IReadOnlyList<string> NotFound,
    IReadOnlyList<PixtaAmbiguity> Ambiguous);

public sealed record PixtaMatchResult(string OutputCsv, PixtaMatchSummary Summary);

public sealed class PixtaCsvFormatException : Exception
{
    public PixtaCsvFormatException(string message) : base(message) { }
}

public static class PixtaCsvMatcher
{
    public static PixtaMatchResult Match(
        string inputCsv,
        IReadOnlyDictionary<string, IReadOnlyList<PixtaSourceMetadata>> byFileName,
        IReadOnlyDictionary<string, string>? choices = null)
    {
        var rows = CsvReading.Parse(inputCsv);

        if (rows.Count == 0)
        {
            throw new PixtaCsvFormatException("empty");
        }

        var header = rows[0];

        // Header cells are trimmed and compared ignoring case, so " Tags" matches "tags"; the
        // first matching column wins and -1 means absent.
        int Col(string name)
        {
            for (var i = 0; i < header.Length; i++)
            {
                if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        var fileCol = Col("file_name");
        var titleCol = Col("title");
        var keywordsCol = Col("tags");

        // Every missing column is collected before throwing, so a header with only file_name gives
        // "missing required column(s): title, tags".
        var missing = new List<string>();
        if (fileCol < 0)
        {
            missing.Add("file_name");
        }

        if (titleCol < 0)
        {
            missing.Add("title");
        }

        if (keywordsCol < 0)
        {
            missing.Add("tags");
        }

        if (missing.Count > 0)
        {
            throw new PixtaCsvFormatException("missing required column(s): " + string.Join(", ", missing));
        }

        var writer = new StringBuilder();
        // The header is written back with only escaping applied; lines end with a bare \n.
        writer.Append(string.Join(",", header.Select(h => CsvWriting.Escape(h, ',')))).Append('\n');

        var notFound = new List<string>();
        var ambiguous = new List<PixtaAmbiguity>();
        var seenAmbiguous = new HashSet<string>(StringComparer.Ordinal);
        var matched = 0;
        var totalRows = 0;

        for (var r = 1; r < rows.Count; r++)
        {
            totalRows++;
            // Each row is fitted to the header width: short rows gain empty cells and cells beyond
            // the header are dropped.
            var row = new string[header.Length];
            for (var i = 0; i < header.Length; i++)
            {
                row[i] = i < rows[r].Length ? rows[r][i] : "";
            }

            var fileName = row[fileCol];
            var resolved = Resolve(fileName, byFileName, choices);

            switch (resolved.Kind)
            {
                case ResolveKind.Matched:
                    row[titleCol] = resolved.Metadata!.Title;
                    // All keywords go into the single tags cell, joined with ", ".
                    row[keywordsCol] = string.Join(", ", resolved.Metadata.Keywords);
                    matched++;
                    break;

                case ResolveKind.NotFound:
                    // Not-found names are not deduplicated, so a name on three rows appears three
                    // times.
                    notFound.Add(fileName);
                    break;

                case ResolveKind.Ambiguous:
                    // An ambiguous file name is reported once however many rows share it, while
                    // each such row is still counted and written unchanged.
                    if (seenAmbiguous.Add(fileName))
                    {
                        ambiguous.Add(new PixtaAmbiguity(fileName, resolved.Candidates));
                    }
                    break;
            }

            writer.Append(string.Join(",", row.Select(v => CsvWriting.Escape(v, ',')))).Append('\n');
        }

        var summary = new PixtaMatchSummary(totalRows, matched, notFound, ambiguous);
        return new PixtaMatchResult(writer.ToString(), summary);
    }

    private enum ResolveKind { Matched, NotFound, Ambiguous }

    private readonly record struct Resolved(
        ResolveKind Kind,
        PixtaSourceMetadata? Metadata,
        IReadOnlyList<PixtaSourceMetadata> Candidates);

    private static Resolved Resolve(
        string fileName,
        IReadOnlyDictionary<string, IReadOnlyList<PixtaSourceMetadata>> byFileName,
        IReadOnlyDictionary<string, string>? choices)
    {
        // A missing key and an empty candidate list both give NotFound.
        if (!byFileName.TryGetValue(fileName, out var candidates) || candidates.Count == 0)
        {
            return new Resolved(ResolveKind.NotFound, null, null!);
        }

        // A choice wins only when its path equals a candidate's SourcePath exactly; an unmatched
        // path falls through to the identical-metadata check.
        if (choices != null && choices.TryGetValue(fileName, out var chosenPath))
        {
            var picked = candidates.FirstOrDefault(c =>
                string.Equals(c.SourcePath, chosenPath, StringComparison.Ordinal));
            if (picked != null)
            {
                return new Resolved(ResolveKind.Matched, picked, candidates);
            }
        }

        var first = candidates[0];
        // Several candidates still match when all have the same title and keywords, e.g. two
        // copies of one image in different folders with equal metadata resolve to the first.
        var allIdentical = candidates.All(c => SameMetadata(c, first));
        if (!allIdentical)
        {
            return new Resolved(ResolveKind.Ambiguous, null, candidates);
        }

        return new Resolved(ResolveKind.Matched, first, candidates);
    }

    /// <summary>
    /// Ordinal and order-sensitive, so keywords that differ only in order or case make candidates
    /// ambiguous.
    /// </summary>
    private static bool SameMetadata(PixtaSourceMetadata a, PixtaSourceMetadata b) =>
        string.Equals(a.Title, b.Title, StringComparison.Ordinal) &&
        a.Keywords.SequenceEqual(b.Keywords, StringComparer.Ordinal);
}
