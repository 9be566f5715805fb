namespace Valdazo.Services.Export;

/// <summary>
/// This MediaKind is separate from Valdazo.Services.Upload.MediaKind.
/// </summary>
public enum MediaKind
{
    Photo,
    Video,
}
