using System;

namespace Valdazo.Services;

/// <summary>Plain in-process change sink: producers call Notify, consumers handle Changed.</summary>
public sealed class RunStatusBroadcaster : IRunStatusBroadcaster
{
    public event EventHandler<RunStatusChange>? Changed;

    /// <summary>
    /// Handlers run synchronously on the caller's thread; an exception from one reaches the Notify
    /// caller.
    /// </summary>
    public void Notify(RunStatusChange change) => Changed?.Invoke(this, change);
}
