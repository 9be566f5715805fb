using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>
/// The actions behind the Upload page's commands — start a run, pause it, resume it,
/// dismiss its failure banner.
///
/// Each command finds or opens the folder's current run (<see cref="UploadSession"/>)
/// and then lets the engine (<see cref="UploadRuntime"/>) do the actual uploading in the
/// background. The queue items themselves (<see cref="UploadRecord"/>) stay a flat,
/// account-bucketed fact the engine consumes; the run gives them a name, a pause state,
/// and a history of past runs.
///
/// None of this is fire-and-forget server work: a command's only job is to put the
/// database into the right state and wake the loop.
/// </summary>
public sealed class UploadQueueService(
    IDbContextFactory<ValdazoDbContext> db,
    UploadPlanService plans,
    IEffectiveConnectionProvider connections,
    UploadRuntime runtime,
    ILogger<UploadQueueService> logger)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Queues every Ready slot of the folder: creates one queue record per account
    /// bucket and file. Buckets whose connection is gone are skipped.
    /// </summary>
    /// <param name="fileNames">null = every file; otherwise only these files.</param>
    public Task<int> StartAsync(
        string folderPath,
        IReadOnlyCollection<string>? fileNames = null,
        CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: true, async (ctx, folder) =>
        {
            // Ordinal comparison means file names that differ only in case count as different
            // files.
            var names = fileNames?.ToHashSet(StringComparer.Ordinal);

            // The plan is read before the transaction begins. An empty ready set returns early
            // without creating a session, though a new folder row may still have been saved.
            var ready = ReadySlots(await plans.GetPlanWithoutDiskSizesAsync(folder.Path, ct), names);
            if (ready.Count == 0)
                return (0, false);

            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var session = await FindOpenSessionAsync(ctx, folder.Id, ct);
            if (session == null)
            {
                session = NewSession(folder.Id, isSelection: names != null);
                ctx.UploadSessions.Add(session);
            }
            // An explicit selection widens a whole-folder section (growing its settings
            // if they drifted) instead of spawning a duplicate run; a plain Start keeps
            // a matched custom run custom.
            else if (names == null)
                session.IsSelection = false;
            session.State = UploadSessionState.Running;
            session.PauseReason = null;
            // This first save assigns session.Id for a new session. AddQueuedRecords needs that Id
            // before it can link the records to the session.
            await ctx.SaveChangesAsync(ct);

            AddQueuedRecords(ctx, folder.Id, session.Id, ready);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            logger.LogInformation("Queued {Count} upload slots for folder {Folder}", ready.Count, UploadPaths.FolderName(folder.Path));
            return (ready.Count, true);
        }, ct);

    /// <summary>
    /// Add the folder's Ready slots (in the given files) to the open run as plain queue
    /// items, without changing the run's state — the clipboard-monitoring path:
    /// new images land on the same run, so it keeps uploading and holds new ones for the
    /// next run once finished (slots already queued there are left alone). A no-op when
    /// the folder has no open run.
    /// </summary>
    public Task<int> QueueIntoOpenSessionAsync(
        string folderPath,
        IReadOnlyCollection<string> fileNames,
        CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: false, async (ctx, folder) =>
        {
            // Cheaper than a plan; also covers a Finished run, whose records would land
            // on finished sessions and linger unseen.
            if (!await ctx.UploadSessions.AnyAsync(OpenSession(folder.Id), ct))
                return (0, false);

            var names = fileNames.ToHashSet(StringComparer.Ordinal);
            var ready = ReadySlots(await plans.GetPlanWithoutDiskSizesAsync(folder.Path, ct), names);
            if (ready.Count == 0)
                return (0, false);

            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            var session = await FindOpenSessionAsync(ctx, folder.Id, ct);
            // The open run is re-read inside the transaction because the AnyAsync check above ran
            // without one. A selection run is left untouched.
            if (session == null || session.IsSelection) // run closed or reserved for a selection
                return (0, false);

            AddQueuedRecords(ctx, folder.Id, session.Id, ready);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            logger.LogInformation("Auto-queued {Count} upload slots for folder {Folder}",
                ready.Count, UploadPaths.FolderName(folder.Path));
            return (ready.Count, true);
        }, ct);

    /// <summary>
    /// Toggles an exclusion for the chosen slots and removes any affected queued (not
    /// yet started) records.
    /// </summary>
    public async Task ToggleExcludedAsync(
        string folderPath,
        IReadOnlyCollection<UploadSlotKey> slots,
        CancellationToken ct = default)
    {
        await RunAsync<int>(folderPath, createFolder: true, async (ctx, folder) =>
        {
            var plan = await plans.GetPlanWithoutDiskSizesAsync(folder.Path, ct);
            var folderId = folder.Id;
            var seen = new HashSet<(string Key, string File)>();
            var targets = new List<(string Key, string File)>();
            var exclude = false;

            foreach (var (fileName, key, slot) in PlannedSlots(plan, slots))
            {
                // Slots that are not editable are ignored. If nothing editable remains, the
                // command returns without opening a transaction.
                if (!slot.IsEditable) continue;
                if (!seen.Add((key, fileName))) continue;
                targets.Add((key, fileName));
                // The direction is decided once for the whole batch. If any chosen slot is not yet
                // excluded, every target is excluded. Only when all of them are already excluded
                // does the call un-exclude them.
                if (slot.State != SlotState.Excluded)
                    exclude = true;
            }

            if (targets.Count == 0)
                return (0, false);

            var changed = false;
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            foreach (var (key, file) in targets)
            {
                if (exclude)
                {
                    // Queued work for the slot goes; a slot without any record keeps its
                    // exclusion as a row of its own.
                    if (await ctx.UploadRecords.Where(r => r.UploadFolderId == folderId
                            && r.AccountKey == key && r.FileName == file
                            && r.State == UploadRecordState.Queued)
                        .ExecuteDeleteAsync(ct) > 0)
                        changed = true;

                    // An exclusion row is added only when no record of any state remains for the
                    // slot and no exclusion row exists yet. This keeps at most one exclusion per
                    // slot.
                    if (!await ctx.UploadRecords.AnyAsync(r => r.UploadFolderId == folderId
                            && r.AccountKey == key && r.FileName == file, ct)
                        && !await ctx.UploadExclusions.AnyAsync(e => e.UploadFolderId == folderId
                            && e.AccountKey == key && e.FileName == file, ct))
                    {
                        ctx.UploadExclusions.Add(new UploadExclusion { AccountKey = key, UploadFolderId = folderId, FileName = file });
                        changed = true;
                    }
                }
                else if (await ctx.UploadExclusions.Where(e => e.UploadFolderId == folderId
                        && e.AccountKey == key && e.FileName == file)
                    .ExecuteDeleteAsync(ct) > 0)
                {
                    changed = true;
                }
            }

            // ExecuteDeleteAsync has already run against the database. This save only writes newly
            // added exclusion rows.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return (0, changed);
        }, ct);
    }

    /// <summary>
    /// Put the selected failed slots back in the queue.
    /// </summary>
    public Task<int> RetrySlotsAsync(
        string folderPath,
        IReadOnlyCollection<UploadSlotKey> slots,
        CancellationToken ct = default)
        => RequeueAsync(folderPath, IsFailed, (_, plan) =>
            PlannedSlotsChooser(plan, slots, s => s.State == SlotState.Failed), "failed", ct);

    /// <summary>
    /// Re-queue every failure that is un-dismissed and belongs to an account that is
    /// still on — the banner's "Start again" action.
    /// </summary>
    public Task<int> RetryUndismissedAsync(string folderPath, CancellationToken ct = default)
        => RequeueAsync(folderPath, IsFailed, (folder, plan) =>
        {
            // Both sides compared on account ids: a re-added connection is the
            // same account.
            var enabledKeys = new HashSet<string>(StringComparer.Ordinal);
            // plan.Targets and plan.TargetSummaries are read by the same index, so they must stay
            // aligned position for position.
            for (var i = 0; i < plan.Targets.Count; i++)
                if (plan.TargetSummaries[i].Enabled)
                    enabledKeys.Add(plan.Targets[i].AccountKey);

            var dismissedAt = folder.FailuresDismissedAt;
            // Failures are retried only when they are newer than the last dismissal. A null
            // dismissal means every failure qualifies. Accounts whose target is disabled in the
            // plan are left alone.
            return r => enabledKeys.Contains(r.AccountKey)
                && (dismissedAt == null || r.FailedAt > dismissedAt);
        }, "failed", ct);

    /// <summary>
    /// "Send again" on a record the API confirmed but whose link was never confirmed:
    /// re-queue just that returned slot, the one case where uploading the same image
    /// again is the point.
    /// </summary>
    public async Task<bool> SendAgainAsync(
        string folderPath, UploadSlotKey slot, CancellationToken ct = default)
        => await RequeueAsync(folderPath,
                r => r.State == UploadRecordState.Uploaded && r.Unconfirmed,
                (_, plan) => PlannedSlotsChooser(plan, [slot], s => s.CanSendAgain),
                "unconfirmed", ct)
            > 0;

    /// <summary>
    /// Chooses the records whose slot is among the given slot keys and passes
    /// <paramref name="planned"/> — matched by account and file name.
    /// </summary>
    private static Func<UploadRecord, bool> PlannedSlotsChooser(
        UploadPlan plan, IReadOnlyCollection<UploadSlotKey> slots, Func<UploadSlot, bool> planned)
    {
        var wanted = new HashSet<(string AccountKey, string FileName)>();
        foreach (var (fileName, accountKey, slot) in PlannedSlots(plan, slots))
            if (planned(slot))
                wanted.Add((accountKey, fileName));
        return r => wanted.Contains((r.AccountKey, r.FileName));
    }

    /// <summary>
    /// The planned slot of each chosen slot key, with its file name and account key.
    /// Keys whose connection or file is not in the plan are skipped.
    /// </summary>
    private static IEnumerable<(string FileName, string AccountKey, UploadSlot Slot)> PlannedSlots(
        UploadPlan plan, IReadOnlyCollection<UploadSlotKey> slots)
    {
        var filesByName = plan.Files.ToDictionary(f => f.FileName, StringComparer.Ordinal);

        foreach (var chosen in slots)
        {
            var i = IndexOfTarget(plan, chosen.ConnectionId);
            if (i >= 0 && filesByName.TryGetValue(chosen.FileName, out var file))
                yield return (chosen.FileName, plan.Targets[i].AccountKey, file.Slots[i]);
        }
    }

    /// <summary>
    /// Take the records matching <paramref name="stored"/> and chosen for the folder out
    /// of their sessions and put them back in the queue, preferring the folder's open run
    /// and otherwise opening one — shared by "retry one", "send again" and "start again".
    /// </summary>
    private Task<int> RequeueAsync(string folderPath, System.Linq.Expressions.Expression<Func<UploadRecord, bool>> stored,
        Func<UploadFolder, UploadPlan, Func<UploadRecord, bool>> chooseFor, string what, CancellationToken ct)
        => RunAsync<int>(folderPath, createFolder: false, async (ctx, folder) =>
        {
            var folderId = folder.Id;
            var plan = await plans.GetPlanWithoutDiskSizesAsync(folder.Path, ct);
            var chosen = chooseFor(folder, plan);

            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            // The stored predicate is translated to SQL. The chosen delegate is a plain Func and
            // is applied in memory after loading, so it can use sets built from the plan.
            var requeued = (await ctx.UploadRecords.Where(r => r.UploadFolderId == folderId).Where(stored).ToListAsync(ct))
                .Where(chosen)
                .ToList();

            if (requeued.Count == 0)
                return (0, false);

            var session = await FindOpenSessionAsync(ctx, folderId, ct);
            if (session == null)
            {
                // A run opened just to requeue is marked as a selection. QueueIntoOpenSessionAsync
                // then refuses to pour new clipboard images into it.
                session = NewSession(folderId, isSelection: true);
                ctx.UploadSessions.Add(session);
                // This save assigns session.Id, which the records below need before they can be
                // moved onto the session.
                await ctx.SaveChangesAsync(ct);
            }

            var now = DateTime.UtcNow;
            foreach (var record in requeued)
            {
                record.State = UploadRecordState.Queued;
                // Attempts resets to 0, so a requeued record gets the engine's full retry
                // allowance again.
                record.Attempts = 0;
                record.LastError = null;
                record.SessionId = session.Id;
                record.UpdatedAt = now;
            }

            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            logger.LogInformation("Re-queued {Count} {What} upload slots for folder {Folder}",
                requeued.Count, what, UploadPaths.FolderName(folder.Path));

            return (requeued.Count, true);
        }, ct);

    /// <summary>
    /// Clears the stop on one connection's account and wakes the engine — the
    /// AccountsPage fallback when that connection's run is no longer reachable from a
    /// folder page.
    /// </summary>
    public async Task RetryAccountAsync(Guid connectionId, CancellationToken ct = default)
    {
        // This takes the same gate as the folder commands, so an account-stop clear cannot
        // interleave with one of them.
        await _gate.WaitAsync(ct);
        try
        {
            var connection = await connections.ResolveAsync(connectionId, ct);
            if (connection == null)
                return;

            runtime.ClearAccountStop(connection.AccountKey);
            runtime.Wake();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Removes the queued records of accounts that are no longer destinations: no worker
    /// picks them, so their sessions would never finish. False when the destinations
    /// could not be read, so nothing is judged against a list that failed.
    /// </summary>
    public async Task<bool> DropQueuedOfRemovedDestinationsAsync(CancellationToken ct = default)
    {
        if (connections.SettingsLoadFailed)
            return false;

        List<string> keys;
        try
        {
            keys = (await connections.GetDestinationsAsync(ct)).Select(d => d.AccountKey).ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning("Could not list the upload destinations ({ExceptionType})", ex.GetType().Name);
            return false;
        }

        List<string> folders;
        await _gate.WaitAsync(ct);
        try
        {
            await using var ctx = await db.CreateDbContextAsync(ct);
            var dropped = ctx.UploadRecords.Where(r => r.State == UploadRecordState.Queued && !keys.Contains(r.AccountKey));
            folders = await (from r in dropped
                             join f in ctx.UploadFolders on r.UploadFolderId equals f.Id
                             select f.Path).Distinct().ToListAsync(ct);
            if (folders.Count > 0)
                await dropped.ExecuteDeleteAsync(ct);
        }
        finally
        {
            _gate.Release();
        }

        foreach (var path in folders)
            runtime.NotifyFolderChanged(path);
        return true;
    }

    /// <summary>
    /// Takes the folder's queued records of these files out of the queue: their files
    /// are not ready to send, so their slots go back to waiting in the plan.
    /// </summary>
    public Task<int> ReleaseWaitingAsync(
        string folderPath, IReadOnlyCollection<string> fileNames, CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: false, async (ctx, folder) =>
        {
            var folderId = folder.Id;
            var released = await ctx.UploadRecords
                .Where(r => r.UploadFolderId == folderId && r.State == UploadRecordState.Queued
                    && fileNames.Contains(r.FileName))
                .ExecuteDeleteAsync(ct);
            return (released, released > 0);
        }, ct);

    /// <summary>
    /// Pauses the folder's running session. The engine finishes the uploads already in
    /// flight first (<see cref="UploadRecordState.Uploading"/> records are never touched),
    /// then stops handing out new ones.
    /// </summary>
    public Task PauseAsync(string folderPath, CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: false, async (ctx, folder) =>
        {
            var folderId = folder.Id;
            // The update goes straight to the database. Records that are currently Uploading are
            // not touched, so they finish on their own.
            var affected = await ctx.UploadSessions
                .Where(s => s.UploadFolderId == folderId && s.State == UploadSessionState.Running)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.State, UploadSessionState.Paused)
                    .SetProperty(x => x.PauseReason, UploadPauseReason.User), ct);
            return (0, affected > 0);
        }, ct);

    /// <summary>
    /// Resumes the folder's paused or interrupted session. Whatever was left Queued
    /// carries on; nothing is re-uploaded that already succeeded.
    /// </summary>
    public Task ResumeAsync(string folderPath, CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: false, async (ctx, folder) =>
        {
            var folderId = folder.Id;
            // Interrupted sessions resume the same way as paused ones, and the pause reason is
            // cleared.
            var affected = await ctx.UploadSessions
                .Where(s => s.UploadFolderId == folderId
                    && (s.State == UploadSessionState.Paused
                        || s.State == UploadSessionState.Interrupted))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(x => x.State, UploadSessionState.Running)
                    .SetProperty(x => x.PauseReason, (UploadPauseReason?)null), ct);
            return (0, affected > 0);
        }, ct);

    /// <summary>
    /// Dismisses the folder's failure banner. Nothing is deleted — the failed
    /// records stay with their reasons as history, and reappear in a later banner if new
    /// failures happen.
    /// </summary>
    public Task DismissAsync(string folderPath, CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: false, (_, folder) =>
        {
            folder.FailuresDismissedAt = DateTime.UtcNow;
            return Task.FromResult((0, true));
        }, ct);

    /// <summary>
    /// Turns one account's upload to this folder on or off, for good. Turning it off
    /// also removes the queued work it hadn't started; turning it on puts it back in the
    /// next run.
    /// </summary>
    public Task SetConnectionEnabledAsync(
        string folderPath, Guid connectionId, bool enabled, CancellationToken ct = default)
        => RunAsync<int>(folderPath, createFolder: true, async (ctx, folder) =>
        {
            var folderId = folder.Id;
            // Disabling removes that account's Queued records — keyed on the account's
            // identity, so the work belongs to the account, not the connection row.
            var key = enabled ? null : await AccountKeyAsync(folder.Path, connectionId, ct);

            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            // Read + change + write inside the transaction: a concurrent toggle must not
            // lose its half of the read-modify-write.
            var disabled = UploadPlanService.ParseDisabled(folder.DisabledConnectionIdsJson).ToHashSet();
            // HashSet Add and Remove report whether the set actually changed. The JSON is
            // rewritten only then, and it is sorted so the same set always serializes to the same
            // text.
            var changed = enabled ? disabled.Remove(connectionId) : disabled.Add(connectionId);
            if (changed)
                folder.DisabledConnectionIdsJson = JsonSerializer.Serialize(disabled.OrderBy(id => id).ToList());

            if (key != null
                && await ctx.UploadRecords.Where(r => r.UploadFolderId == folderId
                        && r.AccountKey == key && r.State == UploadRecordState.Queued)
                    .ExecuteDeleteAsync(ct) > 0)
                changed = true;
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return (0, changed);
        }, ct);

    /// <summary>
    /// Point a folder's upload history at the folder it was moved to — the folder page's
    /// "Folder moved here" linking. Unless <paramref name="confirmed"/>, the target must
    /// hold at least one recorded file (same name, and a recorded upload size if any).
    /// </summary>
    public async Task<RelinkResult> RelinkFolderAsync(
        string fromPath, string toPath, bool confirmed = false, CancellationToken ct = default)
    {
        var from = UploadPaths.Normalize(fromPath);
        var to = UploadPaths.Normalize(toPath);

        // This pre-check runs outside the gate so that the slow disk probe in HasMovedFileAsync
        // does not hold up other commands. Anything it checked that can change is checked again
        // below, under the gate.
        if (await CheckRelinkAsync(from, to, confirmed, ct) is { } refused)
            return refused;

        await _gate.WaitAsync(ct);
        try
        {
            await using var ctx = await db.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            // Checked again under the gate: the state may have changed since.
            var folder = await ctx.UploadFolders.FirstOrDefaultAsync(f => f.Path == from, ct);
            if (folder == null)
                return RelinkResult.NoHistory;
            if (await IsBusyAsync(ctx, folder.Id, ct))
                return RelinkResult.Busy;
            if (await TargetHasHistoryAsync(ctx, to, ct))
                return RelinkResult.TargetHasHistory;

            // The target's own (history-less) folder row gives way to the moved one.
            await ctx.UploadFolders.Where(f => f.Path == to).ExecuteDeleteAsync(ct);

            // A run paused because its folder was gone stays paused, now as an ordinary
            // user pause.
            var folderId = folder.Id;
            // Only pauses whose reason is FolderNotFound are converted to user pauses. Other
            // paused sessions keep their reason.
            await ctx.UploadSessions
                .Where(s => s.UploadFolderId == folderId
                    && s.State == UploadSessionState.Paused
                    && s.PauseReason == UploadPauseReason.FolderNotFound)
                .ExecuteUpdateAsync(s => s.SetProperty(
                    x => x.PauseReason, UploadPauseReason.User), ct);

            folder.Path = to;
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            logger.LogInformation("Relinked upload history of folder {From} to {To}",
                UploadPaths.FolderName(from), UploadPaths.FolderName(to));
        }
        finally
        {
            _gate.Release();
        }

        // Both paths are notified. Views of the old location should drop the history, and views of
        // the new location should pick it up.
        runtime.NotifyFolderChanged(from);
        runtime.NotifyFolderChanged(to);
        runtime.Wake();

        return RelinkResult.Relinked;
    }

    /// <summary>The reason a relink is refused, or null when it may go ahead.</summary>
    private async Task<RelinkResult?> CheckRelinkAsync(
        string from, string to, bool confirmed, CancellationToken ct)
    {
        await using var ctx = await db.CreateDbContextAsync(ct);
        var folderId = await ctx.UploadFolders.Where(f => f.Path == from)
            .Select(f => (int?)f.Id).FirstOrDefaultAsync(ct);
        if (folderId is not { } id)
            return RelinkResult.NoHistory;

        // NoHistory is tested before SamePath. A path with no folder row therefore reports
        // NoHistory even when from equals to.
        if (string.Equals(from, to, StringComparison.Ordinal))
            return RelinkResult.SamePath;
        if (!Directory.Exists(to))
            return RelinkResult.TargetMissing;
        if (await IsBusyAsync(ctx, id, ct))
            return RelinkResult.Busy;
        if (await TargetHasHistoryAsync(ctx, to, ct))
            return RelinkResult.TargetHasHistory;
        // Passing confirmed skips only the file-match test. Busy, missing target and target
        // history are still enforced.
        if (!confirmed && !await HasMovedFileAsync(ctx, id, to, ct))
            return RelinkResult.NoMatchingFiles;
        return null;
    }

    /// <summary>Whether the folder has a session that is mid-run at its path.</summary>
    private static async Task<bool> IsBusyAsync(ValdazoDbContext ctx, int folderId, CancellationToken ct)
    {
        // The folder is busy if a session is Running, or if any record is still Uploading, even
        // under a paused session.
        return await ctx.UploadSessions.AnyAsync(
                   s => s.UploadFolderId == folderId && s.State == UploadSessionState.Running, ct)
               || await ctx.UploadRecords.AnyAsync(
                   r => r.UploadFolderId == folderId && r.State == UploadRecordState.Uploading, ct);
    }

    /// <summary>
    /// Whether the folder row at this path carries any upload history — sessions,
    /// records or exclusions.
    /// </summary>
    private static async Task<bool> TargetHasHistoryAsync(ValdazoDbContext ctx, string path, CancellationToken ct)
    {
        var id = await ctx.UploadFolders.Where(f => f.Path == path)
            .Select(f => (int?)f.Id).FirstOrDefaultAsync(ct);
        if (id == null)
            return false;

        return await ctx.UploadRecords.AnyAsync(r => r.UploadFolderId == id, ct)
               || await ctx.UploadExclusions.AnyAsync(e => e.UploadFolderId == id, ct)
               || await ctx.UploadSessions.AnyAsync(s => s.UploadFolderId == id, ct);
    }

    /// <summary>
    /// Whether the target folder holds a file the folder's records name, with one of its
    /// uploaded sizes when any were recorded.
    /// </summary>
    private static async Task<bool> HasMovedFileAsync(
        ValdazoDbContext ctx, int folderId, string folder, CancellationToken ct)
    {
        var records = await ctx.UploadRecords.AsNoTracking()
            .Where(r => r.UploadFolderId == folderId)
            .Select(r => new { r.FileName, r.State, r.UploadedFileSize })
            .ToListAsync(ct);

        var sizesByFile = new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);
        foreach (var record in records)
        {
            if (!sizesByFile.TryGetValue(record.FileName, out var sizes))
                sizesByFile[record.FileName] = sizes = new HashSet<long>();
            // Only Uploaded records contribute sizes. A name seen only in Queued or Failed records
            // keeps an empty set, so for that name the file's existence alone is enough.
            if (record.State == UploadRecordState.Uploaded && record.UploadedFileSize is { } size)
                sizes.Add(size);
        }

        foreach (var (fileName, sizes) in sizesByFile)
        {
            ct.ThrowIfCancellationRequested();
            var file = new FileInfo(Path.Combine(folder, fileName));
            // A file counts as moved when it exists with no recorded sizes for its name, or when
            // its length equals one of the sizes it was uploaded at. For example, recorded sizes
            // {1200, 3400} accept a file of 3400 bytes but reject one of 3401.
            if (file.Exists && (sizes.Count == 0 || sizes.Contains(file.Length)))
                return true;
        }
        return false;
    }

    private static UploadSession NewSession(int folderId, bool isSelection) => new()
    {
        UploadFolderId = folderId,
        State = UploadSessionState.Running,
        StartedAt = DateTime.UtcNow,
        IsSelection = isSelection,
    };

    /// <summary>Every Ready file+bucket pair, one record each.</summary>
    private static List<(UploadTarget Target, string FileName)> ReadySlots(
        UploadPlan plan, IReadOnlySet<string>? fileNames)
    {
        var ready = new List<(UploadTarget, string)>();
        var seen = new HashSet<(string, string)>();
        foreach (var file in plan.Files)
        {
            if (fileNames != null && !fileNames.Contains(file.FileName))
                continue;

            for (var i = 0; i < file.Slots.Count; i++)
            {
                if (file.Slots[i].State != SlotState.Ready)
                    continue;

                // Slot i of a file belongs to plan.Targets[i]. The slot list and the target list
                // are parallel.
                var target = plan.Targets[i];
                // When two targets share an account key, the file yields only one record, taken
                // from the first Ready target in plan order.
                if (!seen.Add((target.AccountKey, file.FileName)))
                    continue;
                ready.Add((target, file.FileName));
            }
        }
        return ready;
    }

    private static void AddQueuedRecords(
        ValdazoDbContext ctx,
        int folderId,
        int sessionId,
        List<(UploadTarget Target, string FileName)> ready)
    {
        // One timestamp for the whole batch.
        var now = DateTime.UtcNow;
        foreach (var (target, fileName) in ready)
        {
            ctx.UploadRecords.Add(new UploadRecord
            {
                AccountKey = target.AccountKey,
                UploadFolderId = folderId,
                FileName = fileName,
                ConnectionId = target.ConnectionId,
                SessionId = sessionId,
                State = UploadRecordState.Queued,
                Attempts = 0,
                UpdatedAt = now,
            });
        }
    }

    /// <summary>The plan's position of the given connection id, or -1.</summary>
    private static int IndexOfTarget(UploadPlan plan, Guid connectionId)
    {
        for (var i = 0; i < plan.Targets.Count; i++)
            if (plan.Targets[i].ConnectionId == connectionId)
                return i;
        return -1;
    }

    /// <summary>The account a connection id resolves to right now, if any.</summary>
    private async Task<string?> AccountKeyAsync(
        string folderPath, Guid connectionId, CancellationToken ct)
    {
        var plan = await plans.GetPlanWithoutDiskSizesAsync(folderPath, ct);
        var i = IndexOfTarget(plan, connectionId);
        // When the connection is not a target in this folder's plan, the key falls back to
        // resolving the connection directly. Null means neither source knows it.
        return i >= 0 ? plan.Targets[i].AccountKey : (await connections.ResolveAsync(connectionId, ct))?.AccountKey;
    }

    // Shared shell of the folder commands: the gate, the folder row (created on demand
    // when asked), one save after the body, and a wake-up of the engine when the body
    // reports a change.
    private async Task<T> RunAsync<T>(string folderPath, bool createFolder, Func<ValdazoDbContext, UploadFolder, Task<(T Result, bool Changed)>> body, CancellationToken ct)
    {
        // Normalized at the point of use: UploadFolder.Path is the identity for
        // queueing and cancellation.
        var path = UploadPaths.Normalize(folderPath);

        T result;
        bool changed;
        // Every folder command and RetryAccountAsync pass through this single gate, one at a time
        // within this service instance. Database transactions then keep each command's reads and
        // writes consistent against the engine.
        await _gate.WaitAsync(ct);
        try
        {
            await using var ctx = await db.CreateDbContextAsync(ct);
            var folder = await ctx.UploadFolders.FirstOrDefaultAsync(f => f.Path == path, ct);
            if (folder == null)
            {
                // With no folder row and no permission to create one, the command is a no-op. It
                // returns default (0 for int) and never wakes the engine, because changed is never
                // set to true.
                if (!createFolder)
                    return default!;

                folder = new UploadFolder { Path = path };
                ctx.UploadFolders.Add(folder);
                await ctx.SaveChangesAsync(ct);
            }

            (result, changed) = await body(ctx, folder);

            // The body's own changes to tracked entities are saved here, after it returns.
            // DismissAsync relies on this: it only sets FailuresDismissedAt and never saves
            // itself. A body that commits its own transaction and returns leaves this save with
            // nothing to write.
            await ctx.SaveChangesAsync(ct);
        }
        finally { _gate.Release(); }

        // The engine is notified and woken only after the gate is released and the context is
        // disposed. That way it never observes a half-written state from this command.
        if (changed)
        {
            runtime.NotifyFolderChanged(path);
            runtime.Wake();
        }

        return result;
    }

    private static readonly System.Linq.Expressions.Expression<Func<UploadRecord, bool>> IsFailed
        = r => r.State == UploadRecordState.Failed;

    /// <summary>
    /// The folder's one open run (not finished), if any.
    /// </summary>
    public async Task<UploadSession?> GetOpenSessionAsync(string folderPath, CancellationToken ct = default)
    {
        var path = UploadPaths.Normalize(folderPath);

        await using var ctx = await db.CreateDbContextAsync(ct);
        // When more than one unfinished session exists, the highest Id wins. FindOpenSessionAsync
        // uses the same rule.
        return await ctx.UploadSessions.AsNoTracking()
            .Join(ctx.UploadFolders, s => s.UploadFolderId, f => f.Id, (s, f) => new {s, f})
            .Where(x => x.f.Path == path && x.s.State != UploadSessionState.Finished)
            .OrderByDescending(x => x.s.Id)
            .Select(x => x.s)
            .FirstOrDefaultAsync(ct);
    }

    private static Expression<Func<UploadSession, bool>> OpenSession(int folderId)
        => s => s.UploadFolderId == folderId && s.State != UploadSessionState.Finished;

    private static Task<UploadSession?> FindOpenSessionAsync(
        ValdazoDbContext ctx, int folderId, CancellationToken ct)
        => ctx.UploadSessions
            .Where(OpenSession(folderId))
            .OrderByDescending(s => s.Id)
            .FirstOrDefaultAsync(ct);
}
