/*
 * Builds and cancels local runs for a catalogued folder, persisting them through a fresh database
 * context per call. CreateAsync resolves each selected file against the folder's catalog entries,
 * adds one job per file to a new run, saves everything at once, and only then broadcasts the run
 * change and a media metadata event. CancelActiveForFolderAsync loads the folder's runs that are
 * still in a cancellable status, marks them and their unfinished jobs Cancelled, saves, broadcasts
 * each cancelled run, and hands back the server run ids.
 */
using System.Text.Json;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services.Upload;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services;

/// <summary>Creates and cancels local runs.</summary>
public sealed class LocalRunService
{
    /// <summary>
    /// Camel-case naming applies to the settings snapshot stored on each run.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// Only runs in these statuses are picked up by a cancel; a run already Cancelled is not in the
    /// list, so a repeated cancel finds nothing to change.
    /// </summary>
    private static readonly LocalRunStatus[] CancellableStatuses =
    [
        LocalRunStatus.Creating,
        LocalRunStatus.AwaitingUpload,
        LocalRunStatus.Committing,
        LocalRunStatus.Processing
    ];

    /// <summary>
    /// Each public method opens and disposes its own context from this factory, so no tracked state
    /// carries over between calls.
    /// </summary>
    private readonly IDbContextFactory<ValdazoDbContext> _contextFactory;
    private readonly ILocalIdGenerator _ids;
    private readonly IRunStatusBroadcaster _broadcaster;
    private readonly IMediaMetadataEvents _metadataEvents;
    private readonly ILogger<LocalRunService> _logger;

    public LocalRunService(
        IDbContextFactory<ValdazoDbContext> contextFactory,
        ILocalIdGenerator ids,
        IRunStatusBroadcaster broadcaster,
        IMediaMetadataEvents metadataEvents,
        ILogger<LocalRunService> logger)
    {
        _contextFactory = contextFactory;
        _ids = ids;
        _broadcaster = broadcaster;
        _metadataEvents = metadataEvents;
        _logger = logger;
    }

    public async Task<LocalRun> CreateAsync(string folderPath, IReadOnlyList<string> selectedFilePaths, JobConfig settings, CancellationToken ct = default)
    {
        // Validate before opening a context: an empty selection must leave no trace.
        if (selectedFilePaths.Count == 0)
        {
            throw new InvalidOperationException("Cannot create a local run without selected files.");
        }

        // The catalog stores absolute folder paths, so a relative argument is resolved against the
        // current directory before the equality lookup.
        var normalizedFolder = Path.GetFullPath(folderPath);
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var folder = await ctx.Folders.Include(item => item.Files).FirstOrDefaultAsync(item => item.Path == normalizedFolder, ct)
            ?? throw new InvalidOperationException("Folder is not in catalog: " + normalizedFolder);
        // Keys compare ordinally, so a selected path must match the catalog's relative path
        // exactly, including letter case; a folder holding two files with the same relative path
        // makes this throw.
        var filesByRelative = folder.Files.ToDictionary(file => file.RelativePath, StringComparer.Ordinal);

        var now = DateTime.UtcNow;
        var run = new LocalRun
        {
            Id = _ids.NewId(),
            FolderId = folder.Id,
            Status = LocalRunStatus.Creating,
            SettingsSnapshotJson = JsonSerializer.Serialize(settings, JsonOptions),
            CreatedAt = now,
            LastActivityAt = now
        };
        // If a later selected file is missing and the loop throws, nothing has been saved, so the
        // run and any jobs added so far go away with the context.
        ctx.LocalRuns.Add(run);
        foreach (var path in selectedFilePaths.Select(Path.GetFullPath))
        {
            // For example, folder /photos and selection /photos/trip/a.jpg give trip/a.jpg, the
            // key used in the catalog lookup.
            var relative = Path.GetRelativePath(normalizedFolder, path);
            if (!filesByRelative.TryGetValue(relative, out var file))
            {
                // A partial run the user did not ask for would be worse than no run.
                throw new InvalidOperationException("Selected file is not in catalog: " + path);
            }

            var job = new LocalJob
            {
                Id = _ids.NewId(),
                LocalRun = run,
                Image = file,
                UploadStatus = LocalUploadStatus.Pending,
                ServerStatus = LocalServerJobStatus.AwaitingUpload,
                ApplyStatus = LocalApplyStatus.Pending,
                CreatedAt = now,
                UpdatedAt = now
            };
            ctx.LocalJobs.Add(job);
            // Marking the file's current job here lets the single save below store the jobs and
            // the file links together.
            file.CurrentJob = job;
        }
        folder.LastRunId = run.Id;
        folder.LastOpenedAt = now;
        await ctx.SaveChangesAsync(ct);

        // The broadcast and event come after the save, so a failed save announces nothing.
        _broadcaster.Notify(new RunStatusChange(folder.Id, run.Id));
        _logger.LogInformation("Created local run {RunId} for folder {Folder} with {Count} jobs", run.Id, normalizedFolder, selectedFilePaths.Count);
        // The files just claimed to run are exactly what the Media subpage shows,
        // so its summary catches up immediately instead of waiting out the poll.
        _metadataEvents.Raise(new MediaMetadataChange(UploadPaths.Normalize(normalizedFolder), selectedFilePaths.Select(path => Path.GetFileName(path)).ToList(), MediaMetadataChangeKind.Describing));
        return run;
    }

    /// <summary>
    /// Returns the server ids of the runs it cancelled (a run still being created has none); an
    /// uncatalogued folder returns an empty list without error.
    /// </summary>
    public async Task<IReadOnlyList<string>> CancelActiveForFolderAsync(string folderPath, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        var normalizedFolder = Path.GetFullPath(folderPath);
        var folder = await ctx.Folders.FirstOrDefaultAsync(item => item.Path == normalizedFolder, ct);
        if (folder is null)
        {
            return [];
        }
        // The status filter runs in the database query, and the jobs are loaded with each run so
        // they can be updated in the same save.
        var runs = await ctx.LocalRuns
            .Include(run => run.Jobs)
            .Where(run => run.FolderId == folder.Id && CancellableStatuses.Contains(run.Status))
            .ToListAsync(ct);
        var cancelledRunIds = new List<string>();
        foreach (var run in runs)
        {
            run.Status = LocalRunStatus.Cancelled;
            run.LastActivityAt = DateTime.UtcNow;
            foreach (var job in run.Jobs)
            {
                // A finished upload keeps its Uploaded status so the record still shows the image
                // went up, and an applied result keeps its outcome; only pending work is marked
                // Cancelled.
                if (job.UploadStatus is not LocalUploadStatus.Uploaded)
                {
                    job.UploadStatus = LocalUploadStatus.Cancelled;
                }
                if (LocalApplyStatuses.IsStillToApply(job.ApplyStatus))
                {
                    job.ServerStatus = LocalServerJobStatus.Cancelled;
                    job.ApplyStatus = LocalApplyStatus.Cancelled;
                }
                job.UpdatedAt = DateTime.UtcNow;
            }
            cancelledRunIds.Add(run.Id);
        }
        // All runs and jobs are written in one save before any notification goes out.
        await ctx.SaveChangesAsync(ct);
        foreach (var runId in cancelledRunIds)
        {
            _broadcaster.Notify(new RunStatusChange(folder.Id, runId));
        }
        // Runs without a server id are still cancelled locally but are left out of the returned
        // list.
        return runs.Where(run => run.ServerRunId is not null).Select(run => run.ServerRunId!).ToList();
    }
}
