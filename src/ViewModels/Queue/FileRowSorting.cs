using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Valdazo.Models;

namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Pure comparer helpers for sorting the queue rows.
///
/// <para>Every comparator returns results that are stable for ties by falling
/// back to the original list index — clicking a header should put rows in a
/// visually predictable order rather than reshuffling on equal values.</para>
/// </summary>
public static class FileRowSorting
{
    /// <summary>True when the column is sorted by text rather than by number.</summary>
    public static bool ComparesText(SortColumn column) => column == SortColumn.Name;

    /// <summary>
    /// Returns the sorted view of <paramref name="source"/> for the given
    /// column / direction. The original list is never mutated.
    /// <see cref="SortColumn.None"/> just clones in source order.
    /// </summary>
    public static IReadOnlyList<FileRowItem> Sort(
        IReadOnlyList<FileRowItem> source,
        SortColumn column,
        bool ascending,
        CultureInfo language)
    {
        // Always returns a new list, even when nothing is sorted, so callers can modify the result
        // without touching the source.
        if (column == SortColumn.None || source.Count <= 1) return source.ToList();

        // Stable secondary key — preserves list order for ties, so click
        // behaviour is deterministic.
        var withIndex = source.Select((item, index) => (item, index));

        // The index tiebreak is always ascending, even in descending sorts, so equal rows keep
        // their original order in both directions.
        return column switch
        {
            SortColumn.Name => withIndex
                .OrderBy(x => x.item.FileName, StringDirectionFor(ascending, language))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList(),

            SortColumn.Title => withIndex
                .OrderBy(x => HasTitle(x.item) ? 0 : 1)
                .ThenBy(x => HasTitle(x.item) ? x.item.TitleLength : 0, DirectionFor(ascending))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList(),

            SortColumn.Description => withIndex
                .OrderBy(x => HasDescription(x.item) ? 0 : 1)
                .ThenBy(x => HasDescription(x.item) ? x.item.DescriptionLength : 0, DirectionFor(ascending))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList(),

            // No-result rows carry a null count so they sort after real counts
            // in the user's chosen direction rather than at the front.
            SortColumn.Keywords => withIndex
                .OrderBy(x => x.item.KeywordCount is null ? 1 : 0)
                .ThenBy(x => x.item.KeywordCount ?? 0, DirectionFor(ascending))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList(),

            SortColumn.Status => withIndex
                .OrderBy(x => (int)x.item.Status, DirectionFor(ascending))
                .ThenBy(x => x.index)
                .Select(x => x.item)
                .ToList(),

            _ => source.ToList(),
        };
    }

    /// <summary>
    /// A length counts only on saved rows; on any other status it is ignored, so those rows join
    /// the trailing group.
    /// </summary>
    private static bool HasTitle(FileRowItem item)
        => (item.Status is FileRowStatus.Saved or FileRowStatus.SavedDbOnly)
        && item.TitleLength > 0;

    private static bool HasDescription(FileRowItem item)
        => (item.Status is FileRowStatus.Saved or FileRowStatus.SavedDbOnly)
        && item.DescriptionLength > 0;

    /// <summary>
    /// The presence key before this one is never reversed, so rows without a value stay last in
    /// both directions.
    /// </summary>
    private static IComparer<int> DirectionFor(bool ascending)
        => ascending ? Comparer<int>.Default : ReverseIntComparer.Instance;

    /// <summary>
    /// A culture-aware comparison may order accented or mixed-case names differently from ordinal
    /// order, depending on the chosen language.
    /// </summary>
    private static IComparer<string> StringDirectionFor(bool ascending, CultureInfo language)
    {
        // Culture-aware, case-insensitive collation for the chosen language.
        var inner = StringComparer.Create(language, ignoreCase: true);
        // An ascending sort uses the culture comparer directly, with no wrapper.
        return ascending ? inner : new ReverseStringComparer(inner);
    }

    private sealed class ReverseIntComparer : IComparer<int>
    {
        public static readonly ReverseIntComparer Instance = new();
        /// <summary>
        /// Swapping the arguments reverses the order without negating a result, so there is no
        /// overflow risk from negating int.MinValue.
        /// </summary>
        public int Compare(int x, int y) => y.CompareTo(x);
    }

    private sealed class ReverseStringComparer : IComparer<string>
    {
        private readonly StringComparer _inner;
        public ReverseStringComparer(StringComparer inner) => _inner = inner;
        /// <summary>
        /// Swapped arguments reverse the culture ordering while names that compare equal still
        /// compare equal, leaving the index tiebreak in charge.
        /// </summary>
        public int Compare(string x, string y) => _inner.Compare(y, x);
    }
}
