using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// The catalog write-back seam the apply and edit services share.
/// </summary>
public interface ICatalogMetadataWrites
{
    /// <summary>
    /// Records metadata after it was written by an apply, along with categories, the editorial flag
    /// and optional location and date fields.
    /// </summary>
    Task RecordWrittenMetadataAsync(string folderPath, string filePath, MediaMetadata metadata,
        IReadOnlyDictionary<string, IReadOnlyList<string>> categories, bool? isEditorial,
        string? country = null, string? city = null, string? shootingDate = null,
        CancellationToken ct = default);

    /// <summary>
    /// Used for an edit: it takes only the metadata, so the other fields recorded by an apply stay
    /// as they were.
    /// </summary>
    Task UpdateEditedMetadataAsync(string folderPath, string filePath, MediaMetadata metadata,
        CancellationToken ct = default);
}
