/*
 * Checks CollectionSync.Apply on a reversal, a replacement with an insert, and a reorder with a
 * kept item. The target must end with exactly the wanted instances in order, and the kept instance
 * must never appear in a Move or Remove event.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using Valdazo.ViewModels.Upload;
using Xunit;

namespace Valdazo.Tests.Services;

public class CollectionSyncTests
{
    [Theory]
    [InlineData("abcd", "dcba", null)]
    [InlineData("abcd", "xdb", null)]
    [InlineData("abcde", "ecbad", 'c')]
    public void Apply_gives_the_target_the_source_instances_in_order_without_moving_keep(
        string start, string wanted, char? keep)
    {
        // Each letter maps to its own object, so the checks compare identity; "x" exists only to
        // be inserted, and in the third case c stays at index 2 when "abcde" becomes "ecbad".
        var items = "abcdex".ToDictionary(c => c, c => new object());
        var target = new ObservableCollection<object>(start.Select(c => items[c]));
        var kept = keep is { } k ? items[k] : null;
        var touched = new List<object>();
        target.CollectionChanged += (_, e) =>
        {
            if (e.Action is NotifyCollectionChangedAction.Move or NotifyCollectionChangedAction.Remove)
                touched.AddRange(e.OldItems!.Cast<object>());
        };

        CollectionSync.Apply(target, wanted.Select(c => items[c]).ToList(), kept);

        Assert.Equal(wanted.Select(c => items[c]), target);
        if (kept is not null) Assert.DoesNotContain(kept, touched);
    }
}
