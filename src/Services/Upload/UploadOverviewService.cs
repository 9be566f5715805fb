using Valdazo.Data;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Valdazo.Services.Upload;

/// <summary>
/// The single reader of folder bring-up. <see cref="GetAsync"/> answers
/// "what is this folder?" for one folder: a short journal read and a plan
/// read, then <see cref="UploadOverviewBuilder.Build"/>. Every journal query
/// runs without tracking, so no read writes.
/// </summary>
public sealed class UploadOverviewService
{
    private readonly IDbContextFactory<ValdazoDbContext> _db;
    private readonly UploadPlanService _plans;

    public UploadOverviewService(
        IDbContextFactory<ValdazoDbContext> db, UploadPlanService plans)
    {
        _db = db;
        _plans = plans;
    }

    /// <summary>
    /// The path of every folder the journal has made, in no particular order.
    /// A folder without any session is not here.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListFolderPathsAsync(
        CancellationToken ct = default)
    {
        await using ValdazoDbContext ctx = await _db.CreateDbContextAsync(ct);
        // The session check runs as a subquery in the database, so only folders with sessions are
        // fetched.
        return await ctx.UploadFolders
            .AsNoTracking()
            .Where(f => ctx.UploadSessions.Any(s => s.UploadFolderId == f.Id))
            .Select(f => f.Path)
            .ToListAsync(ct);
    }

    /// <summary>
    /// The overview of one folder, or null when it has no journal.
    /// </summary>
    public async Task<FolderOverview?> GetAsync(
        string folderPath, CancellationToken ct = default)
    {
        // The path is normalized before lookup so it matches the stored Path exactly; the folder
        // query compares with plain equality.
        string path = UploadPaths.Normalize(folderPath);

        FolderJournalFacts? facts = await ReadFactsAsync(path, ct);
        if (facts is null)
            return null;

        // The plan is read without disk sizes, after the journal read has
        // closed its context.
        UploadPlan plan =
            await _plans.GetPlanWithoutDiskSizesAsync(path, ct);

        return UploadOverviewBuilder.Build(facts, plan);
    }

    /// <summary>
    /// The latest unfinished session's state and reason, the newest finish
    /// time across the finished sessions, the failures not yet dismissed, the
    /// number of distinct files and the per-account counts: one folder read,
    /// one session read, one record read. Null when no folder or no session
    /// was ever journaled under this path. Ordering and time comparisons run
    /// in memory, so lexicographic date ordering never decides anything a
    /// <see cref="DateTime"/> comparison does not also decide.
    /// </summary>
    private async Task<FolderJournalFacts?> ReadFactsAsync(string path, CancellationToken ct)
    {
        await using ValdazoDbContext ctx = await _db.CreateDbContextAsync(ct);

        var folder = await ctx.UploadFolders
            .AsNoTracking()
            .Where(f => f.Path == path)
            .Select(f => new { f.Id, f.FailuresDismissedAt })
            .FirstOrDefaultAsync(ct);
        if (folder is null)
            return null;

        var sessions = await ctx.UploadSessions
            .AsNoTracking()
            .Where(s => s.UploadFolderId == folder.Id)
            .Select(s => new
            {
                s.Id, s.State, s.PauseReason, s.StartedAt, s.FinishedAt
            })
            .ToListAsync(ct);
        // A folder row with no sessions is treated as never journaled, matching
        // ListFolderPathsAsync, which leaves such folders out.
        if (sessions.Count == 0)
            return null;

        // Only unfinished sessions compete here; StartedAt ties fall to the higher Id, so the
        // choice is deterministic when two sessions share a start time.
        var latest = sessions
            .Where(s => s.State != UploadSessionState.Finished)
            .OrderByDescending(s => s.StartedAt)
            .ThenByDescending(s => s.Id)
            .FirstOrDefault();
        // Max over an empty sequence of nullable DateTime yields null rather than throwing, so a
        // folder with no finished session reports no finish time.
        DateTime? finished = sessions
            .Where(s => s.State == UploadSessionState.Finished)
            .Max(s => s.FinishedAt);

        var records = await ctx.UploadRecords
            .AsNoTracking()
            .Where(r => r.UploadFolderId == folder.Id)
            .Select(r => new { r.AccountKey, r.FileName, r.State, r.FailedAt })
            .ToListAsync(ct);

        DateTime? dismissedAt = folder.FailuresDismissedAt;
        // With no dismissal every failed record counts; after a dismissal a failure counts only
        // when its FailedAt is strictly later, and a failed record without FailedAt is then
        // hidden.
        IReadOnlySet<FailedSlot> failed = records
            .Where(r => r.State == UploadRecordState.Failed
                && (dismissedAt is null
                    || (r.FailedAt is { } at && at > dismissedAt)))
            .Select(r => new FailedSlot(r.AccountKey, r.FileName))
            .ToHashSet();

        // Counts file names across all accounts, so a file journaled under two accounts counts
        // once. Names compare ordinally, so case differences count as distinct files.
        int presentFiles = records
            .Select(r => r.FileName)
            .Distinct(StringComparer.Ordinal)
            .Count();

        // Each account maps to (uploaded records, all records); an account with only failures
        // still appears with zero uploaded.
        IReadOnlyDictionary<string, AccountJournalCount> byAccount = records
            .GroupBy(r => r.AccountKey, StringComparer.Ordinal)
            .ToDictionary(
                g => g.Key,
                g => new AccountJournalCount(
                    g.Count(r => r.State == UploadRecordState.Uploaded),
                    g.Count()),
                StringComparer.Ordinal);

        return new FolderJournalFacts(
            path, latest?.State, latest?.PauseReason, finished,
            failed, presentFiles, byAccount);
    }
}
