namespace Valdazo.Services;

/// <summary>
/// Switches the application's language at run time.
/// </summary>
public interface ILanguageSwitcher
{
    /// <summary>
    /// Takes a language code and switches the UI language while the app runs.
    /// </summary>
    void SetLanguage(string code);
}
