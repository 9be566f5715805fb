using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Notifications;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdazo.Services;

namespace Valdazo.ViewModels.Queue;

public partial class RecentFoldersViewModel : ObservableObject
{
    private readonly IRecentFoldersService _service;
    private readonly Func<string, Task>? _openHandler;
    private readonly INotificationService? _notifications;

    public RecentFoldersViewModel(
        IRecentFoldersService service,
        Func<string, Task>? openHandler = null,
        INotificationService? notifications = null)
    {
        _service = service;
        _openHandler = openHandler;
        _notifications = notifications;

        // HasItems is derived from Items, so it must be raised by hand whenever the collection
        // changes. The handler is attached to the service's collection and is never removed, so
        // the service keeps this view model alive.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasItems));
    }

    public ObservableCollection<RecentFolderItemViewModel> Items => _service.Items;

    public bool HasItems => Items.Count > 0;

    public Task MarkOpenedAsync(string path) => _service.MarkOpenedAsync(path);

    /// <summary>
    /// A directory to seed a folder picker with: <paramref name="currentDirectory"/> when it
    /// still exists, else the most recent folder that does, else <c>null</c>. Lets "Обзор…"
    /// default to the folder the user was just in instead of falling back to $HOME.
    /// </summary>
    public string? PreferredPath(string? currentDirectory)
    {
        if (!string.IsNullOrWhiteSpace(currentDirectory) && Directory.Exists(currentDirectory))
            return currentDirectory;

        // Items are checked in list order, so the first that still exists wins; this hits the disk
        // once per missing folder.
        return Items.Select(item => item.Path).FirstOrDefault(Directory.Exists);
    }

    [RelayCommand]
    private async Task OpenAsync(string path)
    {
        // Blank paths are ignored without a warning; only real paths that no longer exist get a
        // notice.
        if (string.IsNullOrWhiteSpace(path)) return;

        // The folder was moved or deleted. Say so plainly instead of pushing the user
        // into the in-app picker with no idea why nothing was selected.
        if (!Directory.Exists(path))
        {
            var t = LocalizationService.Instance.Text;
            _notifications?.Show(
                t["RecentFolders_FolderNotFoundTitle"],
                t.Format("RecentFolders_FolderNotFoundMessageFormat", path),
                NotificationType.Warning);
            return;
        }

        // With no handler, an existing folder is accepted and nothing else happens.
        if (_openHandler != null)
            await _openHandler(path);
    }
}
