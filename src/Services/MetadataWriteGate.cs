namespace Valdazo.Services;

/// <summary>
/// Lets one metadata writer in at a time: the result apply and a user's edit each hold it across
/// their catalog and file writes, so the two never write a file's metadata at once.
/// </summary>
public sealed class MetadataWriteGate
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    /// <summary>
    /// Completes once the gate is free; disposing the result lets the next writer in.
    /// </summary>
    public async Task<IDisposable> EnterAsync(CancellationToken ct = default)
    {
        await _semaphore.WaitAsync(ct);
        return new Exit(_semaphore);
    }

    private sealed class Exit(SemaphoreSlim semaphore) : IDisposable
    {
        public void Dispose() => semaphore.Release();
    }
}
