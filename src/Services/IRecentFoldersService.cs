using System.Collections.ObjectModel;
using Valdazo.ViewModels.Queue;

namespace Valdazo.Services;

/// <summary>Holds the recent-folders list (loaded at app start), newest first, capped.</summary>
public interface IRecentFoldersService
{
    ObservableCollection<RecentFolderItemViewModel> Items { get; }
    /// <summary>
    /// Must run before Items is relied on, since the list is filled at app start.
    /// </summary>
    Task InitializeAsync();
    /// <summary>
    /// Moves the folder to the front of the list, keeping it newest first within the cap.
    /// </summary>
    Task MarkOpenedAsync(string folderPath);

    /// <summary>
    /// Waits until nothing is in flight.
    /// </summary>
    Task WaitForIdleAsync();
}
