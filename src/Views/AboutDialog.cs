/*
 * Shows the About window modally over the main window when one exists, otherwise as a plain
 * window, and does nothing outside the desktop lifetime.
 */
using Avalonia.Controls.ApplicationLifetimes;

namespace Valdazo.Views;

internal sealed class AboutDialog : Services.IAboutDialog
{
    public void Show()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            return;

        var window = new AboutWindow();
        if (desktop.MainWindow is { } owner)
            window.ShowDialog(owner);
        else
            window.Show();
    }
}
