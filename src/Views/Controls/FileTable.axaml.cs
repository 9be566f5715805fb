using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.ViewModels;
using Valdazo.ViewModels.Queue;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views.Controls;

public partial class FileTable : UserControl
{

    private readonly IThumbnailService _thumbnailService;
    private FileRowItem? _selectionAnchor;

    public FileTable()
    {
        InitializeComponent();

        // Registered with handledEventsToo so checkbox releases still arrive here after the
        // CheckBox or ListBoxItem has marked the event handled.
        AddHandler(PointerReleasedEvent, OnTablePointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // Keeps the ListBox selection on the view model's current file.
        ListSelectionKeeper.Attach(FileListBox, () => (DataContext as QueueViewModel)?.SelectedFile);

        // The previewer has no service container, so thumbnail lookup is skipped and
        // _thumbnailService stays unset.
        if (Design.IsDesignMode)
        {
            return;
        }

        _thumbnailService = App.Services.GetRequiredService<IThumbnailService>();
    }

    private void OnListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not QueueViewModel vm)
        {
            return;
        }

        if (sender is not ListBox lb)
        {
            return;
        }

        if (lb.SelectedItem is FileRowItem file)
        {
            vm.SelectedFile = file;
        }
    }

    private void OnListBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Return or Key.Enter))
        {
            return;
        }
        if (DataContext is not QueueViewModel vm)
        {
            return;
        }
        var current = vm.SelectedFile;
        if (current == null)
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            // Shift+Enter marks every row between the last anchor and the current row; it only
            // sets marks and never clears any.
            RangeSelector.SelectRange(vm.Files, _selectionAnchor, current, r => r.IsSelected = true);
        }
        else
        {
            current.IsSelected = !current.IsSelected;
        }
        // The anchor moves on every Enter, so the next Shift range starts from this row.
        _selectionAnchor = current;
        e.Handled = true;
    }

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Avalonia's ListBoxItem handler calls SelectItem and can clear sibling
        // checkboxes through SelectionMode.Multiple. Keep multi-select marks.
        if (IsCheckBoxClick(e.Source))
        {
            e.Handled = true;
        }
    }

    private void OnTablePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not QueueViewModel vm)
        {
            return;
        }
        if (!IsCheckBoxClick(e.Source))
        {
            return;
        }
        var item = FindRowItem(e.Source);
        if (item == null)
        {
            return;
        }
        // A plain checkbox click leaves marking to the checkbox binding and only moves the anchor;
        // Shift also marks the range and makes the clicked row current.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            RangeSelector.SelectRange(vm.Files, _selectionAnchor, item, r => r.IsSelected = true);
            vm.SelectedFile = item;
        }
        _selectionAnchor = item;
    }

    private static FileRowItem? FindRowItem(object? source)
    {
        if (source is not global::Avalonia.StyledElement el)
        {
            return null;
        }
        // Walks up the logical parents because the click source is usually a child inside the row
        // template; the first FileRowItem DataContext found wins.
        for (var p = el; p != null; p = p.Parent as global::Avalonia.StyledElement)
        {
            if (p.DataContext is FileRowItem row)
            {
                return row;
            }
        }
        return null;
    }

    /// <summary>
    /// Rows attach and detach as they scroll in and out of view, so thumbnails are loaded and
    /// released per row here.
    /// </summary>
    private void OnRowAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.Control c
            || c.DataContext is not FileRowItem row)
        {
            return;
        }
        RowThumbnailLoader.Attach(row, _thumbnailService);
    }

    private void OnRowDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.Control c
            || c.DataContext is not FileRowItem row)
        {
            return;
        }
        RowThumbnailLoader.Detach(row);
    }

    private static bool IsCheckBoxClick(object? source)
    {
        if (source is not global::Avalonia.StyledElement el)
        {
            return false;
        }
        for (var p = el; p != null; p = p.Parent as global::Avalonia.StyledElement)
        {
            if (p is CheckBox)
            {
                return true;
            }
        }
        return false;
    }

};
