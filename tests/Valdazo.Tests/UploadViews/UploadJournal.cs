using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Data.Entities;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Valdazo.Tests.Data;

namespace Valdazo.Tests.UploadViews;

/// <summary>
/// The upload engine as the program's services wire it (TestDb), with App.Services pointing at
/// them for the views, and two destinations: Shutterstock (takes JPEG) and 123RF Video (video
/// only). Folders are seeded as the catalog holds them after metadata was written into their files.
/// </summary>
internal sealed class UploadJournal : IDisposable
{
    private static readonly byte[] FileBytes = [0xFF, 0xD8, 0xFF, 0xD9];
    private readonly TestDb _db = new(services => services.AddSingleton<IStockCredentialStore, Logins>());

    public UploadJournal()
    {
        Store.Update(s => s with { Connections = [Connection("shutterstock"), Connection("123rf-video")] });
        App.Services = _db.Services;
    }

    public T Get<T>() where T : notnull => _db.Get<T>();
    public StockConnectionStore Store => Get<StockConnectionStore>();
    public UploadRuntime Runtime => Get<UploadRuntime>();
    public UploadPlanService Plans => Get<UploadPlanService>();
    public UploadQueueService Queue => Get<UploadQueueService>();
    public UploadOverviewService Overview => Get<UploadOverviewService>();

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
        App.Services = null;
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
