namespace Valdazo.Services;

// Coalescing one-shot wakeup for the polling worker. RequestTick() sets the signal;
// WaitAsync resolves true when the signal is consumed, or false on the timeout fallback.
// The SemaphoreSlim(0, 1) capacity makes two rapid RequestTick() calls while the worker
// is busy collapse to ONE release; a bare SemaphoreSlim(0) would allow unbounded releases.
public sealed class WorkflowTickSignal
{
    /// <summary>
    /// Initial count 0 means WaitAsync blocks until the first RequestTick or the timeout.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    public void RequestTick()
    {
        try
        {
            _signal.Release(); // coalesces: max 1 without a consuming WaitAsync
        }
        catch (SemaphoreFullException)
        {
            // Already signalled and not yet consumed — swallowing is the coalesce, not an error.
        }
    }

    // true  = signalled (woken by RequestTick)
    // false = timeout
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        => _signal.WaitAsync(timeout, ct);
}
