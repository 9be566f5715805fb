/*
 * Shows a single-folder picker through an Avalonia storage provider and returns the chosen
 * folder's local file-system path, or null when nothing is chosen. The dialog starts in the
 * preferred folder when it exists on disk and the provider can open it, and in the Pictures folder
 * otherwise.
 */
using Avalonia.Platform.Storage;

namespace Valdazo.Services;

public static class FolderPickerService
{
    public static async Task<string?> PickFolderAsync(
        IStorageProvider storageProvider,
        string? preferredPath,
        string? title = null)
    {
        var options = new FolderPickerOpenOptions
        {
            Title = title ?? "Select media folder",
            AllowMultiple = false,
            SuggestedStartLocation = await ResolveStartLocationAsync(storageProvider, preferredPath),
        };

        var result = await storageProvider.OpenFolderPickerAsync(options);
        return result.Count > 0 ? result[0].Path.LocalPath : null;
    }

    private static async Task<IStorageFolder?> ResolveStartLocationAsync(
        IStorageProvider storageProvider,
        string? preferredPath)
    {
        if (!string.IsNullOrWhiteSpace(preferredPath) && Directory.Exists(preferredPath))
        {
            var candidate = await storageProvider.TryGetFolderFromPathAsync(preferredPath);
            if (candidate is not null)
            {
                return candidate;
            }
        }

        // This can still be null, leaving the dialog with no suggested start.
        return await storageProvider.TryGetWellKnownFolderAsync(WellKnownFolder.Pictures);
    }
}
