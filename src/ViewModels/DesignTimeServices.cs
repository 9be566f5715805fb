/*
 * No-op design-time implementations of navigation, tray, about dialog and thumbnail services, used
 * by parameterless view model constructors.
 */
using System.Threading;
using Avalonia.Media.Imaging;
using Valdazo.Services;

namespace Valdazo.ViewModels;

internal sealed class DesignTimeNavigationService : Services.Navigation.INavigationService
{
    public void NavigateTo<TViewModel>() where TViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
    }
}

internal sealed class DesignTimeTrayController : ITrayController
{
    /// <summary>
    /// Reports the tray as visible while SetVisible ignores its argument, so this value never
    /// changes.
    /// </summary>
    public bool IsVisible => true;
    public void SetVisible(bool visible)
    {
    }
}

internal sealed class DesignTimeAboutDialog : IAboutDialog
{
    public void Show()
    {
    }
}

internal sealed class DesignTimeThumbnailService : IThumbnailService
{
    /// <summary>
    /// Never invokes onReady, so previewed thumbnails stay blank.
    /// </summary>
    public void Request(string filePath, bool isVideo, CancellationToken ct, System.Action<Bitmap> onReady)
    {
    }

    public void ClearQueue()
    {
    }

    /// <summary>
    /// Reports an empty disk cache, so a cache size label computed from it starts at zero bytes.
    /// </summary>
    public long GetDiskCacheSizeBytes() => 0;

    public void ClearDiskCache()
    {
    }
}
