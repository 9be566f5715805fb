using System;
using System.IO;

namespace Valdazo.Data;

public static class ValdazoPaths
{
    /// <summary>
    /// Roaming application data on Windows; the folder is not created here.
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Valdazo");

    public static string DatabasePath => Path.Combine(AppDataDirectory, "valdazo.db");

    // Regenerable on-demand media artifacts (thumbnails, web previews) — LocalApplicationData
    // rather than ApplicationData/Roaming, since these are large, machine-local, and not
    // meaningful to roam with the user profile.
    private static string CacheDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valdazo");

    /// <summary>
    /// Both caches share the local, non-roaming root, so clearing that root removes thumbnails and
    /// previews together.
    /// </summary>
    public static string ThumbnailCacheDirectory => Path.Combine(CacheDirectory, "thumb-cache");
    public static string PreviewCacheDirectory => Path.Combine(CacheDirectory, "preview-cache");
}
