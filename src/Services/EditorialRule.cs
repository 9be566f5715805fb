using System;
using Valdazo.Models;

namespace Valdazo.Services;

/// <summary>
/// Resolves whether the editorial (default) filter is active for a file: a tri-state
/// file override, then the folder flag, kept as a pure, unit-testable function.
/// </summary>
public static class EditorialRule
{
    /// <summary>
    /// The editorial flag for a file: an explicit per-file override (true/false) wins;
    /// otherwise the folder's persisted flag; without a folder configuration, whether the
    /// folder name contains "editorial", case-insensitively.
    /// </summary>
    public static bool Of(bool? fileFlag, JobConfig? folderConfig, string folderName)
    {
        // An explicit false override also wins over a folder marked editorial.
        if (fileFlag.HasValue) return fileFlag.Value;
        if (folderConfig != null) return folderConfig.IsEditorial;
        // Only used when no folder configuration exists. Matches any substring, e.g.
        // "Old_EDITORIAL_2" counts as editorial.
        return folderName.Contains("editorial", StringComparison.OrdinalIgnoreCase);
    }
}
