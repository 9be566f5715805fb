namespace Valdazo.Services;

/// <summary>
/// Opens the About window.
/// </summary>
public interface IAboutDialog
{
    /// <summary>
    /// Opens the window; this call returns nothing to wait on.
    /// </summary>
    void Show();
}
