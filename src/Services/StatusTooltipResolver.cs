using System;
using Valdazo.Data.Entities;
using Valdazo.Models;
using static Valdazo.Data.Entities.LocalApplyStatuses;

namespace Valdazo.Services;

/// <summary>
/// Maps a file row's error/status state onto the localization key the row tooltip should
/// show. Kept as a pure function of FileRowStatus + ErrorMessage.
/// </summary>
public static class StatusTooltipResolver
{
    /// <summary>
    /// Returns the localization key for the row's tooltip, or null when the row isn't in a
    /// failed or saved-only state.
    /// </summary>
    public static string? ResolveKey(FileRowStatus status, string? rawError)
    {
        // A null error falls through to the generic key for its status.
        string error = rawError ?? "";
        // Corruption is checked before locking, so an error naming both "corrupt" and "locked"
        // maps to Corrupted.
        return status switch
        {
            FileRowStatus.Failed => ContainsAny(error,
                    "network", "timeout", "timed out", "connection")
                ? "FileStatus_Tip_Failed_Network"
                : "FileStatus_Tip_Failed_Generic",
            FileRowStatus.SavedDbOnly => ContainsAny(error,
                    "truncated", "corrupt", "moov", "invalid atom", "damaged")
                ? "FileStatus_Tip_CsvOnly_Corrupted"
                : ContainsAny(error,
                        "permission", "denied", "in use", "sharing", "read-only", "readonly", "locked")
                    ? "FileStatus_Tip_CsvOnly_Locked"
                    : "FileStatus_Tip_CsvOnly_Generic",
            _ => null,
        };
    }

    private static bool ContainsAny(string haystack, params string[] needles)
    {
        foreach (string needle in needles)
        {
            if (haystack.Contains(needle, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
