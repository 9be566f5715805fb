namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Which thing the button in the Upload footer does right now. Pause and
/// Resume are active only while <see cref="UploadViewModel.UploadInFlight"/> is
/// true; the other two never appear while it is.
/// </summary>
public enum UploadActionKind
{
    Upload,
    Pause,
    /// <summary>
    /// Pausing sits between Pause and Resume while the pause request takes effect.
    /// </summary>
    Pausing,
    Resume,
}
