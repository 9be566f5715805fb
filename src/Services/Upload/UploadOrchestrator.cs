using Avalonia.Controls.Notifications;
using Valdazo.Data;
using Valdazo.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>
/// The upload engine's coordinator. A single loop runs a pass on its idle interval
/// and whenever it is woken by a metadata or settings change: it opens one worker
/// for each destination account that has queued slots, and finishes the sessions
/// that have nothing left to send. The actual transfers live in
/// UploadAccountWorker. On stop it cancels the workers and puts every upload that
/// did not finish back in the queue.
/// </summary>
public sealed class UploadOrchestrator : BackgroundService
{
    private readonly CancellationTokenSource _stop = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, WorkerEntry> _workers = new(StringComparer.Ordinal);

    private readonly IDbContextFactory<ValdazoDbContext> _db;
    private readonly IEffectiveConnectionProvider _connections;
    private readonly IUploadTransportFactory _transports;
    private readonly StockConnectionStore _store;
    private readonly UploadQueueService _queue;
    private readonly UploadPlanService _plans;
    private readonly UploadRuntime _runtime;
    private readonly IMediaCatalogService _catalog;
    private readonly IMediaMetadataEvents _metadataEvents;
    private readonly INotificationService _notifications;
    private readonly UploadEngineOptions _options;
    private readonly ILogger<UploadOrchestrator> _logger;
    private readonly Action<Action> _postToUi;
    private readonly FairTransferGate _gate;
    private readonly CancellationToken _stopToken;
    private int _busyWorkers;
    private int _passesCompleted;
    private volatile bool _waitingForWake;

    public UploadOrchestrator(
        IDbContextFactory<ValdazoDbContext> db,
        IEffectiveConnectionProvider connections,
        IUploadTransportFactory transports,
        StockConnectionStore store,
        UploadQueueService queue,
        UploadPlanService plans,
        UploadRuntime runtime,
        IMediaCatalogService catalog,
        IMediaMetadataEvents metadataEvents,
        INotificationService notifications,
        UploadEngineOptions options,
        ILogger<UploadOrchestrator> logger)
        : this(db, connections, transports, store, queue, plans, runtime, catalog, metadataEvents, notifications, options, logger, UiThread.Run)
    {
    }

    internal UploadOrchestrator(
        IDbContextFactory<ValdazoDbContext> db,
        IEffectiveConnectionProvider connections,
        IUploadTransportFactory transports,
        StockConnectionStore store,
        UploadQueueService queue,
        UploadPlanService plans,
        UploadRuntime runtime,
        IMediaCatalogService catalog,
        IMediaMetadataEvents metadataEvents,
        INotificationService notifications,
        UploadEngineOptions options,
        ILogger<UploadOrchestrator> logger,
        Action<Action> postToUi)
    {
        _db = db;
        _connections = connections;
        _transports = transports;
        _store = store;
        _queue = queue;
        _plans = plans;
        _runtime = runtime;
        _catalog = catalog;
        _metadataEvents = metadataEvents;
        _notifications = notifications;
        _options = options;
        _logger = logger;
        _postToUi = postToUi;
        _gate = new FairTransferGate(() => store.Current.SimultaneousUploads);
        _stopToken = _stop.Token;
    }

    /// The one scheduler that every worker goes through to start its transfers.
    internal FairTransferGate TransferGate => _gate;

    // ------------------------------------------------------------------------------
    // Seams for the engine tests: the loop's observable state, without reaching
    // into its private loop or poking at its locks from outside.
    // ------------------------------------------------------------------------------

    /// How many account workers are running right now.
    internal int ActiveWorkerCount { get { lock (_lock) return _busyWorkers; } }

    /// How many runs the loop has completed.
    internal int PassesCompleted => Volatile.Read(ref _passesCompleted);

