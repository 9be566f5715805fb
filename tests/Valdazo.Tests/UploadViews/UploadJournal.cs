using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Valdazo.Data.Entities;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Valdazo.Tests.Data;

namespace Valdazo.Tests.UploadViews;

/// <summary>
/// The upload engine over a real SQLite journal, with two destinations: Shutterstock (takes JPEG)
/// and 123RF Video (video only). Folders are seeded as the catalog holds them after metadata was
/// written into their files.
/// </summary>
internal sealed class UploadJournal : IDisposable
{
    private static readonly byte[] FileBytes = [0xFF, 0xD8, 0xFF, 0xD9];
    private readonly TestDb _db = new();

    public UploadJournal()
    {
        Store = new StockConnectionStore(NullLogger<StockConnectionStore>.Instance, StockPresetCatalog.Shipped, _db.Root);
        Store.Update(s => s with { Connections = [Connection("shutterstock"), Connection("123rf-video")] });
        var connections = new EffectiveConnectionProvider(Store, StockPresetCatalog.Shipped,
            new StockCredentialQueue(Store, new Logins(), NullLogger<StockCredentialQueue>.Instance));
        var catalog = new MediaCatalogService(_db.Factory, null!, new MediaMetadataEvents(),
            new RunStatusBroadcaster(), NullLogger<MediaCatalogService>.Instance);
        Plans = new UploadPlanService(_db.Factory, catalog,
            new FolderConfigService(_db.Factory, NullLogger<FolderConfigService>.Instance), connections);
        Queue = new UploadQueueService(_db.Factory, Plans, connections, Runtime, NullLogger<UploadQueueService>.Instance);
        Overview = new UploadOverviewService(_db.Factory, Plans);
    }

    public StockConnectionStore Store { get; }
    public UploadRuntime Runtime { get; } = new();
    public UploadPlanService Plans { get; }
    public UploadQueueService Queue { get; }
    public UploadOverviewService Overview { get; }

    /// <summary>A folder whose files have their metadata written (the catalog's Saved state).</summary>
    public async Task<string> AddFolderAsync(string name, params string[] files)
    {
        var path = Directory.CreateDirectory(Path.Combine(_db.Root, name)).FullName;
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(path, file), FileBytes);
        await using var ctx = await _db.Factory.CreateDbContextAsync();
        var folder = new Folder { Path = path };
        var run = new LocalRun { Id = name, Folder = folder, SettingsSnapshotJson = "{}" };
        var rows = files.Select(f => new MediaFile { Folder = folder, RelativePath = f, Title = "Sunset over the bay" }).ToList();
        ctx.AddRange(rows);
        ctx.Add(run);
        await ctx.SaveChangesAsync();
        foreach (var row in rows)
        {
            var job = new LocalJob { Id = name + row.RelativePath, LocalRunId = run.Id, ImageId = row.Id, ApplyStatus = LocalApplyStatus.Written };
            ctx.Add(job);
            await ctx.SaveChangesAsync();
            row.CurrentJobId = job.Id;
        }
        await ctx.SaveChangesAsync();
        return path;
    }

    /// <summary>Ends the folder's run the way the workers do: every queued record lands in <paramref name="state"/>.</summary>
    public async Task FinishAsync(string folderPath, UploadRecordState state)
    {
        var now = DateTime.UtcNow;
        await using var ctx = await _db.Factory.CreateDbContextAsync();
        var folderId = await ctx.UploadFolders.Where(f => f.Path == folderPath).Select(f => f.Id).SingleAsync();
        await ctx.UploadRecords.Where(r => r.UploadFolderId == folderId).ExecuteUpdateAsync(r => r
            .SetProperty(x => x.State, state)
            .SetProperty(x => x.UploadedAt, state == UploadRecordState.Uploaded ? now : null)
            .SetProperty(x => x.UploadedFileSize, state == UploadRecordState.Uploaded ? FileBytes.Length : null)
            .SetProperty(x => x.FailedAt, state == UploadRecordState.Failed ? now : null)
            .SetProperty(x => x.LastError, state == UploadRecordState.Failed ? "550 Rejected" : null));
        await ctx.UploadSessions.Where(x => x.UploadFolderId == folderId).ExecuteUpdateAsync(s => s
            .SetProperty(x => x.State, UploadSessionState.Finished)
            .SetProperty(x => x.FinishedAt, now));
    }

    /// <summary>Lets background reads land and runs what they post to the UI thread.</summary>
    public static async Task SettleAsync(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Dispatcher.UIThread.RunJobs();
    }

    public void Dispose()
    {
        Store.FlushAsync().GetAwaiter().GetResult();
        _db.Dispose();
    }

    private static StockConnection Connection(string presetId) => new()
    {
        Id = Guid.NewGuid(),
        PresetId = presetId,
        Name = presetId,
        AccountName = "",
        HasCredentials = true,
    };

    /// <summary>The keyring's place: every connection logs in as "me".</summary>
    private sealed class Logins : IStockCredentialStore
    {
        public Task<StockCredentials?> GetAsync(Guid connectionId, CancellationToken ct = default) =>
            Task.FromResult<StockCredentials?>(new StockCredentials("me", "secret"));

        public Task SetAsync(Guid connectionId, StockCredentials credentials, CancellationToken ct = default) => Task.CompletedTask;

        public Task RemoveAsync(Guid connectionId, CancellationToken ct = default) => Task.CompletedTask;
    }
}
