using System.Diagnostics;
using System.Threading.Channels;
using Valdazo.Data;
using Valdazo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using static Valdazo.Data.Entities.UploadRecordState;

namespace Valdazo.Services.Upload;

/// <summary>The single consumer of one account's upload queue; it confirms nothing itself but checks the size a file arrived with.</summary>
public sealed class UploadAccountWorker
{
    private readonly string _accountKey;
    private readonly Func<CancellationToken, Task<EffectiveConnectionSettings?>> _resolveSettings;
    private readonly IDbContextFactory<ValdazoDbContext> _db;
    private readonly IMediaCatalogService _catalog;
    private readonly IUploadTransportFactory _transports;
    private readonly FairTransferGate _gate;
    private readonly UploadRuntime _runtime;
    private readonly UploadEngineOptions _options;
    private readonly ILogger _logger;
    private IUploadTransport? _transport;
    private EffectiveConnectionSettings? _settings;
    /// <summary>
    /// The streak identity is the error kind plus the reply code, or the message when there is no
    /// code; it is null until a file fails and is reset after every successful upload.
    /// </summary>
    private (UploadErrorKind Kind, string Detail)? _streakSignature;
    private int _streakCount;

    /// <summary>What a file missing from the disk is recorded as.</summary>
    internal const string FileNotFoundMessage = "File not found on disk";

    /// <summary>Recorded for a failure the classifier did not recognise.</summary>
    internal const string UnexpectedErrorMessage = "Unexpected error";

    /// <summary>A file the server took without confirming it, with where it went and how many bytes were sent.</summary>
    private sealed record SentFile(Pick Pick, string RemotePath, long Size);

    /// <summary>How uploading one file ended.</summary>
    private readonly record struct FileEnd(bool StopWorker, SentFile? Unconfirmed)
    {
        /// <summary>
        /// The worker carries on to the next file with nothing left to check.
        /// </summary>
        public static FileEnd Next => new(false, null);
        public static FileEnd After(bool stopWorker) => new(stopWorker, null);
    }

    /// <summary>A file the worker decided to send.</summary>
    private sealed record Pick(int RecordId, int SessionId, int FolderId, string FolderPath, string FileName, Guid ConnectionId);

    /// <summary>A queued file of this account, as read from the database.</summary>
    private sealed record Candidate(int RecordId, int SessionId, int FolderId, string FolderPath, string FileName, Guid ConnectionId);

    /// <summary>Reports progress at most once per interval, and nothing after it is closed.</summary>
    private sealed class ThrottledProgress : IProgress<long>
    {
        private readonly TimeSpan _interval;
        private readonly Action<long> _report;
        private readonly object _lock = new();
        private long _lastReport;
        private bool _reported;
        private bool _closed;

        public ThrottledProgress(TimeSpan interval, Action<long> report)
        {
            _interval = interval;
            _report = report;
        }

        public void Report(long value)
        {
            lock (_lock)
            {
                if (_closed) return;
                var now = Stopwatch.GetTimestamp();
                // The first report always goes through; later ones are dropped while less than the
                // interval has passed, so with a 500 ms interval, reports at 0, 100 and 600 ms
                // give two calls.
                if (_reported && Stopwatch.GetElapsedTime(_lastReport, now) < _interval) return;
                _reported = true;
                _lastReport = now;
                _report(value);
            }
        }

        /// <summary>
        /// Called once the transfer has ended, so a report arriving late from the transport cannot
        /// show progress after it has been cleared.
        /// </summary>
        public void Close()
        {
            lock (_lock) _closed = true;
        }
    }

    public UploadAccountWorker(
        string accountKey,
        Func<CancellationToken, Task<EffectiveConnectionSettings?>> resolveSettings,
        IDbContextFactory<ValdazoDbContext> db,
        IMediaCatalogService catalog,
        IUploadTransportFactory transports,
        FairTransferGate gate,
        UploadRuntime runtime,
        UploadEngineOptions options,
        ILogger logger)
    {
        _accountKey = accountKey;
        _resolveSettings = resolveSettings;
        _db = db;
        _catalog = catalog;
        _transports = transports;
        _gate = gate;
        _runtime = runtime;
        _options = options;
        _logger = logger;
    }

