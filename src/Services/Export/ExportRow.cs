using System.Collections.Generic;

namespace Valdazo.Services.Export;

/// <summary>
/// One row of marketplace metadata ready to be written by any ICsvExportFormat.
/// Categories are keyed by marketplace code (Category 1/2/3 in templates),
/// keywords are the raw list from the snapshot (templates may append/transform them).
/// </summary>
public sealed record ExportRow(
    string FileName,
    string Title,
    string Description,
    IReadOnlyList<string> Keywords,
    IReadOnlyDictionary<string, IReadOnlyList<string>> CategoriesByPlatform,
    bool IsEditorial,
    string Country = "",
    string City = "",
    string ShootingDate = "",
    bool IsVideo = false);