    /// Whether the loop is parked, waiting for the next wake or its idle interval.
    internal bool IsWaitingForWake => _waitingForWake;

    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // After a crash or a forced close, the sessions that were left Running
        // are interrupted and the slots that were left Uploading go back to the
        // queue.
        try
        {
            // Recovery finishes before the events are hooked and the loop starts, so no pass sees
            // slots left Uploading by a previous run; a recovery failure is logged and startup
            // continues.
            await Task.Run(() => RecoverAsync(cancellationToken), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _logger.LogError("Upload recovery failed ({ExceptionType})", error.GetType().Name);
        }

        _metadataEvents.Changed += OnMetadataChanged;
        _store.Changed += OnSettingsChanged;
        _store.LoadFailedCleared += OnSettingsLoadFailedCleared;

        await base.StartAsync(cancellationToken).ConfigureAwait(false);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Handlers are removed first, so no event wakes the loop while it is being stopped.
        _metadataEvents.Changed -= OnMetadataChanged;
        _store.Changed -= OnSettingsChanged;
        _store.LoadFailedCleared -= OnSettingsLoadFailedCleared;

        // Every transfer is cancelled, and every upload that did not finish goes
        // back to the queue.
        await Task.Run(StopWorkersAndInterruptAsync, CancellationToken.None).ConfigureAwait(false);

        await base.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// Interrupts the journal left behind by a previous run.
    internal async Task RecoverAsync(CancellationToken ct)
    {
        var (sessions, records, affected) = await InterruptJournalAsync(ct).ConfigureAwait(false);
        if (sessions > 0 || records > 0)
        {
            _logger.LogInformation(
                "Upload recovery: {Sessions} sessions interrupted, {Records} slots back in the queue",
                sessions, records);
        }

        // The folders whose sessions or slots were touched are refreshed.
        foreach (var folderPath in affected)
        {
            _runtime.NotifyFolderChanged(folderPath);
        }
    }

    /// Stops the workers, gives them StopTimeout to finish, and interrupts
    /// whatever is left.
    private async Task StopWorkersAndInterruptAsync()
    {
        // Cancelling first makes the loop and every worker's token stop before their Done tasks
        // are collected.
        _stop.Cancel();

        Task[] finished;
        lock (_lock)
        {
            finished = _workers.Values.Select(w => w.Done.Task).ToArray();
        }

        if (finished.Length > 0)
        {
            try
            {
                // The wait is bounded by StopTimeout; after a timeout the journal is interrupted
                // anyway, while late workers may still be running.
                await Task.WhenAll(finished).WaitAsync(_options.StopTimeout);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Upload workers did not stop within {Timeout}", _options.StopTimeout);
            }
        }

        // The slots that are still marked Uploading go back to the queue.
        try
        {
            // CancellationToken.None is used because the shutdown token may already be cancelled,
            // and the queue must still be restored.
            var (sessions, records, _) = await InterruptJournalAsync(CancellationToken.None);
            _logger.LogInformation(
                "Upload engine stopped: {Sessions} sessions interrupted, {Records} slots back in the queue",
                sessions, records);
        }
        catch (Exception error)
        {
            _logger.LogError(
                "Could not interrupt the running upload sessions ({ExceptionType})",
                error.GetType().Name);
        }
    }

    /// Interrupts the running sessions and puts the slots left Uploading back in
    /// the queue, in one transaction. Returns the paths of the folders involved.
    private async Task<(int Sessions, int Records, IReadOnlyList<string> AffectedFolders)> InterruptJournalAsync(
        CancellationToken ct)
    {
        await using var ctx = await _db.CreateDbContextAsync(ct);
        // Both updates and the folder read share one transaction, so the session and slot states
        // move back together or not at all.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        var runningFolderIds = ctx.UploadSessions
            .Where(s => s.State == UploadSessionState.Running)
            .Select(s => s.UploadFolderId);
        var uploadingFolderIds = ctx.UploadRecords
            .Where(r => r.State == UploadRecordState.Uploading)
            .Select(r => r.UploadFolderId);
        // The folders are read before the updates, because afterwards no session is Running and no
        // slot Uploading to find them by.
        var folderPaths = await ctx.UploadFolders
            .Where(f => runningFolderIds.Contains(f.Id) || uploadingFolderIds.Contains(f.Id))
            .Select(f => f.Path)
            .ToListAsync(ct);

        var sessions = await ctx.UploadSessions
            .Where(s => s.State == UploadSessionState.Running)
            .ExecuteUpdateAsync(s => s.SetProperty(x => x.State, UploadSessionState.Interrupted), ct);

        var now = DateTime.UtcNow;
        var records = await ctx.UploadRecords
            .Where(r => r.State == UploadRecordState.Uploading)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.State, UploadRecordState.Queued)
                .SetProperty(r => r.UpdatedAt, now), ct);

