/*
 * Restores saved settings, window size and language into the desktop shell at startup, builds the
 * main window and tray icon, and writes everything back when the desktop lifetime exits. Startup
 * runs only under the classic desktop lifetime and needs App.Services to be set beforehand. The
 * hosted services start once the window opens, using the Host that Program hands over. On exit,
 * settings, state and folder configuration are saved first. The app then waits briefly for pending
 * stock connection and badge writes.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Valdazo.Services;
using Valdazo.Services.Auth;
using Valdazo.Services.NewBadges;
using Valdazo.Services.Upload;
using Valdazo.ViewModels;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Valdazo;

public class App : Application
{
    public static IServiceProvider? Services { get; internal set; }
    internal static IHost? Host { get; set; }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var logger = Services!.GetRequiredService<ILogger<App>>();
            var persistence = Services!.GetRequiredService<PersistenceService>();
            var settings = persistence.LoadSettings();
            var state = persistence.LoadState();
            // With no saved window record a fresh instance is used, so later reads need no null
            // checks.
            var win = state.Window ?? new Models.PersistedWindow();

            // The language falls back to "en" when no UI section or language was saved.
            LocalizationService.Instance.SetLanguage(settings.Ui?.Language ?? "en");

            var rootVm = Services!.GetRequiredService<RootViewModel>();
            var queue = rootVm.Shell.Queue;
            queue.ApplySettings(settings);
            queue.ApplyState(state);
            queue.IncludeFolderNameInExport = settings.Ui?.IncludeFolderNameInCsvExport ?? false;
            // Blocks until recent folders are loaded, so they are ready before the window is
            // built.
            Services!.GetRequiredService<IRecentFoldersService>().InitializeAsync().GetAwaiter().GetResult();

            var window = new MainWindow { DataContext = rootVm };
            // Only positive saved sizes are applied; zero or negative values leave the window's
            // own size in place.
            if (win.Width > 0) window.Width = win.Width;
            if (win.Height > 0) window.Height = win.Height;
            if (win.IsMaximized) window.WindowState = WindowState.Maximized;

            var trayIcon = Services!.GetRequiredService<TrayIconService>();
            trayIcon.SetVisible(settings.Ui?.ShowTrayIcon ?? true);
            // Folder picks from the tray go through the same recent-folder open command the queue
            // exposes.
            trayIcon.Initialize(window, path =>
                queue.RecentFolders.OpenCommand.ExecuteAsync(path));

            desktop.Exit += (_, _) =>
            {
                try
                {
                    var s = queue.ExtractSettings();
                    // Reuses the loaded UI section, so UI fields not refreshed below keep their
                    // loaded values instead of being reset.
                    s.Ui = settings.Ui ?? new Models.PersistedUi();
                    s.Ui.Language = LocalizationService.Instance.CurrentLanguage;
                    s.Ui.IncludeFolderNameInCsvExport = queue.IncludeFolderNameInExport;
                    s.Ui.ShowTrayIcon = trayIcon.IsVisible;
                    persistence.SaveSettings(s);

                    var st = queue.ExtractState();
                    st.Window = new Models.PersistedWindow
                    {
                        Width = window.Width,
                        Height = window.Height,
                        IsMaximized = window.WindowState == WindowState.Maximized
                    };
                    persistence.SaveState(st);

                    queue.SaveCurrentFolderConfigAsync().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to persist settings/state on exit");
                }

                // A separate try block lets pending writes still be awaited even when saving
                // settings or state threw.
                try
                {
                    var queueWrites = Services!.GetRequiredService<StockCredentialQueue>();
                    var connectionWrites = Services!.GetRequiredService<StockConnectionStore>();
                    var badgeWrites = Services!.GetRequiredService<INewBadgeStore>();
                    // Waits at most five seconds; on timeout the exit goes on and only a warning
                    // is logged.
                    if (!FlushPendingWritesAsync(queueWrites, connectionWrites, badgeWrites).Wait(TimeSpan.FromSeconds(5)))
                        logger.LogWarning("Stock connection changes or seen badges were still being saved at exit");
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to wait for stock connection and badge saves on exit");
                }
            };

            window.Opened += (_, _) =>
            {
                // The host starts only after the window has opened, so hosted services begin once
                // the UI is up; Program assigns Host before the lifetime starts.
                if (Host is not null) Host.Start();
            };

            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task FlushPendingWritesAsync(
        StockCredentialQueue queue, StockConnectionStore store, INewBadgeStore badges)
    {
        // All three flush concurrently, and the store is flushed once more after all of them
        // finish, so a store flush also follows the queue flush's completion.
        await Task.WhenAll(queue.FlushAsync(), store.FlushAsync(), badges.FlushAsync()).ConfigureAwait(false);
        await store.FlushAsync().ConfigureAwait(false);
    }

    private async void OnCheckUpdatesClick(object? sender, EventArgs e)
    {
        // The update check is resolved from the container on each click.
        await Services!.GetRequiredService<ManualUpdateCheck>().RunAsync();
    }

    private void OnAboutClick(object? sender, EventArgs e)
    {
        Services!.GetRequiredService<IAboutDialog>().Show();
    }
}
