using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace Valdazo.Services;

/// <summary>
/// The notification-area icon: clicking it brings the main window back, and its menu opens one of
/// the recent folders.
/// </summary>
public sealed class TrayIconService : ITrayController
{
    private readonly IRecentFoldersService _recentFolders;
    private readonly IUiTextSource _texts;
    private TrayIcon? _trayIcon;
    private Window? _window;
    private Func<string, Task>? _openFolder;

    public TrayIconService(IRecentFoldersService recentFolders, IUiTextSource texts)
    {
        _recentFolders = recentFolders;
        _texts = texts;
    }

    public bool IsVisible { get; private set; } = true;

    /// <summary>
    /// Before Initialize only the choice is kept; Initialize creates the icon with it.
    /// </summary>
    public void SetVisible(bool visible)
    {
        IsVisible = visible;
        if (_trayIcon is not null) _trayIcon.IsVisible = visible;
    }

    public void Initialize(Window window, Func<string, Task> openFolder)
    {
        _window = window;
        _openFolder = openFolder;
        _trayIcon = new TrayIcon
        {
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Valdazo/Assets/tray-icon.png"))),
            ToolTipText = _texts.Text["AppTitle"],
            IsVisible = IsVisible,
        };
        _trayIcon.Clicked += (_, _) => ShowWindow();
        BuildMenu();
        // The menu follows the recent-folders list and the UI language.
        _recentFolders.Items.CollectionChanged += (_, _) => BuildMenu();
        _texts.TextChanged += (_, _) => BuildMenu();
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { _trayIcon });
    }

    private void BuildMenu()
    {
        var text = _texts.Text;
        _trayIcon!.ToolTipText = text["AppTitle"];
        var show = new NativeMenuItem(text["AppTitle"]);
        show.Click += (_, _) => ShowWindow();
        var menu = new NativeMenu { show };
        if (_recentFolders.Items.Count > 0)
        {
            menu.Add(new NativeMenuItemSeparator());
            menu.Add(new NativeMenuItem(text["Main_RecentFoldersTitle"]) { IsEnabled = false });
            foreach (var folder in _recentFolders.Items)
            {
                var path = folder.Path;
                var item = new NativeMenuItem(folder.DisplayPath);
                item.Click += async (_, _) =>
                {
                    ShowWindow();
                    await _openFolder!(path);
                };
                menu.Add(item);
            }
        }
        _trayIcon.Menu = menu;
    }

    private void ShowWindow()
    {
        var window = _window!;
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
