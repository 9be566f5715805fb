using System;
using System.IO;

namespace Valdazo.Services;

/// <summary>
/// Validation of a directory path: decides whether a path can legitimately be chosen
/// as an album/working folder.
/// </summary>
public static class DirectoryPathValidator
{
    /// <summary>
    /// Normalizes a user path before persisting it: avoids storing a trailing
    /// separator for normal folders, but keeps '/' or 'C:\' intact.
    /// </summary>
    public static string Normalize(string path)
    {
        string full = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(full);

        // Only a path that is exactly its root keeps its trailing separator. Example: "C:\Photos\"
        // becomes "C:\Photos", while "C:\" stays "C:\", because trimming would leave "C:".
        if (string.IsNullOrWhiteSpace(root) || !AreSamePaths(full, root))
            return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        return root;
    }

    /// <summary>
    /// Validates a directory path the user is about to pick as the album/working folder.
    /// Returns null when the path is valid, otherwise a short human-readable reason.
    /// </summary>
    /// <remarks>
    /// Rejects missing folders, drive roots, the user's home directory and the
    /// Documents folder.
    /// </remarks>
    public static string? Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return LocalizationService.Instance.Text["Validator_SelectedFolderPathEmpty"];
        if (!Directory.Exists(path))
            return LocalizationService.Instance.Text.Format("Validator_DirectoryNotFound", path);

        // The root is taken from the path as the user gave it, without GetFullPath. The
        // comparisons therefore act on the raw string.
        string? root = Path.GetPathRoot(path);
        if (!string.IsNullOrWhiteSpace(root) && AreSamePaths(path, root!))
            return LocalizationService.Instance.Text["Validator_SelectSpecificNotDiskRoot"];

        // GetFolderPath can return an empty string, and the IsNullOrWhiteSpace guard skips the
        // check in that case.
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home) && AreSamePaths(path, home))
            return LocalizationService.Instance.Text["Validator_SelectSpecificNotHomeDirectory"];

        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (!string.IsNullOrWhiteSpace(documents) && AreSamePaths(path, documents))
            return LocalizationService.Instance.Text["Validator_SelectSpecificNotDocuments"];

        return null;
    }

    public static bool AreSamePaths(string left, string right)
    {
        // The comparison ignores case on every platform and trims trailing separators on both
        // sides. Example: "/home/a/" and "/HOME/A" are treated as the same path.
        return string.Equals(
            left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);
    }
}