    /// <summary>Drain the account's queue, with a connection only while it is uploading.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                // An account stopped by this worker or elsewhere ends the loop before any further
                // file is picked.
                if (_runtime.AccountStops.ContainsKey(_accountKey)) break;

                var settings = await _resolveSettings(ct);
                // Without settings there is nothing to connect with, so the worker ends rather
                // than waiting.
                if (settings is null) break;

                //A change of what is typed in reaches the open connection only through a new one.
                if (_settings is not null && !settings.ConnectsLike(_settings))
                    await DisposeTransportAsync();
                _settings = settings;

                var pick = await PickAsync(settings, ct);
                if (pick is null) break;

                var end = await ProcessAsync(pick, settings, ct);
                var unconfirmed = end.Unconfirmed;
                if (unconfirmed is not null)
                {
                    //Another account, if there is one, should not stand still while this one waits for the server.
                    _runtime.Wake();
                    // The size check runs after the gate lease from the transfer has been
                    // released, so it does not hold a transfer slot.
                    if (await CheckSizeAsync(unconfirmed, settings, ct)) break;
                }
                // An account stop from the upload ends the worker only after any size check has
                // run.
                if (end.StopWorker) break;
            }
        }
        finally
        {
            // Runs on every exit, including cancellation and a rethrown failure, so no connection
            // outlives the worker.
            await DisposeTransportAsync();
        }
    }

    /// <summary>The next file of this account to upload, or <c>null</c> when there is none.</summary>
    private async Task<Pick?> PickAsync(EffectiveConnectionSettings settings, CancellationToken ct)
    {
        await using var ctx = await _db.CreateDbContextAsync(ct);
        // Ordered by the older session first, then folder, then file name, so the first candidate
        // that survives the walk is the one to send.
        var candidates = await (
                from r in ctx.UploadRecords.AsNoTracking()
                join s in ctx.UploadSessions on r.SessionId equals (int?)s.Id
                join f in ctx.UploadFolders on r.UploadFolderId equals f.Id
                where r.AccountKey == _accountKey
                    && r.State == Queued
                    && s.State == Data.Entities.UploadSessionState.Running
                orderby s.StartedAt, s.Id, r.UploadFolderId, r.FileName
                select new Candidate(r.Id, s.Id, r.UploadFolderId, f.Path, r.FileName, r.ConnectionId))
            .ToListAsync(ct);
        // An empty queue ends the worker; it does not poll.
        if (candidates.Count == 0) return null;

        return await WalkAsync(ctx, candidates, settings, ct);
    }

    /// <summary>Goes through the candidates in order; a folder costs one metadata query for all of its files.</summary>
    private async Task<Pick?> WalkAsync(ValdazoDbContext ctx, List<Candidate> candidates, EffectiveConnectionSettings settings, CancellationToken ct)
    {
        // Dot files are left out of the metadata query because the walk deletes them from the
        // queue instead of sending them.
        var namesByFolder = candidates.Where(c => !c.FileName.StartsWith('.')).GroupBy(c => c.FolderPath, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<string>)g.Select(c => c.FileName).Distinct(StringComparer.Ordinal).ToList(), StringComparer.Ordinal);
        var missingFolders = new HashSet<string>(StringComparer.Ordinal);
        var pausedSessions = new HashSet<int>();
        var snapshots = new Dictionary<string, Dictionary<string, MediaFileSnapshot>>(StringComparer.Ordinal);

        foreach (var c in candidates)
        {
            // A dot file is removed from the queue, not uploaded and not failed.
            if (c.FileName.StartsWith('.')) { await DeleteQueuedAsync(ctx, c); continue; }
            var folderPath = c.FolderPath;
            // One missing folder is checked on disk once; later files of it are skipped without
            // touching the disk again.
            if (missingFolders.Contains(folderPath) || !Directory.Exists(folderPath))
            {
                missingFolders.Add(folderPath);
                // A session is paused at most once per walk even when many of its files are in the
                // missing folder.
                if (pausedSessions.Add(c.SessionId)) await PauseMissingFolderAsync(ctx, c.SessionId, folderPath);
                continue;
            }

            if (!snapshots.TryGetValue(folderPath, out var byName))
            {
                // The first file of a folder fetches metadata for every queued name in it at once,
                // so later files of that folder cost no further query.
                var files = await _catalog.GetSnapshotsAsync(folderPath, namesByFolder[folderPath], ct);
                byName = new Dictionary<string, MediaFileSnapshot>(StringComparer.Ordinal);
                // TryAdd keeps the first snapshot for a name, so a duplicate from the catalog
                // cannot throw.
                foreach (var f in files) byName.TryAdd(f.FileName, f);
                snapshots[folderPath] = byName;
            }

            var snapshot = byName.GetValueOrDefault(c.FileName);
            // The disk is only checked when the catalog returned no snapshot for the file.
            switch (QueuedFileRule.Judge(snapshot, snapshot is null && File.Exists(Path.Combine(folderPath, c.FileName))))
            {
                case QueuedFileVerdict.Release:
                    await DeleteQueuedAsync(ctx, c);
                    continue;
                case QueuedFileVerdict.Gone:
                    await FailQueuedLocalFileAsync(ctx, c, settings);
                    continue;
            }

            // The walk stops at the first sendable file; the candidates after it stay queued for
            // the next pick.
            return new Pick(c.RecordId, c.SessionId, c.FolderId, folderPath, c.FileName, c.ConnectionId);
        }
        // Every candidate was removed, failed or skipped, so there is nothing to send this round.
        return null;
    }

    private async Task DeleteQueuedAsync(ValdazoDbContext ctx, Candidate c)
    {
        // The delete only matches a row that is still Queued, so a row claimed or changed
        // meanwhile is left alone; it is not cancelled, so a stop does not leave the walk half
        // done.
        if (await ctx.UploadRecords.Where(r => r.Id == c.RecordId && r.State == Queued).ExecuteDeleteAsync(CancellationToken.None) > 0)
            _runtime.NotifyFolderChanged(c.FolderPath);
    }

    /// <summary>A queued file that is no longer on disk is marked failed without connecting.</summary>
    private async Task FailQueuedLocalFileAsync(ValdazoDbContext ctx, Candidate c, EffectiveConnectionSettings settings)
    {
        var now = DateTime.UtcNow;
        // Matching only Queued rows means a file claimed elsewhere since the read is not failed
        // here.
        var updated = await ctx.UploadRecords.Where(r => r.Id == c.RecordId && r.State == Queued).ExecuteUpdateAsync(s => s
            .SetProperty(r => r.State, Failed)
            .SetProperty(r => r.LastError, FileNotFoundMessage)
            .SetProperty(r => r.FailedAt, now)
            .SetProperty(r => r.UpdatedAt, now), CancellationToken.None);
        if (updated == 0) return;

        _logger.LogWarning("Upload of {File} to {Connection} failed: file not found on disk", c.FileName, settings.DisplayName);
        _runtime.NotifyFolderChanged(c.FolderPath);
    }

    private async Task PauseMissingFolderAsync(ValdazoDbContext ctx, int sessionId, string folderPath)
    {
        // Only a Running session is paused, so a session already paused or stopped keeps its own
        // reason.
        var paused = await ctx.UploadSessions.Where(s => s.Id == sessionId && s.State == Data.Entities.UploadSessionState.Running)
            .ExecuteUpdateAsync(s => s
                .SetProperty(x => x.State, Data.Entities.UploadSessionState.Paused)
                .SetProperty(x => x.PauseReason, Data.Entities.UploadPauseReason.FolderNotFound), CancellationToken.None);
        if (paused == 0) return;

        _logger.LogWarning("Upload session for folder {Folder} paused: folder not found", UploadPaths.FolderName(folderPath));
        _runtime.NotifyFolderChanged(folderPath);
    }

    private async Task<FileEnd> ProcessAsync(Pick pick, EffectiveConnectionSettings settings, CancellationToken ct)
    {
        IDisposable? lease = null;
        try
        {
            // The lease limits how many uploads run at once across accounts; it is held from the
            // claim to the end of the transfer.
            lease = await _gate.AcquireAsync(ct);
            // A cancellation that arrives while waiting for the gate stops before the record is
            // claimed.
            ct.ThrowIfCancellationRequested();
            // Losing the claim means the file was taken or its session left Running; it is skipped
            // without counting as a failure.
            if (!await ClaimAsync(pick.RecordId)) return FileEnd.Next;

            try
            {
                // The folder path is read again by id because the folder may have been moved since
                // the pick.
                var (folderPath, snapshot, verdict) = await RecheckAsync(pick, ct);
                pick = pick with { FolderPath = folderPath };
                switch (verdict)
                {
                    case QueuedFileVerdict.Release:
                        //The file left the queue between the check and the claim.
                        var released = await DeleteClaimedAsync(pick);
                        // The lease is given back before the notification, so another upload can
                        // start right away.
                        lease.Dispose(); lease = null;
                        if (released) _runtime.NotifyFolderChanged(pick.FolderPath);
                        return FileEnd.Next;
                    case QueuedFileVerdict.Gone:
                        return FileEnd.After(await LocalFileGoneAsync(pick, settings));
                }

                //The metadata read before the transfer is what the record is stamped with.
                var sent = snapshot!;
                var localPath = Path.Combine(pick.FolderPath, pick.FileName);
                // The file may have gone between the recheck and here; a missing file never
                // reaches the connection.
                if (!File.Exists(localPath)) return FileEnd.After(await LocalFileGoneAsync(pick, settings));
                var remotePath = settings.RemotePathFor(pick.FileName);

                var retried = await RunWithRetryPolicyAsync("Upload", pick.FileName, settings,
                    transport => TransferAsync(transport, pick, localPath, remotePath, ct),
                    _ => !File.Exists(localPath),
                    () => BumpAttemptsAsync(pick.RecordId),
                    async delay => { lease?.Dispose(); lease = null; await _options.Delay(delay, ct); lease = await _gate.AcquireAsync(ct); }, ct);
                switch (retried.Kind)
                {
                    case RetryEndKind.LocalFailure:
                        return FileEnd.After(await LocalFileGoneAsync(pick, settings));
                    case RetryEndKind.StopAccount:
                        return FileEnd.After(await StopAccountAsync(pick, retried.Error, settings));
                    case RetryEndKind.GaveUp:
                        //An unexpected error does not count towards stopping the account.
                        if (retried.Error.Kind == UploadErrorKind.Unexpected)
                        {
                            // The file fails on its own and the error streak is left unchanged.
                            await MarkFailedAsync(pick, UnexpectedErrorMessage);
                            return FileEnd.Next;
                        }
                        return FileEnd.After(await FailAsync(pick, retried.Error, settings));
                    default:
                        var result = retried.Value!;
                        //A file the server took without confirming it gets its size checked next.
                        var unconfirmed = result.Outcome == UploadOutcome.SentWithoutConfirmation;
                        await MarkUploadedAsync(pick, result.SentLength, sent, unconfirmed);
                        // A success breaks any streak of the same error.
                        _streakSignature = null; _streakCount = 0;
                        _runtime.NotifyFolderChanged(pick.FolderPath);
                        return unconfirmed ? new FileEnd(false, new SentFile(pick, remotePath, result.SentLength)) : FileEnd.Next;
                }
            }
            catch (Exception ex) when (ct.IsCancellationRequested)
            {
                // On cancellation the claimed file goes back to Queued, so it is not left stuck in
                // Uploading.
                await RequeueClaimedAsync(pick, settings);
                if (ex is OperationCanceledException) throw;
                // A failure caused by the cancellation is rethrown as a cancellation, keeping the
                // original as the inner exception.
                throw new OperationCanceledException("The upload was cancelled.", ex, ct);
            }
            catch (Exception ex)
            {
                //Not a server answer, not a cancellation: the file goes back in the queue.
                //Type only, never the message - a message could carry much more.
                _logger.LogError("Upload worker for {Connection} failed on {File} ({ExceptionType})", settings.DisplayName, pick.FileName, ex.GetType().Name);
                await RequeueClaimedAsync(pick, settings);
                // Rethrowing ends RunAsync, which still disposes the transport.
                throw;
            }
        }
        finally
        {
            lease?.Dispose();
        }
    }

    /// <summary>Asks the server for the size of a file it took without confirmation; <c>true</c> when the account was stopped.</summary>
    private async Task<bool> CheckSizeAsync(SentFile file, EffectiveConnectionSettings settings, CancellationToken ct)
    {
        RetryEnd<long?> end;
        try
        {
            end = await RunWithRetryPolicyAsync("Size check", file.Pick.FileName, settings,
                transport => transport.GetRemoteSizeAsync(file.RemotePath, ct), _ => false, () => Task.CompletedTask,
                delay => _options.Delay(delay, ct), ct);
        }
        catch (Exception ex) when (ct.IsCancellationRequested && ex is not OperationCanceledException)
        {
            throw new OperationCanceledException("The size check was cancelled.", ex, ct);
        }
        switch (end.Kind)
        {
            case RetryEndKind.GaveUp:
                // When the size cannot be read the record stays unconfirmed and the worker goes
                // on.
                return false;
            case RetryEndKind.StopAccount:
                StopAccount(end.Error!, settings);
                return true;
        }

        if (end.Value is not { } remoteSize)
        {
            _logger.LogInformation("The server of {Connection} gives no size for {File}; it stays unconfirmed", settings.DisplayName, file.Pick.FileName);
            return false;
        }
        if (remoteSize == file.Size)
        {
            // The confirmation is written only while the record is still uploaded and unconfirmed,
            // so a record changed meanwhile is not touched.
            if (await UpdateUnconfirmedAsync(file.Pick, s => s.SetProperty(r => r.Unconfirmed, false)))
                _logger.LogInformation("{File} on {Connection} has the size that was sent; the upload is confirmed", file.Pick.FileName, settings.DisplayName);
            return false;
        }
        // Any other size fails the record, for example 900 bytes on the server against 1000 sent.
        await FailSizeMismatchAsync(file, remoteSize, settings);
        return false;
    }

    /// <summary>How a retryable call ended.</summary>
    private enum RetryEndKind { Completed, GaveUp, StopAccount, LocalFailure }

    private readonly record struct RetryEnd<T>(RetryEndKind Kind, T? Value, UploadError Error);

    private async Task<RetryEnd<T>> RunWithRetryPolicyAsync<T>(
        string operation, string fileName, EffectiveConnectionSettings settings,
        Func<IUploadTransport, Task<T>> run,
        Func<Exception, bool> isLocalFailure,
        Func<Task> afterServerFailure,
        Func<TimeSpan, Task> backOff,
        CancellationToken ct)
    {
        // The loop only ends by returning or throwing; UploadRetryPolicy decides how long a server
        // failure is retried.
        for (var attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var transport = await ConnectedTransportAsync(settings, ct);
                return new RetryEnd<T>(RetryEndKind.Completed, await run(transport), default!);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var error = ClassifyAndLog(ex, operation, fileName, settings);
                // Whether the failure is local is decided by the caller, here by checking whether
                // the local file is still on disk.
                var localFailure = isLocalFailure(ex);
                await DropConnectionAfterAsync(error);

                // A local failure wins over the error kind; neither it nor a permanent file error
                // counts as an attempt.
                if (localFailure || error.Kind == UploadErrorKind.PermanentFile)
                    return new RetryEnd<T>(localFailure ? RetryEndKind.LocalFailure : RetryEndKind.GaveUp, default!, error);

                // The attempt is counted before an account stop, so the file that stopped the
                // account still shows the attempt.
                await afterServerFailure();

                switch (UploadRetryPolicy.Decide(error, attempt, _options.Backoff.Count, _runtime.HasWorkingLogin(_accountKey, settings)))
                {
                    case RetryDecision.StopAccount:
                        return new RetryEnd<T>(RetryEndKind.StopAccount, default!, error);
                    case RetryDecision.GiveUp:
                        return new RetryEnd<T>(RetryEndKind.GaveUp, default!, error);
                }

                // One retry per entry of the list, each after its delay; with 1 s, 5 s and 30 s
                // there are three retries. A zero delay retries at once.
                var delay = _options.Backoff[Math.Min(attempt, _options.Backoff.Count - 1)];
                if (delay > TimeSpan.Zero) await backOff(delay);
            }
        }
    }

    /// <summary>The server holds a different number of bytes than were sent; the record fails.</summary>
    private async Task FailSizeMismatchAsync(SentFile file, long remote, EffectiveConnectionSettings settings)
    {
        // Invariant formatting keeps the byte counts free of culture separators in the stored
        // message.
        var reason = FormattableString.Invariant($"The server has {remote} of {file.Size} bytes");
        var now = DateTime.UtcNow;
        if (!await UpdateUnconfirmedAsync(file.Pick, s => s
            .SetProperty(r => r.State, Failed)
            .SetProperty(r => r.LastError, reason)
            .SetProperty(r => r.FailedAt, now))) return;
        _logger.LogWarning("Upload of {File} to {Connection} failed: the server has {RemoteSize} of {SentSize} bytes", file.Pick.FileName, settings.DisplayName, remote, file.Size);
    }

    /// <summary>Changes a record that is still uploaded and unconfirmed; <c>false</c> when it no longer is.</summary>
    private async Task<bool> UpdateUnconfirmedAsync(Pick pick, Action<UpdateSettersBuilder<Data.Entities.UploadRecord>> change)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var updated = await ctx.UploadRecords.Where(r => r.Id == pick.RecordId && r.State == Uploaded && r.Unconfirmed).ExecuteUpdateAsync(s =>
        {
            change(s);
            // UpdatedAt is set on every change made through this method, whatever the caller
            // passes.
            s.SetProperty(r => r.UpdatedAt, now);
        });
        if (updated == 0) return false;
        _runtime.NotifyFolderChanged(pick.FolderPath);
        return true;
    }

    /// <summary>The transport to use now, opening one if there is none or it is no longer connected.</summary>
    private async Task<IUploadTransport> ConnectedTransportAsync(EffectiveConnectionSettings settings, CancellationToken ct)
    {
        if (_transport is null || !_transport.IsConnected)
        {
            // A dropped connection is reopened on the existing transport; a new one is only
            // created after disposal.
            _transport ??= _transports.Create(settings);
            await _transport.ConnectAsync(ct);
            // Recorded only after a connect that did not throw.
            _runtime.RecordWorkingLogin(_accountKey, settings);
        }
        return _transport;
    }

    /// <summary>Classifies a failure, with the login and password kept out of its message, and logs it.</summary>
    private UploadError ClassifyAndLog(Exception ex, string operation, string fileName, EffectiveConnectionSettings settings)
    {
        var error = UploadErrorClassifier.Classify(ex, settings.Credentials.Login, settings.Credentials.Password);
        if (error.Kind == UploadErrorKind.Unexpected)
            _logger.LogError("{Operation} of {File} to {Connection} failed with an unexpected error ({ExceptionType}): {Message}", operation, fileName, settings.DisplayName, ex.GetType().Name, error.Message);
        else
            _logger.LogWarning("{Operation} of {File} to {Connection} failed ({ExceptionType}, {Kind} {ReplyCode}): {Message}", operation, fileName, settings.DisplayName, ex.GetType().Name, error.Kind, error.ReplyCode, error.Message);
        return error;
    }

    /// <summary>A failure about the file does not spend the connection, unlike one about where it is sent.</summary>
    private Task DropConnectionAfterAsync(UploadError error)
        => error.Kind == UploadErrorKind.PermanentFile ? Task.CompletedTask : DisposeTransportAsync();

    private async Task<(string FolderPath, MediaFileSnapshot? Snapshot, QueuedFileVerdict Verdict)> RecheckAsync(Pick pick, CancellationToken ct)
    {
        await using var ctx = await _db.CreateDbContextAsync(ct);
        // SingleAsync throws if the folder row is gone; that reaches the general catch in
        // ProcessAsync, which puts the file back in the queue.
        var folderPath = await ctx.UploadFolders.AsNoTracking().Where(f => f.Id == pick.FolderId).Select(f => f.Path).SingleAsync(ct);
        var files = await _catalog.GetSnapshotsAsync(folderPath, [pick.FileName], ct);
        var snapshot = files.FirstOrDefault(s => s.FileName == pick.FileName);
        return (folderPath, snapshot, QueuedFileRule.Judge(snapshot, snapshot is null && File.Exists(Path.Combine(folderPath, pick.FileName))));
    }

    /// <summary>Only a claimed file may be finished off; the row is left alone when the claim has moved.</summary>
    private async Task<bool> DeleteClaimedAsync(Pick pick)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        return await ctx.UploadRecords.Where(r => r.Id == pick.RecordId && r.State == Uploading).ExecuteDeleteAsync() > 0;
    }

    /// <summary>A missing file fails; a missing folder puts the file back in the queue and pauses its session.</summary>
    private async Task<bool> LocalFileGoneAsync(Pick pick, EffectiveConnectionSettings settings)
    {
        // The folder still being there means only the file is gone, so the file fails instead of
        // the session pausing.
        if (Directory.Exists(pick.FolderPath)) return await FailLocalFileAsync(pick, settings);

        await RequeueClaimedAsync(pick, settings);
        await using var ctx = await _db.CreateDbContextAsync();
        await PauseMissingFolderAsync(ctx, pick.SessionId, pick.FolderPath);
        return false;
    }

    private async Task RequeueClaimedAsync(Pick pick, EffectiveConnectionSettings settings)
    {
        try
        {
            await using var ctx = await _db.CreateDbContextAsync();
            var now = DateTime.UtcNow;
            // Only an Uploading row is put back, so a row already finished or moved is not reset.
            await ctx.UploadRecords.Where(r => r.Id == pick.RecordId && r.State == Uploading).ExecuteUpdateAsync(s => s
                .SetProperty(r => r.State, Queued)
                .SetProperty(r => r.UpdatedAt, now));
        }
        catch (Exception requeueFailure)
        {
            _logger.LogError("Could not put {File} for {Connection} back in the queue ({ExceptionType})", pick.FileName, settings.DisplayName, requeueFailure.GetType().Name);
        }
    }

    private async Task<UploadResult> TransferAsync(IUploadTransport transport, Pick pick, string localPath, string remotePath, CancellationToken ct)
    {
        // The total is the size on disk when the transfer starts, and every progress report
        // carries it.
        var total = new FileInfo(localPath).Length;
        var progress = new ThrottledProgress(_options.ProgressInterval, bytes =>
            _runtime.ReportProgress(new UploadProgress(_accountKey, pick.ConnectionId, pick.FolderPath, pick.FileName, bytes, total)));
        try
        {
            return await transport.UploadAsync(localPath, remotePath, progress, ct);
        }
        finally
        {
            progress.Close();
            // Progress is cleared however the transfer ended, so a failed attempt does not leave a
            // stale bar.
            _runtime.ClearProgress(_accountKey);
        }
    }

    /// <summary>Claims a Queued file of a running session for this worker; <c>false</c> when it has been claimed or cancelled since it was picked.</summary>
    private async Task<bool> ClaimAsync(int recordId)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        var now = DateTime.UtcNow;
        var updated = await ctx.UploadRecords
            .Where(r => r.Id == recordId && r.State == Queued
                && ctx.UploadSessions.Any(s => s.Id == r.SessionId && s.State == Data.Entities.UploadSessionState.Running))
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.State, Uploading)
                .SetProperty(r => r.UpdatedAt, now));
        return updated > 0;
    }

    private async Task UpdateRecordAsync(int recordId, Action<Data.Entities.UploadRecord> change)
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // Throws when the record has been deleted; no state is checked here, unlike the bulk
        // updates.
        var record = await ctx.UploadRecords.SingleAsync(r => r.Id == recordId);
        change(record);
        record.UpdatedAt = DateTime.UtcNow;
        await ctx.SaveChangesAsync();
    }

    private Task BumpAttemptsAsync(int recordId) => UpdateRecordAsync(recordId, r => r.Attempts++);

    /// <summary>Marks the record uploaded, with the size sent and the fingerprint of the metadata it was sent with.</summary>
    private Task MarkUploadedAsync(Pick pick, long sentLength, MediaFileSnapshot sent, bool unconfirmed)
        => UpdateRecordAsync(pick.RecordId, r =>
        {
            r.State = Uploaded;
            r.Unconfirmed = unconfirmed;
            r.UploadedAt = DateTime.UtcNow;
            r.UploadedFileSize = sentLength;
            r.MetadataFingerprint = MetadataFingerprint.Compute(sent.Title, sent.Description, sent.Keywords);
            // The successful attempt is counted too, so a first-try upload ends with at least one
            // attempt.
            r.Attempts++;
            r.LastError = null;
        });

    /// <summary>A file gone from disk fails on its own; it does not count towards stopping the account.</summary>
    private async Task<bool> FailLocalFileAsync(Pick pick, EffectiveConnectionSettings settings)
    {
        _logger.LogWarning("Upload of {File} to {Connection} failed: file not found on disk", pick.FileName, settings.DisplayName);
        await MarkFailedAsync(pick, FileNotFoundMessage);
        return false;
    }

    private async Task MarkFailedAsync(Pick pick, string reason)
    {
        await UpdateRecordAsync(pick.RecordId, r =>
        {
            r.State = Failed;
            r.LastError = reason;
            r.FailedAt = DateTime.UtcNow;
        });
        _runtime.NotifyFolderChanged(pick.FolderPath);
    }

    /// <summary>Stops the whole account once the exact same error has come back for too many different files.</summary>
    private async Task<bool> FailAsync(Pick pick, UploadError error, EffectiveConnectionSettings settings)
    {
        await MarkFailedAsync(pick, error.Message);

        var signature = (error.Kind, error.ReplyCode ?? error.Message);
        // The count only grows for consecutive files failing with the same signature; a different
        // error starts it again at one.
        _streakCount = _streakSignature == signature ? _streakCount + 1 : 1;
        _streakSignature = signature;
        // Below the limit the worker goes on with the next file.
        if (_streakCount < _options.SameErrorStopCount) return false;

        _logger.LogWarning("Stopping uploads to {Connection}: {Count} files in a row failed with the same error", settings.DisplayName, _streakCount);
        // The streak is not reset here; the stop itself ends this worker.
        _runtime.StopAccount(_accountKey, error, settings);
        return true;
    }

    private async Task<bool> StopAccountAsync(Pick pick, UploadError error, EffectiveConnectionSettings settings)
    {
        //Back in the queue, not failed: the credentials fix is what gets re-enabled, the file itself did nothing wrong.
        await UpdateRecordAsync(pick.RecordId, r => r.State = Queued);
        StopAccount(error, settings);
        _runtime.NotifyFolderChanged(pick.FolderPath);
        return true;
    }

    private void StopAccount(UploadError error, EffectiveConnectionSettings settings)
    {
        _logger.LogWarning("Stopping uploads to {Connection}: {Kind}", settings.DisplayName, error.Kind);
        _runtime.StopAccount(_accountKey, error, settings);
    }

    private async Task DisposeTransportAsync()
    {
        var transport = _transport;
        // The field is cleared before disposing, so a throwing dispose cannot leave a disposed
        // transport in use.
        _transport = null;
        if (transport is null) return;
        try { await transport.DisposeAsync(); }
        catch (Exception ex) { _logger.LogDebug("Disposing the transport of {Connection} failed ({ExceptionType})", _settings?.DisplayName, ex.GetType().Name); }
    }
}
