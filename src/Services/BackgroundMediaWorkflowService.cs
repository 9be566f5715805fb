/*
 * Starts a media generation run for a folder. It first refuses if the folder already has a run in
 * an active status, then creates the local run, sends an init request with one job per image, and
 * stores the server's run id, job ids and upload URLs. Each database step opens its own
 * short-lived context from the factory and reloads the run by id, so no tracked entity is shared
 * between steps. If anything fails after the local run exists, the run and its jobs are marked
 * failed and the exception is rethrown. Each stored change is announced through the broadcaster,
 * and a successful init also raises the tick signal.
 */
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Valdazo.Services;

public sealed partial class BackgroundMediaWorkflowService
{
    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly LocalRunService _localRuns;
    private readonly IGenerationRunApiClient _apiClient;
    private readonly IRunStatusBroadcaster _broadcaster;
    private readonly WorkflowTickSignal _tickSignal;
    private readonly ILogger<BackgroundMediaWorkflowService> _logger;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// These statuses count as a run still in progress, and a folder with a run in any of them
    /// cannot start another.
    /// </summary>
    internal static readonly LocalRunStatus[] ActiveRunStatuses =
    [
        LocalRunStatus.Creating,
        LocalRunStatus.AwaitingUpload,
        LocalRunStatus.Committing,
        LocalRunStatus.Processing,
    ];

    public BackgroundMediaWorkflowService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        LocalRunService localRuns,
        IGenerationRunApiClient apiClient,
        IRunStatusBroadcaster broadcaster,
        WorkflowTickSignal tickSignal,
        ILogger<BackgroundMediaWorkflowService> logger)
    {
        _contextFactory = contextFactory;
        _localRuns = localRuns;
        _apiClient = apiClient;
        _broadcaster = broadcaster;
        _tickSignal = tickSignal;
        _logger = logger;
    }

    public async Task<LocalRun> StartAsync(
        string folderPath,
        string[] selectedFilePaths,
        JobConfig settings,
        CancellationToken ct = default)
    {
        // The check runs before anything is created, so a rejected start leaves no local run
        // behind.
        await EnsureNoActiveRunForFolderAsync(folderPath, ct);
        var run = await _localRuns.CreateAsync(folderPath, selectedFilePaths, settings, ct);
        try
        {
            var initRequest = await BuildInitRequestAsync(run.Id, ct);
            var initResponse = await _apiClient.InitRunAsync(initRequest, ct);
            await ApplyInitResponseAsync(run.Id, initResponse, ct);
            // The stored row was updated through a separate context in ApplyInitResponseAsync, so
            // the same values are set by hand on the instance returned to the caller.
            run.ServerRunId = initResponse.ServerRunId;
            run.Status = LocalRunStatus.AwaitingUpload;
            // Wakes whatever waits on the tick signal, so the run now awaiting upload can be
            // picked up right away.
            _tickSignal.RequestTick();
            _logger.LogInformation("Initialized background media workflow {RunId}", run.Id);
            return run;
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None is passed so the failure is still saved after the caller's
            // token has been cancelled.
            await MarkRunFailedAsync(run.Id, "Run init cancelled.", CancellationToken.None);
            throw;
        }
        catch (Exception ex)
        {
            await MarkRunFailedAsync(run.Id, ex.Message, CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// A missing run is ignored. Each job is marked permanently failed, keeps any error it already
    /// had, and is unlinked from its image when it is that image's current job.
    /// </summary>
    private async Task MarkRunFailedAsync(string localRunId, string error, CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var run = await ctx.LocalRuns
            .Include(r => r.Jobs)
                .ThenInclude(j => j.Image)
            .SingleOrDefaultAsync(r => r.Id == localRunId, ct);
        if (run is null)
            return;

        run.Status = LocalRunStatus.Failed;
        run.LastError = error;
        run.LastActivityAt = DateTime.UtcNow;
        foreach (var job in run.Jobs)
        {
            job.UploadStatus = LocalUploadStatus.FailedPermanent;
            job.LastError ??= error;
            job.UpdatedAt = DateTime.UtcNow;
            var image = job.Image;
            // The link is cleared only when this job is the image's current one, so a different
            // job already attached to the image stays in place.
            if (image is not null && image.CurrentJobId == job.Id)
            {
                image.CurrentJob = null;
                image.CurrentJobId = null;
            }
        }

        await ctx.SaveChangesAsync(ct);
        _broadcaster.Notify(new RunStatusChange(run.FolderId, run.Id));
    }

    private async Task<GenerationRunInitRequest> BuildInitRequestAsync(string localRunId, CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var run = await ctx.LocalRuns
            .Include(item => item.Jobs)
                .ThenInclude(job => job.Image)
            .SingleAsync(item => item.Id == localRunId, ct);

        // The stored settings snapshot is sent as parsed JSON, and a JSON null snapshot becomes an
        // empty object.
        var settings = JsonSerializer.Deserialize<object>(run.SettingsSnapshotJson, JsonOptions) ?? new { };
        // Every file name is sent with a .jpg extension and the image/jpeg type, videos included,
        // which are flagged only by IsVideo; for example, clips/a.mp4 is sent as a.jpg.
        var jobs = run.Jobs.Select(job => new GenerationRunInitJobRequest(
            job.Id,
            Path.ChangeExtension(Path.GetFileName(job.Image.RelativePath), ".jpg"),
            "image/jpeg",
            IsVideo: job.Image.IsVideo)).ToList();
        return new GenerationRunInitRequest(run.Id, settings, jobs);
    }

    private async Task ApplyInitResponseAsync(string localRunId, GenerationRunInitResponse response, CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var run = await ctx.LocalRuns
            .Include(item => item.Jobs)
            .SingleAsync(item => item.Id == localRunId, ct);
        // Server jobs are matched to local jobs by client job id with ordinal comparison.
        // ToDictionary throws if the response repeats an id, and local jobs the server did not
        // return keep their upload fields unchanged.
        var jobsByClientId = response.Jobs.ToDictionary(job => job.ClientJobId, StringComparer.Ordinal);

        run.ServerRunId = response.ServerRunId;
        run.Status = LocalRunStatus.AwaitingUpload;
        run.LastActivityAt = DateTime.UtcNow;
        foreach (var job in run.Jobs)
        {
            if (!jobsByClientId.TryGetValue(job.Id, out var serverJob))
                continue;
            job.ServerJobId = serverJob.ServerJobId;
            job.UploadUrl = serverJob.UploadUrl;
            job.UploadUrlExpiresAt = serverJob.UploadUrlExpiresAt;
            job.UpdatedAt = DateTime.UtcNow;
        }

        await ctx.SaveChangesAsync(ct);
        _broadcaster.Notify(new RunStatusChange(run.FolderId, run.Id));
    }

    private async Task EnsureNoActiveRunForFolderAsync(string folderPath, CancellationToken ct)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The path is made absolute before the comparison, so a relative argument is compared in
        // its full form.
        var normalizedFolder = Path.GetFullPath(folderPath);
        var activeRunId = await ctx.LocalRuns
            .Where(run => run.Folder.Path == normalizedFolder && ActiveRunStatuses.Contains(run.Status))
            .Select(run => run.Id)
            .FirstOrDefaultAsync(ct);
        if (activeRunId is not null)
        {
            // The exception carries the path as the caller passed it, not the normalized one.
            throw new RunAlreadyActiveException(folderPath, activeRunId);
        }
    }
}
