namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Normalised queue-folder status, deciding which ring the History popup draws.
/// </summary>
public enum RecentFolderStatusKind
{
    /// <summary>
    /// None is the default, so the History popup draws no ring.
    /// </summary>
    None,
    Active,
    Completed,
    Failed,
    Cancelled,
}
