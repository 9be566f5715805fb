using Valdazo.Data;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>
/// Asks the server how the committed runs are doing and stores the answers; ResultApplyService
/// then writes the completed results into the files.
/// </summary>
public sealed class JobStatusPoller
{
    /// <summary>Runs the server is working on; earlier ones are still the upload worker's.</summary>
    private static readonly LocalRunStatus[] PolledStatuses = [LocalRunStatus.Committing, LocalRunStatus.Processing];

    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly IGenerationRunApiClient _apiClient;
    private readonly JobStatusReducer _reducer;
    private readonly IRunStatusBroadcaster _broadcaster;
    private readonly IAccountBalanceSink _balance;
    private readonly ILogger<JobStatusPoller> _logger;

    public JobStatusPoller(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        IGenerationRunApiClient apiClient,
        JobStatusReducer reducer,
        IRunStatusBroadcaster broadcaster,
        IAccountBalanceSink balance,
        ILogger<JobStatusPoller> logger)
    {
        _contextFactory = contextFactory;
        _apiClient = apiClient;
        _reducer = reducer;
        _broadcaster = broadcaster;
        _balance = balance;
        _logger = logger;
    }

    /// <summary>
    /// Polls every committed run once, asking only about its jobs that are not finished yet.
    /// Returns how many runs were polled, so an idle queue lets the caller wait longer.
    /// </summary>
    public async Task<int> PollActiveRunsAsync(CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var runs = await ctx.LocalRuns
            .Include(run => run.Jobs)
            .Where(run => run.ServerRunId != null && PolledStatuses.Contains(run.Status))
            .ToListAsync(ct);

        foreach (var run in runs)
        {
            var jobsByServerId = run.Jobs.Where(job => job.ServerJobId is not null)
                .ToDictionary(job => job.ServerJobId!, StringComparer.Ordinal);
            var openJobIds = jobsByServerId.Values
                .Where(job => job.ServerStatus is not (LocalServerJobStatus.Completed or LocalServerJobStatus.Failed or LocalServerJobStatus.Cancelled))
                .Select(job => job.ServerJobId!)
                .ToList();
            try
            {
                var response = await _apiClient.SyncJobsAsync(run.ServerRunId!, openJobIds, ct);
                var changed = false;
                foreach (var serverJob in response.Jobs)
                {
                    if (jobsByServerId.TryGetValue(serverJob.ServerJobId, out var job))
                        changed |= _reducer.ApplyJob(job, serverJob);
                }
                changed |= _reducer.ApplyRun(run, response.Status);
                await ctx.SaveChangesAsync(ct);

                if (response.Balance is { } balance)
                    _balance.UpdateBalance(balance);
                if (changed)
                    _broadcaster.Notify(new RunStatusChange(run.FolderId, run.Id));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // One run the server cannot answer for must not hold up the others or the apply
                // step that follows the poll.
                _logger.LogWarning(ex, "Status poll failed for run {RunId} (server run {ServerRunId})", run.Id, run.ServerRunId);
            }
        }
        return runs.Count;
    }
}
