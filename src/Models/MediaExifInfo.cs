/*
 * Record of optional media details whose ToDisplayString joins the present values with middle
 * dots, or returns null when none are present.
 */
namespace Valdazo.Models;

public record MediaExifInfo(
    string? Camera,
    string? Aperture,
    string? Shutter,
    string? Iso,
    string? FocalLength,
    string? Dimensions,
    string? Duration,
    DateTime? DateTaken,
    string? Format)
{
    public string? ToDisplayString()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Camera)) parts.Add(Camera);
        if (!string.IsNullOrWhiteSpace(Aperture)) parts.Add($"f/{Aperture}");
        if (!string.IsNullOrWhiteSpace(Shutter)) parts.Add($"{Shutter}s");
        if (!string.IsNullOrWhiteSpace(Iso)) parts.Add($"ISO {Iso}");
        if (!string.IsNullOrWhiteSpace(FocalLength)) parts.Add(FocalLength);

        // Format and Dimensions appear only when no photo part exists, so Format "MP4" with
        // Duration "0:12" gives "MP4 · 0:12".
        bool hasPhotoParts = parts.Count > 0;

        if (!hasPhotoParts && !string.IsNullOrWhiteSpace(Format)) parts.Add(Format);
        if (!hasPhotoParts && !string.IsNullOrWhiteSpace(Dimensions)) parts.Add(Dimensions);

        if (!string.IsNullOrWhiteSpace(Duration)) parts.Add(Duration);
        // Invariant culture keeps the date as yyyy-MM-dd on any machine locale.
        if (DateTaken is not null) parts.Add(DateTaken.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));

        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }
}
