namespace Valdazo.Services;

/// <summary>Hands a URL or local path to the OS's default handler (browser, file explorer, …).</summary>
public interface IExternalLauncher
{
    /// <summary>
    /// Takes either a URL or a local path, as a string.
    /// </summary>
    void Open(string target);
}
