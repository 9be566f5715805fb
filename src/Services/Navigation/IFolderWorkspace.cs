using Valdazo.Models;

namespace Valdazo.Services.Navigation;

/// <summary>
/// Opens the folder workspace at a given stage without the caller holding the workspace
/// view model itself.
/// </summary>
public interface IFolderWorkspace
{
    /// <summary>
    /// Opens the workspace for this folder at the given stage.
    /// </summary>
    Task OpenAsync(string folderPath, WorkspaceStage stage);
}
