namespace Valdazo.ViewModels.Queue;

/// <summary>Which column the table is sorted by.</summary>
public enum SortColumn
{
    /// <summary>
    /// None leaves the table in its unsorted order and is the default.
    /// </summary>
    None,
    Name,
    Title,
    Description,
    Keywords,
    Status,
}
