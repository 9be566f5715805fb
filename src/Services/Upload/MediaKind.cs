namespace Valdazo.Services.Upload;

/// <summary>
/// The media classes that act as independent uploaders.
/// </summary>
public enum MediaKind
{
    /// <summary>
    /// Not the same type as Valdazo.Services.Export.MediaKind.
    /// </summary>
    Photo,
    Video,
}
