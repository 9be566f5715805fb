using System;
using System.Collections.Specialized;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Valdazo.Views.Controls;

/// <summary>
/// Keeps <see cref="ListBox.SelectedItem"/> in step with observable-collection churn.
/// Avalonia's SelectingItemsControl detaches SelectedItem the instant the bound item reads
/// as gone from its items view while the panel that displays the same collection has not
/// re-measured in that same frame — so removing a tag and immediately adding one clears
/// SelectedItem even though both collections already switched over. The selected view model
/// itself is untouched and its properties stay correct, which is why a later unrelated
/// refresh sometimes brought the selection back. Watching the list reschedules
/// the restore past the observer then, and falls back to whatever the wanted callback
/// says is selected, so a selection only ever clears because the caller genuinely clears it.
/// </summary>
public sealed class ListSelectionKeeper
{
    private readonly ListBox _list;
    private readonly Func<object?> _wanted;
    private bool _pending;

    private ListSelectionKeeper(ListBox list, Func<object?> wanted)
    {
        _list = list;
        _wanted = wanted;
        // The handlers keep the keeper reachable for as long as the list lives; nothing
        // unsubscribes them.
        list.SelectionChanged += OnSelectionChanged;
        list.Items.CollectionChanged += OnItemsChanged;
    }

    /// <summary>Wires a keeper to <paramref name="list"/>. Dies with the list it watches.</summary>
    public static ListSelectionKeeper Attach(ListBox list, Func<object?> wanted) => new(list, wanted);

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only a cleared selection is worth restoring; a change to another item is left as the
        // user made it.
        if (_list.SelectedItem == null)
            Schedule();
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removals are excluded so the restore runs off the selection clear itself, not the
        // removal that caused it.
        if (e.Action != NotifyCollectionChangedAction.Remove)
            Schedule();
    }

    private void Schedule()
    {
        // Coalesces the several events of one change into a single posted restore.
        if (_pending)
            return;
        _pending = true;
        // Background priority lets layout and the items view settle before the restore reads them.
        Dispatcher.UIThread.Post(Restore, DispatcherPriority.Background);
    }

    private void Restore()
    {
        // Cleared first so a selection change raised by the assignment below can schedule again.
        _pending = false;
        if (_wanted() is not { } wanted)
            return;
        // Skipping an already matching selection avoids raising a redundant selection change.
        if (ReferenceEquals(_list.SelectedItem, wanted))
            return;
        // A wanted row the list no longer holds must not be forced in. Only the original
        // clear-on-removal path lands on a frame where the item already left the items view;
        // restoring onto it would leave SelectedItem set to a row the list cannot render, no
        // selection changed event would ever fire for it again, and the selected view model
        // would disagree with the selected tag until the screen reloaded.
        if (_list.Items.IndexOf(wanted) < 0)
            return;
        _list.SelectedItem = wanted;
    }
}
