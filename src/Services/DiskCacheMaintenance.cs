using System.IO;
using System.Linq;

namespace Valdazo.Services;

/// <summary>
/// Filesystem maintenance for the app's disk caches:
/// size accounting, clearing and least-recently-written eviction.
/// </summary>
public static class DiskCacheMaintenance
{
    public static long GetDirectorySize(string directory)
    {
        // A missing directory counts as empty. Only top-level files are counted, not
        // subdirectories.
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try { total += new FileInfo(file).Length; }
            catch { /* file vanished mid-enumeration */ }
        }
        return total;
    }

    public static void ClearDirectory(string directory)
    {
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory))
        {
            try { File.Delete(file); }
            catch { /* locked or already deleted */ }
        }
    }

    /// <summary>
    /// Deletes the oldest files (by last write time) until the directory's total size is
    /// at or below <paramref name="maxBytes"/>.
    /// </summary>
    public static void EnforceSizeLimit(string directory, long maxBytes)
    {
        if (!Directory.Exists(directory)) return;

        var files = Directory.EnumerateFiles(directory)
            .Select(f => new FileInfo(f))
            .OrderBy(f => f.LastWriteTimeUtc)
            .ToList();

        // File lengths are read once when the FileInfo objects are created. Files changed after
        // enumeration are counted at those sizes.
        long total = files.Sum(f => f.Length);
        if (total <= maxBytes) return;

        // Files are deleted oldest write first. A failed delete leaves total unchanged, so the
        // loop moves on to the next file, and the directory can still end over the limit.
        foreach (var file in files)
        {
            if (total <= maxBytes) break;
            long size = file.Length;
            try
            {
                file.Delete();
                total -= size;
            }
            catch { /* skip undeletable entries */ }
        }
    }
}
