namespace Valdazo.Services;

public enum CheckOutcome
{
    /// <summary>
    /// The result of one update check, as opposed to UpdateStatus, which tracks the ongoing state.
    /// </summary>
    UpToDate,
    ReadyToApply,
    Failed,
    /// <summary>
    /// Not an install at all, so there is nothing to check, download or apply.
    /// </summary>
    NotInstalled,
    /// <summary>The user left the check. A decision, not a failure.</summary>
    Cancelled,
}
