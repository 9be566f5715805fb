namespace Valdazo.Services.Upload;

/// <summary>
/// Tunables for <see cref="UploadOrchestrator"/>. Defaults are the production values.
/// Only the tests override them, and only to make the backoff and the idle wake
/// infinitely fast — no timing exists in the engine beyond these intervals, so the
/// production loop contains nothing driven only under test.
/// </summary>
public sealed record UploadEngineOptions
{
    /// <summary>Geometric backoff after transient network failures.</summary>
    public IReadOnlyList<TimeSpan> Backoff { get; init; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)];

    /// <summary>Re-evaluation interval while the engine has nothing to pick.</summary>
    public TimeSpan IdleInterval { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Coalescing window for directory-change notifications.</summary>
    public TimeSpan WakeDebounce { get; init; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Progress-store update cadence and transferred-bytes refresh cadence.</summary>
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>Stop() blocks until the engine is idle, at most this long.</summary>
    public TimeSpan StopTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>Consecutive failures with the same error that stop the sweep.</summary>
    public int SameErrorStopCount { get; init; } = 3;

    /// <summary>Files enqueued per pick query; sized so a disabled toggle takes effect
    /// for the next file within roughly this many completions.</summary>
    public int PickBatchSize { get; init; } = 32;

    /// <summary>Stoppable delay; tests replace it to make backoff and the idle wait
    /// instantaneous without altering any of the paths they drive.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
}