        await tx.CommitAsync(ct);
        return (sessions, records, folderPaths);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.Run(() => RunLoopAsync(stoppingToken), CancellationToken.None);

    private async Task RunLoopAsync(CancellationToken stoppingToken)
    {
        // The loop ends on either the host's stopping token or the orchestrator's own stop, which
        // StopAsync cancels before waiting for workers.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken, _stopToken);
        var ct = linked.Token;

        _logger.LogInformation("Upload engine started");

        while (!ct.IsCancellationRequested)
        {
            // Each step catches its own failures, so a failed dispatch still lets the finish step
            // and the wait run.
            await RunPassStepAsync("dispatch", DispatchAsync, ct);
            await RunPassStepAsync("finish", FinishSessionsAsync, ct);
            Interlocked.Increment(ref _passesCompleted);

            bool woken;
            _waitingForWake = true;
            try
            {
                woken = await _runtime.WaitForWakeAsync(_options.IdleInterval, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                _waitingForWake = false;
            }

            if (woken)
            {
                try
                {
                    // Wakes come in bursts: let them settle, so as not to re-plan
                    // for every single one. A wake during the debounce is taken up
                    // by the second wait.
                    await _options.Delay(_options.WakeDebounce, ct);
                    // A zero wait consumes a wake that came during the debounce, so it does not
                    // trigger one more immediate pass.
                    await _runtime.WaitForWakeAsync(TimeSpan.Zero, ct);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
    }

    private async Task RunPassStepAsync(string step, Func<CancellationToken, Task> run, CancellationToken ct)
    {
        try
        {
            await run(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The loop is stopping.
        }
        catch (Exception error)
        {
            _logger.LogError(
                "Upload {Step} pass failed ({ExceptionType})", step, error.GetType().Name);
        }
    }

    /// Null when the destinations could not be listed: a failure must not be
    /// mistaken for an empty set of destinations.
    private async Task<IReadOnlyList<EffectiveConnectionSettings>?> TryGetDestinationsAsync(CancellationToken ct)
    {
        try
        {
            return await _connections.GetDestinationsAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Cancellation of the loop is rethrown, not turned into null, so it is not logged as a
            // failed listing.
            throw;
        }
        catch (Exception error)
        {
            _logger.LogWarning(
                "Could not list the upload destinations ({ExceptionType}); skipping this pass", error.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Opens a worker for each destination account that has queued slots in a
    /// running session and no stop saved against it.
    /// </summary>
    private async Task DispatchAsync(CancellationToken ct)
    {
        // The flag is read before the destinations are fetched, so stops are only checked against
        // a list obtained while the settings were readable.
        var settingsTrusted = !_connections.SettingsLoadFailed;
        var destinations = await TryGetDestinationsAsync(ct);
        if (destinations is null)
        {
            return;
        }

        if (settingsTrusted)
        {
            // The saved stops are checked against the current destinations only
            // while the settings could be read.
            LiftChangedAccountStops(destinations);
            // Forgetting removed accounts is done only on trusted settings, so a failed load
            // cannot wipe the state of accounts that still exist.
            _runtime.ForgetRemovedAccounts(destinations);
        }

        // Before any worker is opened, the slots left Uploading without a worker
        // go back to the queue.
        await RequeueOrphanedUploadsAsync(ct);

        var destinationKeys = destinations.Select(d => d.AccountKey)
            .ToHashSet(StringComparer.Ordinal);
        // An empty set here is a real empty list, not a failure, which returned null above.
        if (destinationKeys.Count == 0)
        {
            return;
        }

        List<string> queuedAccounts;
        await using (var ctx = await _db.CreateDbContextAsync(ct))
        {
            queuedAccounts = await (
                    from r in ctx.UploadRecords
                    join s in ctx.UploadSessions on r.SessionId equals (int?)s.Id
                    where r.State == UploadRecordState.Queued && s.State == UploadSessionState.Running
                    select r.AccountKey)
                .Distinct()
                .ToListAsync(ct);
        }

        foreach (var key in queuedAccounts)
        {
            // Accounts that are no longer destinations, or have a saved stop, get no worker even
            // with queued slots.
            if (destinationKeys.Contains(key) && !_runtime.AccountStops.ContainsKey(key))
            {
                StartWorker(key, ct);
            }
        }
    }

    /// Lifts the stops of the accounts whose settings changed, and logs the stops
    /// dropped for accounts that are no longer destinations.
    private void LiftChangedAccountStops(IReadOnlyList<EffectiveConnectionSettings> destinations)
    {
        var (resumed, dropped) = _runtime.LiftChangedAccountStops(destinations);
        foreach (var key in resumed)
        {
            // First assumes each resumed key is among the destinations passed in.
            var name = destinations
                .First(d => string.Equals(d.AccountKey, key, StringComparison.Ordinal))
                .DisplayName;
            _logger.LogInformation("Resuming uploads to {Connection}: its settings changed", name);
        }

        if (dropped.Count > 0)
        {
            _logger.LogInformation(
                "Dropped the stop of {Count} accounts that are no longer upload destinations", dropped.Count);
        }
    }

    /// <summary>
    /// Puts back in the queue the slots left Uploading for an account that has no
    /// live worker in this orchestrator, and refreshes their
    /// folders.
    /// </summary>
    private async Task RequeueOrphanedUploadsAsync(CancellationToken ct)
    {
        List<string> liveKeys;
        lock (_lock)
        {
            // The keys are copied under the lock so the query below works on a fixed list while
            // workers start and end.
            liveKeys = _workers.Keys.ToList();
        }

        await using var ctx = await _db.CreateDbContextAsync(ct);

        var affected = await ctx.UploadRecords.AsNoTracking()
            .Join(ctx.UploadFolders, r => r.UploadFolderId, f => f.Id, (r, f) => new { r, f })
            .Where(x => x.r.State == UploadRecordState.Uploading && !liveKeys.Contains(x.r.AccountKey))
            .Select(x => x.f.Path)
            .Distinct()
            .ToListAsync(ct);

        if (affected.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        var released = await ctx.UploadRecords
            .Where(r => r.State == UploadRecordState.Uploading && !liveKeys.Contains(r.AccountKey))
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.State, UploadRecordState.Queued)
                .SetProperty(r => r.UpdatedAt, now), ct);

        // Zero can happen when a worker started between the two queries and took the slots; then
        // nothing is logged or refreshed.
        if (released == 0)
        {
            return;
        }

        _logger.LogWarning(
            "Put {Count} stranded upload slots back in the queue", released);

        foreach (var folderPath in affected)
        {
            _runtime.NotifyFolderChanged(folderPath);
        }
    }

    private void StartWorker(string key, CancellationToken ct)
    {
        var entry = new WorkerEntry();
        lock (_lock)
        {
            // One worker per account.
            if (_workers.ContainsKey(key))
            {
                return;
            }
            _workers[key] = entry;
            _busyWorkers++;
        }

        var worker = new UploadAccountWorker(
            key,
            token => FirstDestinationAsync(key, token),
            _db, _catalog, _transports, _gate, _runtime, _options, _logger);
        // The worker runs detached; its end is tracked through the entry's Done, not through this
        // task.
        _ = Task.Run(() => RunWorkerAsync(key, entry, worker, ct), CancellationToken.None);
    }

    private async Task RunWorkerAsync(string key, WorkerEntry entry, UploadAccountWorker worker, CancellationToken ct)
    {
        var endedNormally = false;
        try
        {
            await worker.RunAsync(ct);
            endedNormally = true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The loop is stopping.
        }
        catch (Exception error)
        {
            // A worker fault is only logged; its entry is still removed and counted down below, so
            // the next pass can open a new worker for the same account.
            _logger.LogError(
                "Upload worker for account {Account} faulted ({ExceptionType})",
                ShortKey(key), error.GetType().Name);
        }
        finally
        {
            lock (_lock)
            {
                // The entry is removed only if it is still this worker's own, so a finishing
                // worker never drops a newer entry registered under the same key.
                if (_workers.TryGetValue(key, out var current) && ReferenceEquals(current, entry))
                {
                    _workers.Remove(key);
                }
            }
        }

        try
        {
            // No wake after cancellation or a fault: a stopping loop needs no pass, and a faulting
            // worker would otherwise be reopened at once in a tight loop.
            if (endedNormally)
            {
                // A worker that ended on its own may leave work behind: the loop
                // runs a pass now rather than at its idle interval.
                _runtime.Wake();
            }
        }
        finally
        {
            // The count drops and Done completes in a finally, so StopAsync's wait on Done ends
            // even when Wake throws.
            lock (_lock)
            {
                _busyWorkers--;
            }
            entry.Done.TrySetResult();
        }
    }

    /// <summary>
    /// Only the first eight characters of the key go to the log, e.g. a twenty-character key is
    /// logged as its first eight.
    /// </summary>
    private static string ShortKey(string key) => key.Length <= 8 ? key : key[..8];

    /// <summary>
    /// The current settings of the account's destination, or null when the
    /// account is no longer a destination.
    /// </summary>
    private async Task<EffectiveConnectionSettings> FirstDestinationAsync(string key, CancellationToken ct)
    {
        var destinations = await _connections.GetDestinationsAsync(ct);
        // FirstOrDefault yields null for an account no longer listed, despite the non-nullable
        // return type.
        return destinations.FirstOrDefault(d => string.Equals(d.AccountKey, key, StringComparison.Ordinal));
    }

    // ------------------------------------------------------------------------------
    // Sessions that ended
    // ------------------------------------------------------------------------------

    /// <summary>
    /// Drops the queued slots of removed destinations and then tries to finish
    /// every running session. The workers never do this:
    /// each one only sees its own slots.
    /// </summary>
    internal async Task FinishSessionsAsync(CancellationToken ct)
    {
        // A false result skips finishing for this pass, so no session is judged finished while the
        // slots of removed destinations are still counted as queued.
        if (!await _queue.DropQueuedOfRemovedDestinationsAsync(ct))
        {
            return;
        }

        List<(int SessionId, string FolderPath, bool IsSelection)> running;
        await using (var ctx = await _db.CreateDbContextAsync(ct))
        {
            var rows = await (
                    from s in ctx.UploadSessions.AsNoTracking()
                    join f in ctx.UploadFolders on s.UploadFolderId equals f.Id
                    where s.State == UploadSessionState.Running
                    orderby s.Id
                    select new { s.Id, f.Path, s.IsSelection })
                .ToListAsync(ct);
            running = rows.Select(s => (s.Id, s.Path, s.IsSelection)).ToList();
        }

        // Sessions are finished in Id order, one by one; a failure in one is logged and the rest
        // still run, while cancellation ends the whole step.
        foreach (var (sessionId, folderPath, isSelection) in running)
        {
            try
            {
                await FinishSessionAsync(sessionId, folderPath, isSelection, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception error)
            {
                _logger.LogError(
                    "Could not finish the upload session of folder {Folder} ({ExceptionType})",
                    UploadPaths.FolderName(folderPath), error.GetType().Name);
            }
        }
    }

    private async Task FinishSessionAsync(int sessionId, string folderPath, bool isSelection, CancellationToken ct)
    {
        var plan = await _plans.GetPlanWithoutDiskSizesAsync(folderPath, ct);

        // Selection sessions always end once their slots are done; only folder sessions stay open
        // for new files while automatic uploads are on.
        var keepOpen = _store.Current.AutoUploadNewFiles && !isSelection;
        // Files that are not sendable yet but hold queued slots are taken out of the queue, so
        // that they do not keep the session open as queued work.
        var waiting = plan.Files
            .Where(f => !QueuedFileRule.IsSendable(f.MetadataStatus) && f.Slots.Any(s => s.State == SlotState.Queued))
            .Select(f => f.FileName)
            .ToList();
        if (waiting.Count > 0)
        {
            var released = await _queue.ReleaseWaitingAsync(folderPath, waiting, ct);
            if (released > 0)
            {
                _logger.LogInformation(
                    "Took {Count} upload slots of folder {Folder} out of the queue: their files are not ready",
                    released, UploadPaths.FolderName(folderPath));
            }
        }

        if (keepOpen)
        {
            // With automatic uploads on, the files that became ready join the
            // open session instead of the session ending.
            var appended = plan.Files.Where(f => f.HasReady).Select(f => f.FileName).ToList();
            if (appended.Count > 0)
            {
                await _queue.QueueIntoOpenSessionAsync(folderPath, appended, ct);
                // Returning here leaves the session Running; the next pass checks it again after
                // the appended slots are sent.
                return;
            }
        }

        await using var ctx = await _db.CreateDbContextAsync(ct);

        // The session is not done while it still has queued or running slots, or,
        // with automatic uploads on, while files of the folder are still being
        // described.
        if (await ctx.UploadRecords.AnyAsync(
                r => r.SessionId == sessionId && (r.State == UploadRecordState.Queued || r.State == UploadRecordState.Uploading), ct)
            || (keepOpen && plan.DescribingCount > 0))
        {
            return;
        }

        // Conditional on the database state: a Running→Finished transition is
        // reported once, so the toast is not shown twice, and a slot queued in the
        // meantime keeps the session open.
        var now = DateTime.UtcNow;
        // The conditions are repeated inside the update, because a slot can be queued or the
        // session changed between the check above and this statement; zero rows updated means
        // another pass or a new slot got there first.
        var ended = await ctx.UploadSessions
            .Where(s => s.Id == sessionId && s.State == UploadSessionState.Running && s.IsSelection == isSelection
                && !ctx.UploadRecords.Any(
                    r => r.SessionId == sessionId && (r.State == UploadRecordState.Queued || r.State == UploadRecordState.Uploading)))
            .ExecuteUpdateAsync(x => x
                .SetProperty(s => s.State, UploadSessionState.Finished)
                .SetProperty(s => s.FinishedAt, now), ct);
        // Zero also covers a session already finished by an earlier pass, so the log, refresh and
        // toast happen once per session.
        if (ended == 0)
        {
            return;
        }

        _logger.LogInformation("Upload session of folder {Folder} finished", UploadPaths.FolderName(folderPath));

        _runtime.NotifyFolderChanged(folderPath);

        await ShowFinishedToastAsync(ctx, sessionId);
    }

    /// Shows how many files of the session were uploaded, to how many stocks, and
    /// how many failed.
    private async Task ShowFinishedToastAsync(ValdazoDbContext ctx, int sessionId)
    {
        var endedRecords = await ctx.UploadRecords.AsNoTracking()
            .Where(r => r.SessionId == sessionId
                && (r.State == UploadRecordState.Uploaded || r.State == UploadRecordState.Failed))
            .Select(r => new { r.State, r.FileName, r.AccountKey })
            .ToListAsync();

        var uploadedRecords = endedRecords.Where(r => r.State == UploadRecordState.Uploaded).ToList();
        // Counts are of distinct files and accounts: one file sent to three stocks counts as one
        // file and three stocks, e.g. two files each sent to three accounts give 2 files and 3
        // stocks.
        var fileCount = uploadedRecords.Select(r => r.FileName).Distinct(StringComparer.Ordinal).Count();
        var stockCount = uploadedRecords.Select(r => r.AccountKey).Distinct(StringComparer.Ordinal).Count();
        var failedFileCount = endedRecords
            .Where(r => r.State == UploadRecordState.Failed)
            .Select(r => r.FileName)
            .Distinct(StringComparer.Ordinal)
            .Count();

        // A session that neither uploaded nor failed anything shows no toast.
        if (fileCount == 0 && failedFileCount == 0)
        {
            return;
        }

        var text = LocalizationService.Instance.Text;
        const string TitleKey = "Upload_FinishedTitle";
        const string MessageKey = "Upload_FinishedMessage";
        const string StocksKey = "Uploads_StockCount";
        const string FailedKey = "Upload_FinishedFailed";
        var title = text[TitleKey];
        var message = text.Plural(MessageKey, ("count", fileCount), ("stocks", text.Plural(StocksKey, ("count", stockCount))));
        var type = NotificationType.Success;
        if (failedFileCount > 0)
        {
            message = $"{message} {text.Plural(FailedKey, ("count", failedFileCount))}";
            type = NotificationType.Warning;
        }

        // The toast goes through the UI-thread poster, since this runs on a worker thread of the
        // loop.
        _postToUi(() => _notifications.Show(title, message, type));
    }

    // ------------------------------------------------------------------------------
    // Reacting to events
    // ------------------------------------------------------------------------------

    private void OnMetadataChanged(object? sender, MediaMetadataChange change)
    {
        try
        {
            try
            {
                // The wake below is in a finally, and the whole handler is guarded, since a throw
                // would reach the event's raiser.
                _runtime.NotifyFolderChanged(UploadPaths.Normalize(change.FolderPath));
            }
            finally
            {
                // A metadata change may have made files ready: the loop re-plans
                // even when the folder notification throws.
                _runtime.Wake();
            }
        }
        catch (Exception error)
        {
            // A throw out of this handler would reach whoever raised the event.
            _logger.LogWarning("Could not handle a metadata change ({ExceptionType})", error.GetType().Name);
        }
    }

    private void OnSettingsChanged(object? sender, UploadSettingsChange change)
    {
        if (!change.EngineSettingsChanged)
        {
            return;
        }

        try
        {
            try
            {
                // The number of simultaneous uploads may have changed.
                _gate.CapacityChanged();
            }
            finally
            {
                // A stop may have been lifted: the loop re-plans even when the
                // gate update throws.
                _runtime.Wake();
            }
        }
        catch (Exception error)
        {
            _logger.LogWarning("Could not handle an upload settings change ({ExceptionType})", error.GetType().Name);
        }
    }

    private void OnSettingsLoadFailedCleared(object? sender, EventArgs e)
    {
        try
        {
            // With the settings readable again, the next dispatch checks the
            // saved stops against the destinations.
            _runtime.Wake();
        }
        catch (Exception error)
        {
            _logger.LogWarning(
                "Could not handle the settings becoming trusted ({ExceptionType})", error.GetType().Name);
        }
    }

    /// One live worker per account. Done lets StopAsync wait for the worker to
    /// finish.
    private sealed class WorkerEntry
    {
        /// <summary>
        /// Continuations run asynchronously, so the code awaiting Done in
        /// StopWorkersAndInterruptAsync does not run inline on the worker's thread inside
        /// TrySetResult.
        /// </summary>
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
