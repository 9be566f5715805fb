using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Valdazo.ViewModels.Upload;

/// <summary>
/// Makes a bound collection hold the items of a freshly built list, by reference and in place: it
/// only removes, inserts and moves, never clears, so items that stay keep their bindings.
/// </summary>
public static class CollectionSync
{
    /// <summary>
    /// When <paramref name="keep"/> stays in the list it is never moved itself; the items in front
    /// of it move behind it instead, so a list's selection on it survives the reorder.
    /// </summary>
    public static void Apply<T>(ObservableCollection<T> target, IReadOnlyList<T> source, T? keep = null)
        where T : class
    {
        var wanted = new HashSet<T>(source, ReferenceEqualityComparer.Instance);
        // Walks backwards so RemoveAt does not shift the indexes of items still to be checked.
        // After this pass every remaining item is in the source.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(target[i]))
                target.RemoveAt(i);
        }

        // Placing source[i] at index i leaves target in source order. Items before i are already
        // final, so Insert(i) and Move only disturb the tail.
        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            var current = IndexOf(target, item, i);
            if (current < 0)
            {
                target.Insert(i, item);
            }
            else if (ReferenceEquals(item, keep))
            {
                // Moving the item at i to keep's index puts it just behind keep, one step closer.
                for (; current > i; current--)
                    target.Move(i, current);
            }
            else if (current != i)
            {
                target.Move(current, i);
            }
        }
    }

    private static int IndexOf<T>(ObservableCollection<T> target, T item, int start) where T : class
    {
        for (var i = start; i < target.Count; i++)
        {
            if (ReferenceEquals(target[i], item))
                return i;
        }
        return -1;
    }
}
