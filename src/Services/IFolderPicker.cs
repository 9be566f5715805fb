namespace Valdazo.Services;

/// <summary>
/// Lets the user choose one folder.
/// </summary>
public interface IFolderPicker
{
    /// <summary>The chosen folder's full path, or <c>null</c> if cancelled.</summary>
    Task<string?> PickFolderAsync(string title, string? preferredPath);
}
