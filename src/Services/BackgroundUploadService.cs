/*
 * Moves a local job's image to its upload link in two phases and records each outcome on the job's
 * database row. PrepareAsync marks the row Uploading and reads the prepared image bytes.
 * UploadAsync then reloads the row in its own context, refreshes the link when it is close to
 * expiry, sends the bytes as image/jpeg and marks the job Uploaded. UploadOneAsync chains the two
 * phases for a single job id. Failures other than cancellation are recorded as either permanent or
 * Failed with a next-attempt time, and each call opens and disposes its own context from the
 * factory.
 */
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

public sealed class BackgroundUploadService
{
    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly IMediaPayloadPreparer _payloadPreparer;
    private readonly IR2UploadService _uploader;
    private readonly IGenerationRunApiClient _apiClient;
    private readonly ILogger<BackgroundUploadService> _logger;

    public BackgroundUploadService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        IMediaPayloadPreparer payloadPreparer,
        IR2UploadService uploader,
        IGenerationRunApiClient apiClient,
        ILogger<BackgroundUploadService> logger)
    {
        _contextFactory = contextFactory;
        _payloadPreparer = payloadPreparer;
        _uploader = uploader;
        _apiClient = apiClient;
        _logger = logger;
    }

    /// <summary>
    /// Phase 1: claim the job (mark <c>Uploading</c>) and resize on a background thread.
    /// Returns both the job and the resized bytes so the scheduler can run upload bounded
    /// by the shared upload semaphore without holding a DB context.
    /// </summary>
    public async Task<PreparedJob<LocalJob>> PrepareAsync(LocalJob job, CancellationToken ct = default)
    {
        // The link is checked before the row is touched, so a job without one is never left marked
        // Uploading.
        if (job.UploadUrl is null)
        {
            _logger.LogWarning("PrepareAsync called for job {JobId} with no UploadUrl", job.Id);
            throw new InvalidOperationException($"Job {job.Id} has no UploadUrl.");
        }

        var now = DateTime.UtcNow;
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // ExecuteUpdateAsync writes straight to the database without tracking, so the passed-in
        // job object keeps its old status and error values in memory.
        await ctx.LocalJobs.Where(j => j.Id == job.Id).ExecuteUpdateAsync(s => s
            .SetProperty(j => j.UploadStatus, LocalUploadStatus.Uploading)
            .SetProperty(j => j.LastError, (string?)null)
            .SetProperty(j => j.UpdatedAt, now), ct);

        try
        {
            // Needs job.Image and its Folder loaded on the passed-in object; UploadOneAsync
            // includes both for this reason.
            var sourcePath = Path.GetFullPath(Path.Combine(job.Image.Folder.Path, job.Image.RelativePath));
            var payload = await _payloadPreparer.PrepareAsync(sourcePath, ct);
            return new PreparedJob<LocalJob>(job, payload.Bytes);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without recording a failure, so the row stays Uploading.
            throw;
        }
        catch (Exception ex)
        {
            var failedAt = DateTime.UtcNow;
            // A preparation failure is stored as permanent with no retry time, and the exception
            // is rethrown so the caller can skip the upload phase.
            await ctx.LocalJobs.Where(j => j.Id == job.Id).ExecuteUpdateAsync(s => s
                .SetProperty(j => j.UploadStatus, LocalUploadStatus.FailedPermanent)
                .SetProperty(j => j.LastError, ex.Message)
                .SetProperty(j => j.UpdatedAt, failedAt), ct);
            _logger.LogWarning(ex, "Failed to prepare local job {JobId}; marked FailedPermanent", job.Id);
            throw;
        }
    }

    /// <summary>
    /// Phase 2: upload the prepared bytes and record the outcome. The caller is responsible
    /// for bounding concurrency around this call (the upload semaphore).
    /// </summary>
    public async Task UploadAsync(PreparedJob<LocalJob> prepared, CancellationToken ct = default)
    {
        // Only the id is taken from the prepared source; the row is reloaded so this context
        // tracks the changes and LocalRun is available for the link refresh.
        var jobId = prepared.Source.Id;
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var job = await ctx.LocalJobs
            .Include(j => j.LocalRun)
            .SingleOrDefaultAsync(j => j.Id == jobId, ct);
        // A job removed between the phases is logged and skipped, and nothing is written.
        if (job is null)
        {
            _logger.LogWarning("UploadAsync called for unknown job {JobId}", jobId);
            return;
        }

        try
        {
            // Refreshes ahead of use when the link expires in under five minutes, so a link with 3
            // minutes left is refreshed and one with 10 is not; a job with no expiry time, or
            // missing either server id, skips this.
            if (job.UploadUrlExpiresAt is { } exp
                && exp - DateTime.UtcNow < RefreshThreshold
                && job.ServerJobId is not null
                && job.LocalRun.ServerRunId is not null)
            {
                try
                {
                    var response = await _apiClient.RefreshUploadUrlAsync(
                        job.LocalRun.ServerRunId,
                        job.ServerJobId,
                        ct);
                    job.UploadUrl = response.UploadUrl;
                    job.UploadUrlExpiresAt = response.UploadUrlExpiresAt;
                    job.UpdatedAt = DateTime.UtcNow;
                    // Saved at once so the new link is kept even if the upload below fails.
                    await ctx.SaveChangesAsync(ct);
                }
                catch (JobAlreadyTerminalException)
                {
                    // The server reports the job as already finished, so it is marked permanent
                    // and nothing is sent; any other refresh error reaches the outer catch
                    // instead.
                    job.UploadStatus = LocalUploadStatus.FailedPermanent;
                    job.NextUploadAttemptAt = null;
                    job.UpdatedAt = DateTime.UtcNow;
                    await ctx.SaveChangesAsync(ct);
                    return;
                }
            }

            await using var stream = new MemoryStream(prepared.Bytes);
            // UploadUrl is non-null here because PrepareAsync rejects jobs without one, and a
            // refresh replaces it with the server's value.
            await _uploader.UploadAsync(new Uri(job.UploadUrl!), stream, "image/jpeg", ct);

            job.UploadStatus = LocalUploadStatus.Uploaded;
            // Both counters are reset on success, so a later failure starts its backoff from 30
            // seconds again.
            job.UploadAttempts = 0;
            job.ExpiredRetryCount = 0;
            job.NextUploadAttemptAt = null;
            job.UpdatedAt = DateTime.UtcNow;
            await ctx.SaveChangesAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The failure is saved before logging, so the logged status is the one
            // ApplyFailureAsync chose.
            await ApplyFailureAsync(job, ex, ctx, ct);
            _logger.LogWarning(ex, "Failed to upload local job {JobId} ({Kind})",
                job.Id, job.UploadStatus);
        }
    }

    public async Task UploadOneAsync(string jobId, CancellationToken ct = default)
    {
        LocalJob? job;
        // This context is disposed before preparing, so no connection is held during preparation
        // or upload; both phases open their own.
        await using (var ctx = await _contextFactory.CreateDbContextAsync(ct))
        {
            job = await ctx.LocalJobs
                .Include(j => j.LocalRun)
                .Include(j => j.Image)
                .ThenInclude(i => i.Folder)
                .SingleOrDefaultAsync(j => j.Id == jobId, ct);
            if (job is null)
            {
                _logger.LogWarning("UploadOneAsync called for unknown job {JobId}", jobId);
                return;
            }
            if (job.UploadUrl is null)
            {
                _logger.LogWarning("UploadOneAsync called for job {JobId} with no UploadUrl", jobId);
                return;
            }
        }

        PreparedJob<LocalJob> prepared;
        try
        {
            // PrepareAsync is what marks the row Uploading, so the job is only claimed after it
            // passes the checks above.
            prepared = await PrepareAsync(job, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            // PrepareAsync already marked the job FailedPermanent and logged.
            return;
        }

        await UploadAsync(prepared, ct);
    }

    private async Task ApplyFailureAsync(LocalJob job, Exception ex, ValdazoDbContext ctx, CancellationToken ct)
    {
        // Every failure kind counts toward UploadAttempts, including expired links, so the backoff
        // delay keeps growing across kinds.
        job.UploadAttempts++;
        job.LastError = ex.Message;
        job.UpdatedAt = DateTime.UtcNow;

        var kind = UploadFailureClassifier.Classify(ex);

        if (kind == UploadFailureKind.Permanent)
        {
            job.UploadStatus = LocalUploadStatus.FailedPermanent;
            job.NextUploadAttemptAt = null;
            await ctx.SaveChangesAsync(ct);
            return;
        }

        if (kind == UploadFailureKind.Expired)
        {
            // Counts expired-link failures: the first two (counts 1 and 2) get a fresh link and
            // are due immediately, while the third and later fall through to normal backoff.
            job.ExpiredRetryCount = (job.ExpiredRetryCount ?? 0) + 1;
            if (job.ExpiredRetryCount <= 2
                && job.ServerJobId is not null
                && job.LocalRun.ServerRunId is not null)
            {
                try
                {
                    var response = await _apiClient.RefreshUploadUrlAsync(
                        job.LocalRun.ServerRunId,
                        job.ServerJobId,
                        ct);
                    job.UploadUrl = response.UploadUrl;
                    job.UploadUrlExpiresAt = response.UploadUrlExpiresAt;
                    job.UploadStatus = LocalUploadStatus.Failed;
                    // A due time of now makes the job eligible for another attempt straight away
                    // with the new link.
                    job.NextUploadAttemptAt = DateTime.UtcNow;
                    job.UpdatedAt = DateTime.UtcNow;
                    await ctx.SaveChangesAsync(ct);
                    return;
                }
                catch (JobAlreadyTerminalException)
                {
                    job.UploadStatus = LocalUploadStatus.FailedPermanent;
                    job.NextUploadAttemptAt = null;
                    await ctx.SaveChangesAsync(ct);
                    return;
                }
                catch (Exception refreshEx) when (refreshEx is not OperationCanceledException)
                {
                    // A failed refresh falls through to the standard backoff below.
                    _logger.LogWarning(refreshEx, "Failed to refresh upload link for local job {JobId}", job.Id);
                }
            }
            // fall through to standard backoff once retry budget is exhausted
        }

        // Transient failures end here, as do expired links whose refresh failed, was not possible
        // or has used up its budget.
        job.UploadStatus = LocalUploadStatus.Failed;
        job.NextUploadAttemptAt = DateTime.UtcNow + Backoff(job.UploadAttempts);
        await ctx.SaveChangesAsync(ct);
    }

    private static readonly TimeSpan MinBackoff = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RefreshThreshold = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Doubles from 30 seconds per attempt and caps at 30 minutes: attempts 1 gives 30 s, 2 gives
    /// 60 s, 3 gives 120 s, and 7 gives 1920 s, which is capped to 1800 s. Zero or negative
    /// attempts also give 30 s, and the exponent is limited to 16.
    /// </summary>
    private static TimeSpan Backoff(int attempts)
    {
        var n = Math.Min(attempts - 1, 16);
        var step = TimeSpan.FromSeconds(MinBackoff.TotalSeconds * Math.Pow(2, Math.Max(0, n)));
        return step > MaxBackoff ? MaxBackoff : step;
    }
}
