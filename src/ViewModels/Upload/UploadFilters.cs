namespace Valdazo.ViewModels.Upload;

using Valdazo.Models;
using Valdazo.Services.Upload;

/// <summary>The status-summary filter rules: which file a chip selects, and what each chip's
/// count is computed over.</summary>
/// <remarks>
/// Chip counts and the filter use this one definition, so what is counted and what is displayed
/// cannot disagree.
/// </remarks>
public static class UploadFilters
{
    public static bool Matches(FileUploadPlan file, UploadFilter filter)
    {
        // An unknown filter matches nothing, so its chip counts zero instead of throwing.
        return filter switch
        {
            UploadFilter.All => true,
            UploadFilter.NotUploadedEverywhere => file.Done < file.Eligible,
            UploadFilter.WithErrors => file.HasFailedSlot,
            UploadFilter.ChangedAfterUpload => file.ChangedAfterUpload,
            UploadFilter.NoMetadata => file.MetadataStatus != FileRowStatus.Saved,
            _ => false,
        };
    }

    /// <summary>One pass over the files, counting every chip at once — the counts the
    /// window binds and the single source for them.</summary>
    public static IReadOnlyDictionary<UploadFilter, int> Count(IEnumerable<FileUploadPlan> files)
    {
        // Every filter gets a key up front, so a chip with no matching files still reads zero and
        // an empty file list yields all zeros.
        var counts = Enum.GetValues<UploadFilter>().ToDictionary(f => f, _ => 0);
        foreach (var file in files)
        {
            // A file is tested against every chip and may count under several, so chip counts need
            // not add up to the total.
            foreach (var filter in counts.Keys.ToList())
            {
                // Uses the same predicate as the list filter, so a chip's number always equals
                // what clicking it shows.
                if (Matches(file, filter))
                {
                    counts[filter]++;
                }
            }
        }

        return counts;
    }
}
