/*
 * The saved workspace layout: whether the form is collapsed, and the current stage.
 */
namespace Valdazo.Models;

public record PersistedLayout
{
    public bool FormCollapsed { get; set; }
    public WorkspaceStage Stage { get; set; }
}
