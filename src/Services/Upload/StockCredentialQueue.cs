using Valdazo.Models;
using Microsoft.Extensions.Logging;

namespace Valdazo.Services.Upload;

/// <summary>A stock connection's credentials moved between two states.</summary>
public sealed record CredentialStateChange(Guid ConnectionId, CredentialSaveState Before, CredentialSaveState After);

/// <summary>
/// Reads a stock connection's credentials and saves or removes them without ever letting two
/// writes touch both the credential store and the settings file at once. There is no mutex: each
/// connection keeps a small queue of its own, and every write runs once the step before it has
/// finished, so checking one connection never waits behind saves, removal or checks for another.
/// </summary>
public sealed class StockCredentialQueue
{
    /// <summary>
    /// Ended is read and written only under the queue lock; it turns true once the step's body has
    /// finished, whatever its outcome.
    /// </summary>
    private abstract class Step
    {
        public bool Ended;
        public abstract Task Task { get; }
    }

    private abstract class Step<T> : Step
    {
        public Task<T> Run = null!;
        public override Task Task => Run;
    }

    private sealed class SaveStep(StockCredentials? pair) : Step<CredentialSaveOutcome>
    {
        public StockCredentials? Pair { get; } = pair;
    }

    private sealed class RemovalStep : Step<StockConnection?>;

