/*
 * Tests the media catalog against a real, migrated SQLite database built by TestDb, with a content
 * reader that gives only c.jpg a title. The constructor writes three three-byte photos into a
 * "photos" folder under the database root. The first two tests sync that folder into the catalog,
 * create a local run over a.jpg and b.jpg, force job and run statuses with bulk updates, and read
 * snapshots back. The third test inserts jobs directly and checks that the IsStillToTry query
 * filter and the in-memory IsSettled rule pick the same jobs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Xunit;

namespace Valdazo.Tests.Data;

public sealed class CatalogTests : IDisposable
{
    /// <summary>
    /// The reader is registered over the program's own, so syncing never reads metadata from the
    /// files, which hold only three bytes each.
    /// </summary>
    private readonly TestDb _db = new(services => services.AddSingleton<IMediaContentReader>(new TitleFromNameReader()));
    private readonly string _folder;
    private readonly MediaCatalogService _catalog;
    private readonly LocalRunService _runs;

    public CatalogTests()
    {
        // The folder sits inside the database root, so disposing TestDb removes it along with the
        // database file.
        _folder = Directory.CreateDirectory(Path.Combine(_db.Root, "photos")).FullName;
        foreach (var name in new[] { "a.jpg", "b.jpg", "c.jpg" })
            File.WriteAllBytes(Path.Combine(_folder, name), [1, 2, 3]);
        _catalog = _db.Get<MediaCatalogService>();
        _runs = _db.Get<LocalRunService>();
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task ScannedFilesComeBackAsSnapshotsWithTheirJobStatuses()
    {
        // The sync returns rows in file-name order, so index 2 is c.jpg, the only file the reader
        // gives a title.
        var scanned = await _catalog.SyncFolderAsync(_folder, MediaProcessor.ScanMediaFiles(_folder));
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], scanned.Select(s => s.FileName));
        Assert.Equal("c", scanned[2].Title);

        // The run covers a.jpg and b.jpg only, so c.jpg has no job and no run in its snapshot.
        await _runs.CreateAsync(_folder, [Path.Combine(_folder, "a.jpg"), Path.Combine(_folder, "b.jpg")], new JobConfig());
        // a.jpg is fully written and should map to Saved. b.jpg is completed on the server but its
        // apply is still pending, so it should map to Pending.
        await SetJobAsync("a.jpg", LocalUploadStatus.Uploaded, LocalServerJobStatus.Completed, LocalApplyStatus.Written);
        await SetJobAsync("b.jpg", LocalUploadStatus.Uploaded, LocalServerJobStatus.Pending, LocalApplyStatus.Pending);

        var snapshots = await _catalog.GetSnapshotsAsync(_folder);
        Assert.Equal(
            [("a.jpg", FileRowStatus.Saved), ("b.jpg", FileRowStatus.Pending), ("c.jpg", FileRowStatus.Saved)],
            snapshots.OrderBy(s => s.FileName).Select(s => (s.FileName, MediaStatusMapper.Map(s))));
        // The run itself was never moved past Creating, and both job snapshots report that status.
        // c.jpg is left out because it has no run.
        Assert.All(snapshots.Where(s => s.FileName != "c.jpg"), s => Assert.Equal(LocalRunStatus.Creating, s.RunStatus));

        // Passing file names narrows the snapshots to those files.
        var named = await _catalog.GetSnapshotsAsync(_folder, ["b.jpg"]);
        Assert.Equal(LocalServerJobStatus.Pending, Assert.Single(named).ServerStatus);
        // The lookup is by bare file name, and the match carries the full path.
        var found = Assert.Single(await _catalog.FindByFileNamesAsync(["a.jpg"]));
        Assert.Equal(Path.Combine(_folder, "a.jpg"), found.FilePath);
    }

    [Fact]
    public async Task CancellingARunCancelsOnlyWorkNotYetApplied()
    {
        await _catalog.SyncFolderAsync(_folder, MediaProcessor.ScanMediaFiles(_folder));
        var run = await _runs.CreateAsync(_folder, [Path.Combine(_folder, "a.jpg"), Path.Combine(_folder, "b.jpg")], new JobConfig());
        await SetJobAsync("a.jpg", LocalUploadStatus.Uploaded, LocalServerJobStatus.Completed, LocalApplyStatus.Written);
        // The run is moved to Processing with a server id, as if it had been submitted, so there
        // is an active run to cancel.
        await using (var ctx = await _db.Factory.CreateDbContextAsync())
            await ctx.LocalRuns.ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, LocalRunStatus.Processing).SetProperty(r => r.ServerRunId, "run_1"));

        // The cancel returns the server id set above.
        Assert.Equal(["run_1"], await _runs.CancelActiveForFolderAsync(_folder));

        var byName = (await _catalog.GetSnapshotsAsync(_folder)).ToDictionary(s => s.FileName);
        // a.jpg was already written, so it stays Saved. b.jpg is cancelled down to its upload
        // status, and the run shows Cancelled for both files.
        Assert.Equal(FileRowStatus.Saved, MediaStatusMapper.Map(byName["a.jpg"]));
        Assert.Equal(FileRowStatus.Cancelled, MediaStatusMapper.Map(byName["b.jpg"]));
        Assert.Equal(LocalUploadStatus.Cancelled, byName["b.jpg"].UploadStatus);
        Assert.Equal(LocalRunStatus.Cancelled, byName["a.jpg"].RunStatus);
    }

    [Fact]
    public async Task StillToTryPicksTheJobsAnApplyClaims()
    {
        (LocalApplyStatus Status, int Attempts)[] jobs =
        [
            (LocalApplyStatus.Pending, 0), (LocalApplyStatus.Pending, 3), (LocalApplyStatus.Failed, 2),
            (LocalApplyStatus.Failed, 3), (LocalApplyStatus.Written, 1), (LocalApplyStatus.WrittenDbOnly, 1),
            (LocalApplyStatus.Superseded, 0), (LocalApplyStatus.Cancelled, 0),
        ];
        // One context does both the insert and the claim. AsNoTracking at the end reads the
        // updated values from the database, not the tracked entities.
        await using var ctx = await _db.Factory.CreateDbContextAsync();
        var folder = new Folder { Path = _folder };
        var file = new MediaFile { Folder = folder, RelativePath = "a.jpg" };
        var run = new LocalRun { Id = "run", Folder = folder };
        // All eight jobs share one file and one run. Their ids are the array index as a string,
        // and ids "0" to "7" sort in array order, so the ordered read below lines up with the
        // array.
        ctx.AddRange(jobs.Select((j, i) => new LocalJob { Id = $"{i}", LocalRun = run, Image = file, ApplyStatus = j.Status, ApplyAttempts = j.Attempts }));
        await ctx.SaveChangesAsync();

        // The claim of ResultApplyService: the same filter inside an ExecuteUpdate.
        var claimed = await ctx.LocalJobs.Where(LocalApplyStatuses.IsStillToTry)
            .ExecuteUpdateAsync(s => s.SetProperty(j => j.ApplyAttempts, j => j.ApplyAttempts + 1));

        // Only two jobs are claimed: Pending at 0 attempts and Failed at 2. Pending and Failed at
        // 3 attempts, and the written, superseded and cancelled jobs, are left alone.
        Assert.Equal(2, claimed);
        // Attempts rise by one only on the two claimed jobs, 0 to 1 and 2 to 3. The others keep
        // their values.
        Assert.Equal([1, 3, 3, 3, 1, 1, 0, 0], ctx.LocalJobs.AsNoTracking().OrderBy(j => j.Id).Select(j => j.ApplyAttempts));
        // IsSettled is false for exactly the two claimed jobs, so the in-memory rule agrees with
        // the SQL filter.
        Assert.Equal([true, false, true, false, false, false, false, false], jobs.Select(j => !LocalApplyStatuses.IsSettled(j.Status, j.Attempts)));
    }

    /// <summary>
    /// Updates every job whose image has this relative path in one statement, without loading
    /// entities, through a fresh context each call.
    /// </summary>
    private async Task SetJobAsync(string fileName, LocalUploadStatus upload, LocalServerJobStatus server, LocalApplyStatus apply)
    {
        await using var ctx = await _db.Factory.CreateDbContextAsync();
        await ctx.LocalJobs.Where(j => j.Image.RelativePath == fileName).ExecuteUpdateAsync(s => s
            .SetProperty(j => j.UploadStatus, upload)
            .SetProperty(j => j.ServerStatus, server)
            .SetProperty(j => j.ApplyStatus, apply));
    }

    /// <summary>Gives c.jpg the title "c" and the other files no content.</summary>
    private sealed class TitleFromNameReader : IMediaContentReader
    {
        /// <summary>
        /// Returns one entry per path, in order: the title "c" for a path ending in c.jpg, and
        /// empty strings otherwise.
        /// </summary>
        public Task<IReadOnlyList<MediaContentInfo>> ReadFullMetadataBatchAsync(IReadOnlyList<string> mediaPaths, CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<MediaContentInfo>>([.. mediaPaths.Select(p =>
                new MediaContentInfo(null, p.EndsWith("c.jpg") ? "c" : "", "", []))]);
    }
}
