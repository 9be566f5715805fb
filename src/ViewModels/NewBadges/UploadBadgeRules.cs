using Valdazo.Services.NewBadges;

namespace Valdazo.ViewModels.NewBadges;

public static class UploadBadgeRules
{
    /// <summary>
    /// Picks the badges the current view shows: the upload stage badge on the queue page when a
    /// folder is open at upload stage, the uploads page badge on the uploads page, and none
    /// otherwise.
    /// </summary>
    public static IReadOnlyList<NewBadge> Shown(ShellPage page, bool folderOpen, bool uploadStage) => page switch
    {
        ShellPage.Queue when folderOpen && uploadStage => [NewBadgeCatalog.UploadStage],
        ShellPage.Uploads => [NewBadgeCatalog.UploadsPage],
        _ => [],
    };
}
