using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Valdazo.Data.Entities;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Valdazo.Tests.Data;

namespace Valdazo.Tests.Api;

/// <summary>
/// Sign-in, runs and the account against stubs/ApiStandIn, over the program's services (TestDb);
/// the balance sink is the test's.
/// </summary>
public sealed class RunPathTests : IClassFixture<StandInFixture>, IAsyncLifetime
{
    private readonly StandInFixture _standIn;
    /// <summary>
    /// Balances in the order the sink receives them. The run test compares the first with the last.
    /// </summary>
    private readonly List<int> _balances = [];
    private readonly TestDb _db;
    private readonly string _folder;
    /// <summary>
    /// Stays null unless StartWorkerAsync runs, so DisposeAsync only stops a worker that was
    /// started.
    /// </summary>
    private MediaWorkflowBackgroundService? _worker;

    public RunPathTests(StandInFixture standIn)
    {
        _standIn = standIn;
        // A singleton wrapped around this test's list, so every service resolved from this
        // database reports balances into it.
        _db = new(services => services.AddSingleton<IAccountBalanceSink>(new BalanceSink(_balances)));
        _folder = Directory.CreateDirectory(Path.Combine(_db.Root, "photos")).FullName;
    }

    private IAuthService Auth => _db.Get<IAuthService>();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The worker is stopped before the database whose services it uses is disposed.
        if (_worker is not null)
            await _worker.StopAsync(default);
        await _db.DisposeAsync();
    }

    [Fact]
    public async Task SignInKeepsTheTokensAndReadsTheAccountAndSignOutForgetsThem()
    {
        await Auth.SignInAsync();

        Assert.Equal(("contributor@example.test", "Contributor"), (Auth.User!.Email, Auth.User.DisplayName));
        // A fresh MsalTokenStore has to load the same user, which shows the tokens were stored and
        // not just held in memory.
        Assert.Equal(Auth.User, (await new MsalTokenStore(NullLogger<MsalTokenStore>.Instance).LoadAsync())?.User);
        var account = await _db.Get<IAccountApiClient>().GetSubscriptionAsync();
        Assert.Equal(("Stand-in plan", 100), (account.PlanName, account.Total));

        await Auth.LogoutAsync();
        Assert.False(Auth.IsLoggedIn);
        Assert.Null(await new MsalTokenStore(NullLogger<MsalTokenStore>.Instance).LoadAsync());
    }

    [Fact]
    public async Task ARunUploadsCommitsAndWritesTheResultsIntoTheFiles()
    {
        await Auth.SignInAsync();
        await StartRunAsync(new JobConfig { AdditionalKeywordsText = "studio" },
            ("red_apple.jpg", new Rgb24(200, 30, 30)), ("blue_sea.jpg", new Rgb24(30, 60, 200)));
        await StartWorkerAsync();

        // Written is the last local step, reached once the results have been put into the files.
        await SyncUntilAsync(run => run.Jobs.All(job => job.ApplyStatus == LocalApplyStatus.Written));

        var exifTool = _db.Get<ExifToolService>();
        var read = await exifTool.ReadFullMetadataBatchAsync([Path.Combine(_folder, "red_apple.jpg"), Path.Combine(_folder, "blue_sea.jpg")]);
        Assert.StartsWith("Red apple in red tones", read[0]!.Title);
        Assert.StartsWith("Blue sea in blue tones", read[1]!.Title);
        // The AdditionalKeywordsText value must come out as the final keyword of every file.
        Assert.All(read, metadata => Assert.Equal("studio", metadata!.Keywords[^1]));
        Assert.Contains("apple", read[0]!.Keywords);
        // Two photos cost two units: for example, a first balance of 100 and a last of 98.
        Assert.Equal(2, _balances[0] - _balances[^1]);
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndTheRequestSentAgain()
    {
        await Auth.SignInAsync();
        var expired = await Auth.GetAccessTokenAsync();
        (await _standIn.Http.PostAsync("standin/expire-tokens", null)).EnsureSuccessStatusCode();

        // This call goes out with the expired token. Success here means the client refreshed the
        // token and sent the request again.
        var account = await _db.Get<IAccountApiClient>().GetSubscriptionAsync();

        Assert.Equal("Stand-in plan", account.PlanName);
        Assert.NotEqual(expired, await Auth.GetAccessTokenAsync());
    }

    [Fact]
    public async Task AnExpiredUploadLinkIsRenewedAndTheUploadMade()
    {
        await Auth.SignInAsync();
        await StartRunAsync(new JobConfig(), ("green_leaf.jpg", new Rgb24(40, 180, 60)));
        // A predicate that is always true returns on the first check, before any poll, and so
        // captures the upload link issued at start.
        var expiredLink = (await SyncUntilAsync(_ => true)).Jobs[0].UploadUrl;
        (await _standIn.Http.PostAsync("standin/expire-links", null)).EnsureSuccessStatusCode();
        // The worker starts only after the links have expired, so its first upload attempt uses
        // the stale link.
        await StartWorkerAsync();

        var job = (await SyncUntilAsync(run => run.Status == LocalRunStatus.Completed)).Jobs[0];

        Assert.Equal((LocalUploadStatus.Uploaded, LocalServerJobStatus.Completed), (job.UploadStatus, job.ServerStatus));
        Assert.NotEqual(expiredLink, job.UploadUrl);
    }

    [Fact]
    public async Task StopCancelsTheRunOnTheServer()
    {
        await Auth.SignInAsync();
        var run = await StartRunAsync(new JobConfig(), ("grey_wall.jpg", new Rgb24(128, 128, 128)));

        // Assert.Single requires that exactly one server run was active for the folder.
        var serverRunIds = await _db.Get<LocalRunService>().CancelActiveForFolderAsync(_folder);
        var cancelled = await _db.Get<IGenerationRunApiClient>().CancelRunAsync(Assert.Single(serverRunIds));

        Assert.Equal((run.ServerRunId, "Cancelled"), (cancelled.ServerRunId, cancelled.Status));
    }

    /// <summary>Makes the photos, catalogues the folder and starts a run on them, as the queue does.</summary>
    private async Task<LocalRun> StartRunAsync(JobConfig settings, params (string Name, Rgb24 Colour)[] photos)
    {
        foreach (var (name, colour) in photos)
        {
            using var image = new Image<Rgb24>(320, 240, colour);
            await image.SaveAsJpegAsync(Path.Combine(_folder, name));
        }
        await _db.Get<MediaCatalogService>().SyncFolderAsync(_folder, MediaProcessor.ScanMediaFiles(_folder));
        return await _db.Get<BackgroundMediaWorkflowService>()
            .StartAsync(_folder, photos.Select(photo => Path.Combine(_folder, photo.Name)).ToArray(), settings);
    }

    private async Task StartWorkerAsync()
    {
        // ActivatorUtilities fills the constructor from the test database's service provider.
        _worker = ActivatorUtilities.CreateInstance<MediaWorkflowBackgroundService>(_db.Services);
        await _worker.StartAsync(default);
    }

    /// <summary>Polls and applies, as ServerSyncBackgroundService does, until the run is done.</summary>
    private async Task<LocalRun> SyncUntilAsync(Func<LocalRun, bool> done)
    {
        // A new context on each attempt rereads the rows the poller and apply service changed. The
        // predicate is checked up to 101 times, about 10 seconds of delays, before the assert
        // fails.
        for (var attempt = 0; ; attempt++)
        {
            await using (var ctx = await _db.Factory.CreateDbContextAsync())
            {
                // SingleAsync also requires that the database holds exactly one run.
                var run = await ctx.LocalRuns.Include(r => r.Jobs).SingleAsync();
                if (done(run))
                    return run;
                Assert.True(attempt < 100, $"The run is still {run.Status}.");
            }
            // Polling comes before applying, so results fetched on this pass are applied on the
            // same pass.
            await _db.Get<JobStatusPoller>().PollActiveRunsAsync(default);
            await _db.Get<ResultApplyService>().ApplyPendingAsync();
            await Task.Delay(100);
        }
    }

    private sealed class BalanceSink(List<int> balances) : IAccountBalanceSink
    {
        public void UpdateBalance(int balance) => balances.Add(balance);
    }
}
