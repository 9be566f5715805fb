namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Which half of the queue-page scan is currently running. Declared as its own type so
/// "Scanning" can never be mistaken for an upload-page state.
/// </summary>
public enum QueueScanPhase
{
    /// <summary>
    /// None is the default value, meaning neither half of the scan is running.
    /// </summary>
    None,

    /// <summary>Walking the folder tree on disk.</summary>
    Scanning,

    /// <summary>Reading existing rows for a previous pass over the same tree.</summary>
    Loading,
}
