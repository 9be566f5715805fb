namespace Valdazo.Services;

/// <summary>
/// Carries run status changes to parts of the app that do not watch the run themselves.
/// </summary>
public interface IRunStatusBroadcaster
{
    /// <summary>
    /// For listeners that do not follow the run themselves.
    /// </summary>
    event EventHandler<RunStatusChange>? Changed;
    void Notify(RunStatusChange change);
}
