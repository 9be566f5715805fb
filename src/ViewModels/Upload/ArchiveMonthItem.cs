using System.Collections.Generic;
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// One month of the archive tree as a live view model, holding its own
/// collection of rows.
/// </summary>
public sealed partial class ArchiveMonthItem : ObservableObject
{
    public ArchiveMonthItem(int year, int month)
    {
        Year = year;
        Month = month;
        Rows = new ObservableCollection<UploadFolderRowItem>();
    }

    public int Year { get; }

    public int Month { get; }

    /// <summary>
    /// Uploads that make up this group, as live row view models.
    /// </summary>
    public ObservableCollection<UploadFolderRowItem> Rows { get; }

    [ObservableProperty]
    private string _name = "";

    [ObservableProperty]
    private string _counts = "";

    /// <summary>
    /// Name, Counts and Rows are refreshed together here so one call brings the whole month up to
    /// date.
    /// </summary>
    internal void Apply(
        string name,
        string counts,
        IReadOnlyList<UploadFolderRowItem> rows)
    {
        Name = name;
        Counts = counts;
        // Rows is get-only and created once, so the new rows are applied into the existing
        // collection and views bound to it keep the same instance.
        CollectionSync.Apply(Rows, rows);
    }
}
