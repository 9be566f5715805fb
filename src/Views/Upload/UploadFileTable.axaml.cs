/*
 * Code-behind for the upload file list: it mirrors list selection into a FolderUploadViewModel,
 * handles Enter and checkbox clicks to toggle or range-pick rows, and starts or stops thumbnail
 * loading as row containers join or leave the visual tree. Enter and checkbox releases share
 * _pickAnchor, the last row acted on, so a following Shift action picks from that row to the
 * current one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Valdazo.ViewModels.Upload;
using Valdazo.Services;
using Valdazo.Views.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views.Upload;

public partial class UploadFileTable : UserControl
{
    /// <summary>
    /// Left unassigned in design mode, because the constructor returns before resolving it.
    /// </summary>
    private readonly IThumbnailService _thumbnailService;

    /// <summary>The "from" end of a shift-range pick.</summary>
    private UploadRowItem? _pickAnchor;

    public UploadFileTable()
    {
        InitializeComponent();
        // handledEventsToo is needed because the CheckBox or list item may already have marked the
        // release handled, and the range pick must still run.
        AddHandler(PointerReleasedEvent, OnTablePointerReleased,
            Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: true);
        ListSelectionKeeper.Attach(UploadListBox,
            () => (DataContext as FolderUploadViewModel)?.SelectedRow);
        if (Design.IsDesignMode) return;
        _thumbnailService = App.Services.GetRequiredService<IThumbnailService>();
    }

    /// Keep the VM's SelectedRow in sync with clicks.
    private void OnListBoxSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is not FolderUploadViewModel vm) return;
        if (sender is not ListBox lb || lb.SelectedItem is not UploadRowItem row) return;
        // The reference check keeps SelectRow from running again for a row the view model already
        // holds.
        if (!ReferenceEquals(vm.SelectedRow, row)) vm.SelectRow(row);
    }

    private void OnListBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter && e.Key != Key.Return) return;
        if (DataContext is not FolderUploadViewModel vm) return;
        var row = vm.SelectedRow;
        if (row is null) return;
        // Shift+Enter picks from the anchor to the selected row; the anchor is null until a first
        // Enter or checkbox release.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
            vm.PickRange(_pickAnchor, row);
        else if (vm.TogglePickCommand.CanExecute(row))
            vm.TogglePickCommand.Execute(row);
        // The anchor moves after either branch, so the next Shift action starts here.
        _pickAnchor = row;
        e.Handled = true;
    }

    /// Clicking the checkbox: prevent the ListBox/ItemContainer from stealing
    /// the selection change before the binding updates.
    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (IsCheckBoxClick(e.Source)) e.Handled = true;
    }

    private void OnTablePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not FolderUploadViewModel vm) return;
        // Only releases on a checkbox matter here; without Shift, only the anchor moves.
        if (!IsCheckBoxClick(e.Source)) return;
        var row = FindRow(e.Source);
        if (row is null) return;
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            vm.PickRange(_pickAnchor, row);
            // The press was marked handled, so the list did not select this row; it is selected
            // here instead.
            vm.SelectRow(row);
        }
        _pickAnchor = row;
    }

    private void OnRowAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not UploadRowItem row) return;
        // Thumbnail loading is keyed by the row's File, and the matching Detach runs when the
        // container leaves the tree.
        RowThumbnailLoader.Attach(row.File, _thumbnailService);
    }
    private void OnRowDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not Control c || c.DataContext is not UploadRowItem row) return;
        RowThumbnailLoader.Detach(row.File);
    }

    /// True when the source is a CheckBox or lies inside one.
    private static bool IsCheckBoxClick(object? source)
    {
        // Walking visual parents lets a click on a CheckBox's inner parts count as a checkbox
        // click.
        for (var el = source as Visual; el is not null; el = el.GetVisualParent())
        {
            if (el is CheckBox) return true;
        }
        return false;
    }

    private static UploadRowItem? FindRow(object? source)
    {
        // This walks logical parents and returns the first element whose DataContext is a row, or
        // null when none is found.
        for (var el = source as StyledElement; el is not null; el = el.Parent)
        {
            if (el.DataContext is UploadRowItem row) return row;
        }
        return null;
    }
}
