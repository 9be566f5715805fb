namespace Valdazo.ViewModels.NewBadges;

/// <summary>
/// The three pages for this feature. The shell maps its own page state to one of these.
/// </summary>
public enum ShellPage
{
    Queue,
    Uploads,
    /// <summary>
    /// Any shell page that is neither Queue nor Uploads maps to Other.
    /// </summary>
    Other,
}
