namespace Valdazo.Services.Upload;

// Run-soon coalescing of an async refresh action, with a trailing delay so
// bursts collapse into a single run. Request() with nothing pending schedules
// one run after the trailing delay; Request() during an in-flight run marks it
// dirty so exactly one follow-up run fires when the current one completes,
// even if more requests arrive meanwhile; immediate: true during the trailing
// delay cuts the wait short. Failures are handed to the caller's callback and
// never kill the loop; at most one run is in flight at any time.
public sealed class CoalescingRefresher : IDisposable
{
    private enum RunState { Idle, Scheduled, Running }

    private readonly object _lock = new();
    private readonly Func<CancellationToken, Task> _refresh;
    private readonly TimeSpan _trailingDelay;
    private readonly Action<Exception> _onError;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    private CancellationTokenSource _cts = new();
    private RunState _state;
    private bool _dirty;
    private bool _immediate;
    private CancellationTokenSource? _delayCts;
    private bool _disposed;
    private int _generation;
    private TaskCompletionSource? _idle;

    // delay is injectable; it defaults to Task.Delay.
    public CoalescingRefresher(Func<CancellationToken, Task> refresh, TimeSpan trailingDelay,
        Action<Exception> onError, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _refresh = refresh;
        _trailingDelay = trailingDelay;
        _onError = onError;
        _delay = delay ?? Task.Delay;
    }

    public void Request(bool immediate = false)
    {
        bool startRunner = false;
        int generation = 0;
        CancellationToken token = default;
        CancellationTokenSource? cut = null;

        lock (_lock)
        {
            if (_disposed) return;
            switch (_state)
            {
                case RunState.Scheduled:
                    if (!immediate) return;
                    _immediate = true;
                    cut = _delayCts; // cut the trailing delay short
                    break;
                case RunState.Running:
                    _dirty = true;
                    _immediate |= immediate;
                    return;
                default: // Idle
                    _state = RunState.Scheduled;
                    _immediate = immediate;
                    // One TCS spans the whole activity, including dirty follow-ups, and is created
                    // only on the transition out of Idle.
                    _idle ??= new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    generation = _generation;
                    token = _cts.Token;
                    startRunner = true;
                    break;
            }
        }

        if (startRunner)
            _ = Task.Run(() => RunLoopAsync(generation, token));
        else if (cut is not null)
            CutDelay(cut);
    }

    // Abandons the pending run and cancels the one in flight. WhenIdleAsync waiters wake.
    public void Reset()
    {
        CancellationTokenSource old;
        TaskCompletionSource? idle;
        lock (_lock)
        {
            if (_disposed) return;
            (old, idle) = StartNewGeneration();
        }
        Finish(old, idle);
    }

    // Completes when no run is scheduled or in flight — dirty re-runs count
    // as part of the same activity; Reset() completes it too.
    public Task WhenIdleAsync()
    {
        lock (_lock)
            return _idle?.Task ?? Task.CompletedTask;
    }

    public void Dispose()
    {
        CancellationTokenSource old;
        TaskCompletionSource? idle;
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
            (old, idle) = StartNewGeneration();
        }
        Finish(old, idle);
    }

    private (CancellationTokenSource Old, TaskCompletionSource? Idle) StartNewGeneration()
    {
        var old = _cts;
        var idle = _idle;
        // Bumping the generation makes any runner still awaiting a delay or refresh exit at its
        // next generation check instead of touching new state.
        _generation++; // stale runners must never revive the refresher
        _cts = new CancellationTokenSource();
        _state = RunState.Idle;
        _dirty = false;
        _immediate = false;
        _delayCts = null;
        _idle = null; // waiters are released through the returned (old) TCS
        return (old, idle);
    }

    private static void CutDelay(CancellationTokenSource cut)
    {
        try { cut.Cancel(); }
        catch (ObjectDisposedException) { }
        catch (AggregateException) { }
    }

    private static void Finish(CancellationTokenSource old, TaskCompletionSource? idle)
    {
        // Cancel can throw an AggregateException from registered callbacks; it is swallowed so
        // that the idle waiters still get released.
        try { old.Cancel(); } // aborts the refresh in flight
        catch (AggregateException) { }
        idle?.TrySetResult();
    }

    private async Task RunLoopAsync(int generation, CancellationToken token)
    {
        while (true)
        {
            try
            {
                await WaitTrailingDelayAsync(generation, token).ConfigureAwait(false);
                lock (_lock)
                {
                    // A Reset during the delay leaves this runner stale; it must not mark a new
                    // generation as Running.
                    if (generation != _generation) return;
                    _state = RunState.Running;
                    // Requests that arrived during the delay are covered by this run, so the flags
                    // are cleared just before it starts.
                    _dirty = false;
                    _immediate = false;
                }
                // The refresh runs on the thread pool, never on the caller's thread.
                await Task.Run(() => _refresh(token)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return; // disposed or reset — goes quiet
            }
            catch (Exception ex)
            {
                ReportError(ex);
            }

            TaskCompletionSource? idle;
            lock (_lock)
            {
                if (generation != _generation) return;
                if (_dirty)
                {
                    _dirty = false;
                    _state = RunState.Scheduled;
                    // The trailing delay is skipped if an immediate request arrived while running.
                    continue; // one follow-up run, after the trailing delay
                }
                _state = RunState.Idle;
                idle = _idle;
                _idle = null;
            }
            idle?.TrySetResult();
            return;
        }
    }

    private async Task WaitTrailingDelayAsync(int generation, CancellationToken token)
    {
        CancellationTokenSource delayCts;
        lock (_lock)
        {
            // Already-set immediate skips the delay entirely, without creating a delay source.
            if (generation != _generation || _immediate) return;
            delayCts = CancellationTokenSource.CreateLinkedTokenSource(token);
            _delayCts = delayCts;
        }
        try
        {
            await _delay(_trailingDelay, delayCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (delayCts.IsCancellationRequested
                                                 && !token.IsCancellationRequested)
        {
            // Cut by an immediate request — straight to the refresh.
        }
        finally
        {
            lock (_lock)
            {
                // The field is cleared only if it still points at this delay, so a newer delay
                // source is never dropped.
                if (ReferenceEquals(_delayCts, delayCts)) _delayCts = null;
            }
            delayCts.Dispose();
        }
    }

    private void ReportError(Exception ex)
    {
        // Exceptions from the callback are swallowed so that the loop keeps its state transitions.
        try { _onError(ex); }
        catch { }
    }
}
