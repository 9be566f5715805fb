/*
 * Record combining optional EXIF details with a title, description and keywords.
 */
namespace Valdazo.Models;

public record MediaContentInfo(MediaExifInfo? Exif, string Title, string Description, IReadOnlyList<string> Keywords);
