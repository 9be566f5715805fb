/*
 * Opens the folder picker of an attached window and moves calls made on other threads onto the UI
 * thread. Attach must run first, or every pick returns null.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace Valdazo.Services;

public sealed class FolderPicker : IFolderPicker
{
    private TopLevel? _topLevel;

    public void Attach(TopLevel topLevel)
    {
        _topLevel = topLevel;
    }

    public Task<string?> PickFolderAsync(string? title, string? preferredPath)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return Dispatcher.UIThread.InvokeAsync(() => PickOnUiThreadAsync(title, preferredPath));
        }

        return PickOnUiThreadAsync(title, preferredPath);
    }

    /// <summary>
    /// Without a TopLevel or storage provider, the pick completes at once with null instead of
    /// throwing.
    /// </summary>
    private Task<string?> PickOnUiThreadAsync(string? title, string? preferredPath)
    {
        var storageProvider = _topLevel?.StorageProvider;
        if (storageProvider is null)
        {
            return Task.FromResult<string?>(null);
        }
        return FolderPickerService.PickFolderAsync(storageProvider, preferredPath, title);
    }
}
