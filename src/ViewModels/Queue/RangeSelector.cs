namespace Valdazo.ViewModels.Queue;

/// <summary>
/// Range-select helper for shift+click multi-select in a list that tracks an anchor
/// (the last item the user selected). Shift+click selects every item between the
/// anchor and the clicked item, inclusive.
/// </summary>
public static class RangeSelector
{
    /// <summary>
    /// Selects every item in <paramref name="items"/> between <paramref name="anchor"/>
    /// and <paramref name="target"/>, inclusive, by calling <paramref name="select"/>
    /// on each one. If <paramref name="target"/> isn't in the list, nothing happens.
    /// If <paramref name="anchor"/> is null or no longer in the list, only
    /// <paramref name="target"/> is selected.
    /// </summary>
    public static void SelectRange<T>(IList<T> items, T anchor, T target, Action<T> select) where T : class
    {
        // IndexOf uses the list's equality, so for reference types without overrides this matches
        // the exact instance; a duplicate only resolves to its first occurrence.
        var targetIndex = items.IndexOf(target);
        if (targetIndex < 0) return;

        var anchorIndex = anchor is null ? targetIndex : items.IndexOf(anchor);
        if (anchorIndex < 0) anchorIndex = targetIndex;

        // Min/Max make the range work in both directions; anchor 7 and target 3 select indices 3
        // through 7.
        var start = Math.Min(anchorIndex, targetIndex);
        var end = Math.Max(anchorIndex, targetIndex);

        for (var i = start; i <= end; i++)
            select(items[i]);
    }
}
