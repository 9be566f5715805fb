using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>
/// Persists server results and writes them into the media files. The catalog write comes BEFORE
/// the file write, so a failed file write still leaves the metadata in the catalog.
/// Selection is driven by the ApplyStatus column: each tick re-reads every job still to try
/// from LocalJobs.
/// </summary>
public sealed class ResultApplyService
{
    private const string CancelledError = "The apply was cancelled before it finished.";

    /// <summary>
    /// Both the initial query and the claim filter on this, so a job whose result vanished between
    /// the two is never claimed.
    /// </summary>
    private static readonly Expression<Func<LocalJob, bool>> HasResult =
        job => job.ServerStatus == LocalServerJobStatus.Completed && job.ResultJson != null;

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };

    private readonly Microsoft.EntityFrameworkCore.IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly IMetadataWriter _metadataWriter;
    private readonly ICatalogMetadataWrites _catalog;
    private readonly IRunStatusBroadcaster _broadcaster;
    private readonly IMediaMetadataEvents _metadataEvents;
    private readonly MetadataWriteGate _gate;
    private readonly ILogger<ResultApplyService> _logger;

    public ResultApplyService(
        Microsoft.EntityFrameworkCore.IDbContextFactory<ValdazoDbContext> contextFactory,
        IMetadataWriter metadataWriter,
        ICatalogMetadataWrites catalog,
        IRunStatusBroadcaster broadcaster,
        IMediaMetadataEvents metadataEvents,
        MetadataWriteGate gate,
        ILogger<ResultApplyService> logger)
    {
        _contextFactory = contextFactory;
        _metadataWriter = metadataWriter;
        _catalog = catalog;
        _broadcaster = broadcaster;
        _metadataEvents = metadataEvents;
        _gate = gate;
        _logger = logger;
    }

    /// <summary>Applies every ResultJson whose job is still to try, oldest first. Returns how many jobs did get written.</summary>
    public async Task<int> ApplyPendingAsync(CancellationToken ct = default)
    {
        // One context serves the whole tick; each job's outcome is saved through it as soon as
        // that job finishes.
        await using ValdazoDbContext ctx = await _contextFactory.CreateDbContextAsync(ct);

        var pending = await ctx.LocalJobs
            .Include(j => j.Image)
            .ThenInclude(i => i.Folder)
            .Include(j => j.LocalRun)
            .Where(HasResult)
            .Where(LocalApplyStatuses.IsStillToTry)
            .OrderBy(j => j.UpdatedAt)
            .ToListAsync(ct);

        int applied = 0;
        foreach (var job in pending)
        {
            // Checked between jobs so a stop request never abandons a job midway; a job already in
            // progress records its own cancellation outcome.
            ct.ThrowIfCancellationRequested();
            if (await ApplyOneAsync(ctx, job, ct) == LocalApplyStatus.Written)
                applied++;
        }
        return applied;
    }

    /// <summary>
    /// Runs under the metadata write gate. "Is it still to try" is re-checked by the claim, so a
    /// job another path already applied is skipped (null), not failed.
    /// </summary>
    private async Task<LocalApplyStatus?> ApplyOneAsync(ValdazoDbContext ctx, LocalJob job, CancellationToken ct)
    {
        // Held across claim, catalog write and file write, so two paths cannot write the same
        // job's metadata at once.
        using var gate = await _gate.EnterAsync(ct);

        // Claim with a guarded UPDATE: 0 rows means the job has no result any more or is no
        // longer to try, so nothing was claimed.
        var jobId = job.Id;
        var now = DateTime.UtcNow;
        // The attempt counter rises on every claim, including ones that later fail, so it counts
        // tries rather than successes.
        int claimed = await ctx.LocalJobs
            .Where(j => j.Id == jobId)
            .Where(HasResult)
            .Where(LocalApplyStatuses.IsStillToTry)
            .ExecuteUpdateAsync(set => set
                .SetProperty(j => j.ApplyAttempts, j => j.ApplyAttempts + 1)
                .SetProperty(j => j.UpdatedAt, now), ct);
        // A null result is not counted by the caller and records no outcome.
        if (claimed == 0)
            return null;

        // Reload so the tracked entity reflects the raw UPDATE above.
        await ctx.Entry(job).ReloadAsync(ct);

        // Assigned only inside the try; every catch there leaves the method, so they are set
        // whenever the file write is reached.
        MediaMetadata metadata;
        string folderPath;
        string physicalPath;
        try
        {
            // Parsed inside the try, so a result that does not parse is recorded as Failed.
            var result = JsonSerializer.Deserialize<GeneratedMetadataResult>(job.ResultJson!, JsonOptions) ?? throw new InvalidOperationException("Server result is empty.");
            metadata = new MediaMetadata
            {
                Title = result.Title,
                Description = result.Description,
                Keywords = result.Keywords.ToList(),
            };

            // The editorial flag and location come from the run's settings snapshot.
            folderPath = job.Image.Folder.Path;
            // GetFullPath normalizes a relative path that holds ".." segments into an absolute
            // path.
            physicalPath = Path.GetFullPath(Path.Combine(folderPath, job.Image.RelativePath));
            bool? isEditorial = null;
            string? country = null, city = null, shootingDate = null;
            string? snapshot = job.LocalRun?.SettingsSnapshotJson;
            JobConfig? config = null;
            if (!string.IsNullOrEmpty(snapshot))
            {
                try
                {
                    config = JsonSerializer.Deserialize<JobConfig>(snapshot, JsonOptions);
                }
                catch (JsonException)
                {
                    // An unreadable snapshot is reported below like a missing one.
                }
            }
            // Apply still goes ahead without settings; the catalog gets null for the editorial
            // flag and location rather than false.
            if (config is null)
            {
                _logger.LogWarning(
                    "Run settings of local job {JobId} are missing or unreadable; the editorial flag stays unknown",
                    job.Id);
            }
            else
            {
                isEditorial = config.IsEditorial;
                // Location goes to the catalog only for editorial runs.
                if (config.IsEditorial)
                {
                    country = config.Country;
                    city = config.City;
                    shootingDate = config.ShootingDate;
                }
            }
            // The catalog write is the last step of this try, so any earlier failure means nothing
            // reached the catalog and Failed is accurate.
            await _catalog.RecordWrittenMetadataAsync(folderPath, physicalPath, metadata, result.Categories,
                isEditorial, country, city, shootingDate, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation still stores an outcome before rethrowing, so the loop can exit without
            // leaving the job unrecorded.
            await RecordOutcomeAsync(ctx, job, LocalApplyStatus.Failed, CancelledError);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to apply result for local job {JobId}", job.Id);
            await RecordOutcomeAsync(ctx, job, LocalApplyStatus.Failed, ex.Message);
            return LocalApplyStatus.Failed;
        }

        try
        {
            await _metadataWriter.WriteMetadataAsync(physicalPath, metadata, job.Image.IsVideo, ct);
        }
        catch (OperationCanceledException)
        {
            // The catalog already holds the metadata here, so a cancelled file write counts as
            // WrittenDbOnly rather than Failed.
            await RecordOutcomeAsync(ctx, job, LocalApplyStatus.WrittenDbOnly, CancelledError);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Result recorded to catalog but file write failed for local job {JobId}", job.Id);
            await RecordOutcomeAsync(ctx, job, LocalApplyStatus.WrittenDbOnly, ex.Message);
            return LocalApplyStatus.WrittenDbOnly;
        }

        // The Applied event fires only on this path; DB-only and failed outcomes raise none.
        await RecordOutcomeAsync(ctx, job, LocalApplyStatus.Written, error: null);
        // Only after both the catalog and the file actually changed.
        _metadataEvents.Raise(new MediaMetadataChange(
            folderPath, [Path.GetFileName(job.Image.RelativePath)], MediaMetadataChangeKind.Applied));
        return LocalApplyStatus.Written;
    }

    // Saved under CancellationToken.None, so the outcome is still stored while shutting down.
    private async Task RecordOutcomeAsync(ValdazoDbContext ctx, LocalJob job, LocalApplyStatus status, string? error)
    {
        // Mutates the tracked entity; reloading after the claim keeps SaveChanges from writing
        // stale ApplyAttempts back over the counter.
        job.ApplyStatus = status;
        job.LastError = error;
        job.UpdatedAt = DateTime.UtcNow;

        // Under a real token a shutdown could cancel this save and lose the outcome of a job that
        // already changed files.
        await ctx.SaveChangesAsync(CancellationToken.None);
        // Notifies after every outcome, success or failure, so status views refresh either way.
        _broadcaster.Notify(new RunStatusChange(job.Image.Folder.Id, job.LocalRunId));
    }
}
