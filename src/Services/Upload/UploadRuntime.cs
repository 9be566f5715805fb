/*
 * Holds the shared in-memory upload state: per-account progress, per-account stops with the
 * connection settings in force when each stop was set, and logins known to work. Every change
 * notification goes through Raise, which calls each handler on its own and logs rather than
 * rethrows a handler's exception, so one failing subscriber neither blocks the others nor reaches
 * the caller. A single-permit semaphore lets Wake cut short the transfer loop's idle wait, and
 * wakes that arrive while one is already pending collapse into one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Valdazo.Services.Upload;

public sealed record UploadProgress(
    string AccountKey,
    Guid ConnectionId,
    string FolderPath,
    string FileName,
    long BytesSent,
    long TotalBytes);

public readonly record struct UploadSlotKey(Guid ConnectionId, string FileName);

/// <summary>
/// The app's live upload state, in memory. Each event names the account it concerns,
/// because one transfer now partitions down to a job per destination account.
/// </summary>
public sealed class UploadRuntime
{
    private readonly ILogger<UploadRuntime> _logger;

    public UploadRuntime(ILogger<UploadRuntime> logger)
    {
        _logger = logger;
    }

    /// <summary>For design-time and tests. Runtime wiring must go through the DI constructor.</summary>
    internal UploadRuntime()
        : this(NullLogger<UploadRuntime>.Instance)
    {
    }

    /// <summary>
    /// Keyed by account key, so each report replaces that account's previous one and only the
    /// latest report per account is kept.
    /// </summary>
    readonly ConcurrentDictionary<string, UploadProgress> _progress =
        new(StringComparer.Ordinal);

    public event EventHandler<string>? FolderChanged;

    public void NotifyFolderChanged(string folderPath) => Raise(FolderChanged, folderPath, nameof(FolderChanged));

    public event EventHandler<UploadProgress>? Progress;

    public event EventHandler<string>? TransferEnded;

    public event EventHandler? AccountStopsChanged;

    public IReadOnlyDictionary<string, UploadProgress> ActiveTransfers => _progress;

    public void ReportProgress(UploadProgress progress)
    {
        _progress[progress.AccountKey] = progress;
        Raise(Progress, progress, nameof(Progress));
    }

    public void ClearProgress(string accountKey)
    {
        // TransferEnded fires only when an entry was actually removed, so clearing an account
        // twice raises it once.
        if (_progress.TryRemove(accountKey, out _))
            Raise(TransferEnded, accountKey, nameof(TransferEnded));
    }

    readonly ConcurrentDictionary<string, UploadError> _stops =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Kept in step with _stops under _stopsLock; _stops itself is concurrent because AccountStops
    /// hands it to readers who take no lock.
    /// </summary>
    readonly Dictionary<string, EffectiveConnectionSettings> _stopSettings =
        new(StringComparer.Ordinal);

    readonly object _stopsLock = new();

    public IReadOnlyDictionary<string, UploadError> AccountStops => _stops;

    public void StopAccount(string accountKey, UploadError error, EffectiveConnectionSettings settings)
    {
        lock (_stopsLock)
        {
            _stops[accountKey] = error;
            _stopSettings[accountKey] = settings;
        }

        // Raised after the lock is released so handlers never run while holding it; replacing an
        // existing stop still raises the event.
        Raise(AccountStopsChanged, EventArgs.Empty, nameof(AccountStopsChanged));
    }

    public bool ClearAccountStop(string accountKey)
    {
        lock (_stopsLock)
        {
            if (!_stops.TryRemove(accountKey, out _))
                return false;
            _stopSettings.Remove(accountKey);
        }

        Raise(AccountStopsChanged, EventArgs.Empty, nameof(AccountStopsChanged));
        return true;
    }

    /// <summary>
    /// Clears stops whose account is missing from destinations (Removed) or whose current settings
    /// no longer ConnectsLike those saved at stop time (Lifted). With stops on A and B, and
    /// destinations holding only A with changed settings, the result is Lifted [A], Removed [B],
    /// both are cleared and one event fires.
    /// </summary>
    public (IReadOnlyList<string> Lifted, IReadOnlyList<string> Removed) LiftChangedAccountStops(
        IReadOnlyList<EffectiveConnectionSettings> destinations)
    {
        var lifted = new List<string>();
        var removed = new List<string>();

        lock (_stopsLock)
        {
            if (_stopSettings.Count == 0)
                return (lifted, removed);

            var current = new Dictionary<string, EffectiveConnectionSettings>(StringComparer.Ordinal);
            foreach (var destination in destinations)
                current.TryAdd(destination.AccountKey, destination);

            foreach (var (accountKey, stopped) in _stopSettings)
            {
                if (!current.TryGetValue(accountKey, out var now))
                    removed.Add(accountKey);
                else if (!now.ConnectsLike(stopped))
                    lifted.Add(accountKey);
            }

            foreach (var key in lifted.Concat(removed))
            {
                _stops.TryRemove(key, out _);
                _stopSettings.Remove(key);
            }
        }

        // No event when nothing changed, so unrelated settings reloads do not disturb subscribers.
        if (lifted.Count > 0 || removed.Count > 0)
            Raise(AccountStopsChanged, EventArgs.Empty, nameof(AccountStopsChanged));
        return (lifted, removed);
    }

    readonly ConcurrentDictionary<string, EffectiveConnectionSettings> _workingLogins =
        new(StringComparer.Ordinal);

    public void RecordWorkingLogin(string accountKey, EffectiveConnectionSettings settings) =>
        _workingLogins[accountKey] = settings;

    /// <summary>
    /// A recorded login counts only if its settings still ConnectsLike the current ones, so editing
    /// an account's connection invalidates it.
    /// </summary>
    public bool HasWorkingLogin(string accountKey, EffectiveConnectionSettings settings) =>
        _workingLogins.TryGetValue(accountKey, out var known) && known.ConnectsLike(settings);

    public void ForgetRemovedAccounts(IReadOnlyList<EffectiveConnectionSettings> destinations)
    {
        var keep = destinations.Select(d => d.AccountKey).ToHashSet(StringComparer.Ordinal);
        // ConcurrentDictionary.Keys returns a snapshot, so removing entries inside this loop is
        // allowed.
        foreach (var accountKey in _workingLogins.Keys)
            if (!keep.Contains(accountKey))
                _workingLogins.TryRemove(accountKey, out _);
    }

    void Raise<TArgs>(EventHandler<TArgs>? handlers, TArgs args, string eventName)
    {
        if (handlers is null) return;
        // Each delegate is invoked separately so an exception from one is logged and the remaining
        // handlers still run.
        foreach (EventHandler<TArgs> d in handlers.GetInvocationList())
        {
            try { d(this, args); }
            catch (Exception ex) { LogHandlerFailure(eventName, ex); }
        }
    }

    void Raise(EventHandler? handlers, EventArgs args, string eventName)
    {
        if (handlers is null) return;
        foreach (EventHandler d in handlers.GetInvocationList())
        {
            try { d(this, args); }
            catch (Exception ex) { LogHandlerFailure(eventName, ex); }
        }
    }

    /// <summary>
    /// Logs only the exception type name, not its message or stack.
    /// </summary>
    void LogHandlerFailure(string eventName, Exception ex) =>
        _logger.LogWarning("An upload {Event} handler failed ({ExceptionType})", eventName, ex.GetType().Name);

    /// <summary>
    /// What the transfer loop waits on at rest instead of sleeping out its tick. Shared rather than
    /// per call: Wake arrives from other threads, so the parked wait and the release cannot live in
    /// two objects, and Wake must join the loop's own Task.WaitAny rather than strand it.
    /// </summary>
    readonly SemaphoreSlim _wake = new(0, 1);

    public void Wake()
    {
        // The semaphore's maximum is 1, so Release on an already pending wake throws
        // SemaphoreFullException; swallowing it folds repeated wakes into one.
        try { _wake.Release(); }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Yields true when woken, or false when the timeout passes first; a cancelled ct ends the wait
    /// with OperationCanceledException.
    /// </summary>
    public Task<bool> WaitForWakeAsync(TimeSpan timeout, CancellationToken ct) =>
        _wake.WaitAsync(timeout, ct);

    /// <summary>
    /// Only 0 or 1, given the semaphore's limit.
    /// </summary>
    internal int PendingWakeCount => _wake.CurrentCount;
}