    public StockCredentialQueue(
        StockConnectionStore store, IStockCredentialStore credentials, ILogger<StockCredentialQueue> logger)
    {
        _store = store;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// Raised when a queued step has moved the connection's save state.
    /// </summary>
    public event EventHandler<CredentialStateChange>? CredentialStateChanged;

    private sealed class ConnectionRecord
    {
        public Step? Last;
        /// <summary>
        /// The pair the credential store last refused; while set, the connection's save state is
        /// Refused and editing shows this pair.
        /// </summary>
        public StockCredentials? Refused;
    }

    private readonly object _lock = new();
    // One record per connection that has had a step queued.
    private readonly Dictionary<Guid, ConnectionRecord> _records = [];

    private StockConnectionStore _store;
    private IStockCredentialStore _credentials;
    private ILogger<StockCredentialQueue> _logger;

    /// <summary>
    /// Saves the connection's login and password, skipping a pair the provider holds already.
    /// Concurrent calls for the same pair share one save.
    /// </summary>
    public Task<CredentialSaveOutcome> SaveCredentialsAsync(Guid id, string? login, string? password)
    {
        var pair = StockCredentials.FromInput(login, password);
        lock (_lock)
        {
            var record = RecordOf(id);
            // A save for the same pair that is still last in the queue and not ended is reused; a
            // different pair, or any step queued after it, gets a new save.
            if (record.Last is SaveStep { Ended: false } running && running.Pair == pair)
                return running.Run;
            return Append(id, record, new SaveStep(pair), () => SaveCoreAsync(id, record, pair));
        }
    }

    /// <summary>
    /// Removes the stored identifiers of a stock connection, then the connection itself. The
    /// removal is queued behind the connection's earlier steps.
    /// </summary>
    public Task RemoveAsync(Guid id, CancellationToken ct = default)
    {
        lock (_lock)
        {
            var record = RecordOf(id);
            return Append(id, record, new RemovalStep(), () => RemoveCoreAsync(id, record, ct));
        }
    }

    /// <summary>
    /// The stored identifiers, read once every earlier step for the connection has finished.
    /// </summary>
    public async Task<StockCredentials?> GetStoredCredentialsAsync(Guid id, CancellationToken ct = default)
    {
        // Waiting first makes the read see every save or removal queued before the call.
        await WaitForQueueAsync(id, ct).ConfigureAwait(false);
        return await ReadStoredAsync(id, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The identifiers to put in this connection's fields. Unlike
    /// <see cref="GetStoredCredentialsAsync"/>, a pair the credential store refused wins over
    /// the stored one, so the dialog shows what was typed.
    /// </summary>
    public async Task<StockCredentials?> GetCredentialsForEditingAsync(Guid id, CancellationToken ct = default)
    {
        await WaitForQueueAsync(id, ct).ConfigureAwait(false);
        lock (_lock)
        {
            if (_records.GetValueOrDefault(id)?.Refused is { } refused)
                return refused;
        }
        return await ReadStoredAsync(id, ct).ConfigureAwait(false);
    }

    public CredentialSaveState GetSaveState(Guid id)
    {
        lock (_lock)
            return StateOf(_records.GetValueOrDefault(id));
    }

    /// <summary>
    /// Completes once the queued steps of every connection have ended, successfully or not,
    /// including steps queued while it waits.
    /// </summary>
    public async Task FlushAsync()
    {
        // Loops because steps can be queued while it waits; it returns only when a pass finds
        // nothing pending.
        while (true)
        {
            Task[] pending;
            lock (_lock)
                pending = _records.Values.Select(r => r.Last?.Task).OfType<Task>().Where(t => !t.IsCompleted).ToArray();
            if (pending.Length == 0) return;
            // Faults and cancellations are suppressed: flushing waits for steps to end, not for
            // them to succeed.
            await Task.WhenAll(pending).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    /// <summary>
    /// Queues one step behind the connection's last one and returns the step's own task. The
    /// step reaches <see cref="IStockCredentialStore"/> and the settings store only when its
    /// predecessor has ended, and its exceptions stay in its own task rather than being raised
    /// for a later step of the same connection.
    /// </summary>
    private Task<T> Append<T>(Guid id, ConnectionRecord record, Step<T> step, Func<Task<T>> body)
    {
        // The chain is built inside the caller's lock, so steps for one connection start in the
        // order they were queued.
        var previous = record.Last?.Task ?? Task.CompletedTask;
        step.Run = Task.Run<T>(async () =>
        {
            // A faulted predecessor does not stop this step; its exception stays in that step's
            // own task.
            await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            CredentialSaveState before;
            lock (_lock)
                before = StateOf(record);
            try
            {
                return await body().ConfigureAwait(false);
            }
            finally
            {
                CredentialSaveState after;
                lock (_lock)
                {
                    // Ended and the after state are set together under the lock, so a concurrent
                    // save never reuses a step whose state is already final.
                    step.Ended = true;
                    after = StateOf(record);
                }

                // Raised outside the lock so handlers cannot block the queue or deadlock on it.
                if (before != after)
                    IsolatedEvent.Raise(CredentialStateChanged, this, new CredentialStateChange(id, before, after), _logger, nameof(CredentialStateChanged));
            }
        });
        // The caller waits on the step's own task, so the exception is observed there.
        record.Last = step;
        return step.Run;
    }

    private static CredentialSaveState StateOf(ConnectionRecord? record)
        => record?.Refused is not null
            ? CredentialSaveState.Refused
            : CredentialSaveState.Stored;

    private ConnectionRecord RecordOf(Guid id)
    {
        if (!_records.TryGetValue(id, out var record))
        {
            record = new ConnectionRecord();
            _records[id] = record;
        }
        return record;
    }

    /// <summary>
    /// Waits for the connection's queue and returns even if the write it awaited faults or is
    /// cancelled; the caller only needs the credentials as they are once earlier writes are done.
    /// </summary>
    private async Task WaitForQueueAsync(Guid id, CancellationToken ct)
    {
        Task pending;
        lock (_lock)
            pending = _records.GetValueOrDefault(id)?.Last?.Task ?? Task.CompletedTask;
        try
        {
            await pending.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception) { ct.ThrowIfCancellationRequested(); }
    }

    private async Task<StockCredentials?> ReadStoredAsync(Guid id, CancellationToken ct)
    {
        var connection = _store.Current.Connections.FirstOrDefault(c => c.Id == id);
        // A connection flagged without credentials returns null without asking the credential
        // store.
        if (connection is not { HasCredentials: true }) return null;
        return await _credentials.GetAsync(id, ct).ConfigureAwait(false);
    }

    private async Task<CredentialSaveOutcome> SaveCoreAsync(Guid id, ConnectionRecord record, StockCredentials typed)
    {
        var blank = !typed.HasLogin;

        // A removal queued before this step leaves no connection to save for.
        var connection = _store.Current.Connections.FirstOrDefault(c => c.Id == id);
        if (connection is null) return CredentialSaveOutcome.ConnectionGone;

        // Nothing stored, nothing to forget: no point asking a provider whether anything needs
        // removing.
        if (blank && !connection.HasCredentials)
        {
            lock (_lock)
                record.Refused = null;
            return CredentialSaveOutcome.Unchanged;
        }

        bool unchanged;
        try
        {
            var stored = await _credentials.GetAsync(id).ConfigureAwait(false);
            // A blank login counts as unchanged when nothing is stored; otherwise the typed pair
            // must equal the stored one.
            unchanged = blank ? stored is null : stored == typed;
            if (!unchanged)
            {
                if (blank)
                    await _credentials.RemoveAsync(id).ConfigureAwait(false);
                else
                    await _credentials.SetAsync(id, typed).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // The connection does not become usable, but the dialog shows the typed pair again
            // and the connection can still be saved or deleted.
            _logger.LogWarning(
                "The credential store refused a stock login ({ExceptionType}).", ex.GetType().Name);
            // Recording the refused pair flips the save state to Refused, which the step's wrapper
            // reports as a state change.
            lock (_lock)
                record.Refused = typed;
            return CredentialSaveOutcome.Refused;
        }
        lock (_lock) record.Refused = null;

        // Called only after a write or removal actually succeeded.
        if (!unchanged) _store.NoteCredentialsChanged(id);
        var fresh = StockConnectionWrites.Find(_store.Current, id);
        // A blank login means the stored pair was removed, so the flag becomes false.
        var hasCredentials = !blank;
        // The flag is rewritten even for an unchanged pair, so a flag that disagrees with the
        // credential store is corrected.
        if (unchanged && fresh.HasCredentials != hasCredentials)
            _logger.LogInformation("Corrected a stale HasCredentials flag on connection {Id}.", id);
        _store.UpdateConnection(id, c => c with { HasCredentials = hasCredentials });
        return unchanged ? CredentialSaveOutcome.Unchanged : CredentialSaveOutcome.Saved;
    }

    /// <summary>
    /// Clears the connection from the provider first, then removes it from the settings: if the
    /// identifiers cannot be removed, the connection stays visible instead of silently leaving
    /// them behind.
    /// </summary>
    private async Task<StockConnection> RemoveCoreAsync(Guid id, ConnectionRecord record, CancellationToken ct)
    {
        var connection = StockConnectionWrites.Find(_store.Current, id);
        // A failure here throws before the settings change, so the connection stays listed and its
        // record keeps its refused pair.
        await _credentials.RemoveAsync(id, ct).ConfigureAwait(false);
        lock (_lock) record.Refused = null;
        // Removing by filter does not fail if the connection already went away after the lookup
        // above.
        _store.Update(s => s with { Connections = s.Connections.Where(c => c.Id != id).ToList() });
        return connection;
    }
}
