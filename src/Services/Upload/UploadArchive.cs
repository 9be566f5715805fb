using System;
using System.Collections.Generic;
using System.Linq;

namespace Valdazo.Services.Upload;

/// <summary>One month bucket in the archive (most recent first within a year).</summary>
public sealed record ArchiveMonth(int Year, int Month, IReadOnlyList<FolderOverview> Folders, int FileCount);

/// <summary>The archive view of the queue: the archived years plus the selected year's months.</summary>
public sealed record ArchiveView(
    IReadOnlyList<int> Years,
    int? Year,
    IReadOnlyList<ArchiveMonth> Months);

/// <summary>
/// Pure archive logic: which folders are archived (finished and no longer
/// needing attention) and how they are grouped by year/month with file counts. Pure
/// function of the queue; year/month bucketing uses the active home zone, the same
/// policy as the History filter perspective.
/// </summary>
public static class UploadArchive
{
    /// <summary>
    /// A folder that finished but still needs attention stays out of the archive until the
    /// attention clears.
    /// </summary>
    public static bool InArchive(FolderOverview folder) => !folder.NeedsAttention && folder.LastFinishedAt is not null;

    /// <summary>
    /// Build the archive view over <paramref name="folders"/>, bucketing by the
    /// folder's last finish timestamp (the archived point in time) in <paramref name="zone"/>.
    /// </summary>
    public static ArchiveView Build(
        IEnumerable<FolderOverview> folders, int? requestedYear, int currentYear, TimeZoneInfo zone)
    {
        // Each folder is converted to the home zone once, so year, month and ordering all agree on
        // the same local timestamp.
        var set = folders.Where(InArchive)
            .Select(folder => (Folder: folder, At: JournalTime.ToLocal(folder.LastFinishedAt!.Value, zone)))
            .ToList();

        // Years are newest first, so years[0] is the most recent archived year.
        var years = set.Select(entry => entry.At.Year).Distinct().OrderByDescending(year => year)
            .ToList();

        // Fallback order: the requested year only if it has archived folders, else the current
        // year if present, else the newest archived year; null only when nothing is archived.
        int? year = requestedYear is { } requested && years.Contains(requested)
            ? requested
            : years.Contains(currentYear) ? currentYear : years.Count > 0 ? years[0] : null;

        var months = set.Where(entry => entry.At.Year == year)
            .GroupBy(entry => entry.At.Month)
            .OrderByDescending(group => group.Key)
            .Select(group =>
            {
                var inMonth = group.OrderByDescending(entry => entry.At)
                    .Select(entry => entry.Folder).ToList();
                // Safe to unwrap: months is empty whenever year is null, because no entry's year
                // equals null.
                return new ArchiveMonth(year!.Value, group.Key, inMonth,
                    inMonth.Sum(folder => folder.FileCount));
            })
            .ToList();

        return new ArchiveView(years, year, months);
    }
}
