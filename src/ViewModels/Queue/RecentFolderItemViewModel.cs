/*
 * Backs one row of the recent-folders list with the folder's id and path plus bindable display
 * text and a status badge. The constructor fixes the id and path and derives the shortened display
 * path once. Apply is called later, and again whenever needed, to map a run's lifecycle state onto
 * the badge kind and localized text. The toolkit generates change-notifying properties from the
 * attributed fields.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdazo.Data.Entities;
using Valdazo.Services;

namespace Valdazo.ViewModels.Queue;

public partial class RecentFolderItemViewModel : ObservableObject
{
    public int FolderId { get; }
    public string Path { get; }

    [ObservableProperty]
    private string _displayPath = "";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private RecentFolderStatusKind _statusKind;

    public RecentFolderItemViewModel(int folderId, string path)
    {
        FolderId = folderId;
        Path = path;
        DisplayPath = ComputeDisplayPath(path);
    }

    /// <summary>Shows the run's lifecycle state; <see cref="RecentFolderStatusKind.None"/> hides the badge.</summary>
    public void Apply(LocalRun? run, int writtenCount, int totalCount)
    {
        // No run means no badge: kind None and empty text.
        if (run is null)
        {
            StatusKind = RecentFolderStatusKind.None;
            StatusText = "";
            return;
        }

        var t = LocalizationService.Instance.Text;
        // A status not listed here leaves the previous kind and text as they were.
        switch (run.Status)
        {
            case LocalRunStatus.Creating:
                StatusKind = RecentFolderStatusKind.Active;
                StatusText = t["RecentFolder_StatusCreating"];
                break;
            case LocalRunStatus.AwaitingUpload:
                StatusKind = RecentFolderStatusKind.Active;
                StatusText = t["RecentFolder_StatusUploading"];
                break;
            case LocalRunStatus.Committing:
                StatusKind = RecentFolderStatusKind.Active;
                StatusText = t["RecentFolder_StatusCommitting"];
                break;
            case LocalRunStatus.Processing:
                StatusKind = RecentFolderStatusKind.Active;
                // Without a known total the indeterminate text is shown, e.g. written 3 of total
                // 10 formats with 3 and 10, but total 0 skips the counts.
                StatusText = totalCount > 0
                    ? t.Format("RecentFolder_StatusProcessing", writtenCount, totalCount)
                    : t["RecentFolder_StatusProcessingIndeterminate"];
                break;
            case LocalRunStatus.Completed:
                StatusKind = RecentFolderStatusKind.Completed;
                StatusText = t["RecentFolder_StatusCompleted"];
                break;
            case LocalRunStatus.Failed:
                StatusKind = RecentFolderStatusKind.Failed;
                StatusText = t["RecentFolder_StatusFailed"];
                break;
            case LocalRunStatus.Cancelled:
                StatusKind = RecentFolderStatusKind.Cancelled;
                StatusText = t["RecentFolder_StatusCancelled"];
                break;
        }
    }

    private static string ComputeDisplayPath(string path)
    {
        // Null or empty paths display as an empty string.
        if (string.IsNullOrEmpty(path)) return "";

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // A case-insensitive prefix match: home C:\Users\a and path C:\Users\a\Docs give "~/Docs",
        // and the home path itself gives "~".
        if (!string.IsNullOrEmpty(home) &&
            path.StartsWith(home, StringComparison.OrdinalIgnoreCase))
        {
            var rest = path[home.Length..].Replace('\\', '/').TrimStart('/');
            return string.IsNullOrEmpty(rest) ? "~" : "~/" + rest;
        }

        // Paths outside the home folder keep their full form, with backslashes turned into forward
        // slashes.
        return path.Replace('\\', '/');
    }
}
