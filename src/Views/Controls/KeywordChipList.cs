using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Valdazo.Controls;
using Valdazo.ViewModels.Queue;

namespace Valdazo.Views.Controls;

/// <summary>
/// The selected file's keywords as chips in a wrapping row. While editing, each chip has a remove
/// button and can be dragged to another place in the row (<see cref="KeywordReorder"/>).
/// </summary>
public class KeywordChipList : UserControl
{
    public static readonly StyledProperty<IEnumerable<string>?> KeywordsProperty =
        AvaloniaProperty.Register<KeywordChipList, IEnumerable<string>?>(nameof(Keywords));

    public static readonly StyledProperty<bool> IsEditingProperty =
        AvaloniaProperty.Register<KeywordChipList, bool>(nameof(IsEditing));

    public static readonly StyledProperty<ICommand?> RemoveKeywordCommandProperty =
        AvaloniaProperty.Register<KeywordChipList, ICommand?>(nameof(RemoveKeywordCommand));

    public static readonly StyledProperty<ICommand?> MoveKeywordCommandProperty =
        AvaloniaProperty.Register<KeywordChipList, ICommand?>(nameof(MoveKeywordCommand));

    private readonly ItemsControl _chips;
    private Control? _dragged;
    private string? _draggedKeyword;

    public IEnumerable<string>? Keywords { get => GetValue(KeywordsProperty); set => SetValue(KeywordsProperty, value); }
    public bool IsEditing { get => GetValue(IsEditingProperty); set => SetValue(IsEditingProperty, value); }
    public ICommand? RemoveKeywordCommand { get => GetValue(RemoveKeywordCommandProperty); set => SetValue(RemoveKeywordCommandProperty, value); }
    public ICommand? MoveKeywordCommand { get => GetValue(MoveKeywordCommandProperty); set => SetValue(MoveKeywordCommandProperty, value); }

    public KeywordChipList()
    {
        _chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildChip()),
            [!ItemsControl.ItemsSourceProperty] = this[!KeywordsProperty],
        };
        Content = _chips;
    }

    private Control BuildChip()
    {
        var text = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("."),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush"),
        };
        var remove = new Button
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(4, 0, 0, 0),
            [!StyledElement.ThemeProperty] = new DynamicResourceExtension("Btn"),
            [!ButtonIcon.IconProperty] = new DynamicResourceExtension("IconXMark"),
            [!Button.CommandParameterProperty] = new Binding("."),
            [!Button.CommandProperty] = this[!RemoveKeywordCommandProperty],
            [!IsVisibleProperty] = this[!IsEditingProperty],
        };
        remove.Classes.Add("ghost");
        remove.Classes.Add("icon-only");

        var chip = new Border
        {
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 6, 6),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { text, remove } },
            [!Border.BackgroundProperty] = new DynamicResourceExtension("MutedFillBrush"),
            [!Border.CornerRadiusProperty] = new DynamicResourceExtension("RadiusXs"),
        };
        // The remove button handles its own press, so only presses on the chip itself start a drag.
        chip.PointerPressed += OnChipPointerPressed;
        return chip;
    }

    private void OnChipPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!IsEditing || sender is not Control chip || chip.DataContext is not string keyword
            || !e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
            return;
        _dragged = chip;
        _draggedKeyword = keyword;
        chip.Opacity = 0.5;
        // Captured so the move and the release arrive here even past the chips.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_draggedKeyword is not { } keyword || _chips.ItemsPanelRoot is not { } panel)
            return;
        var keywords = Keywords?.ToList() ?? [];
        var bounds = Enumerable.Range(0, keywords.Count)
            .Select(i => _chips.ContainerFromIndex(i)?.Bounds ?? default)
            .ToList();
        var slot = KeywordReorder.ComputeInsertionSlot(bounds, e.GetPosition(panel));
        var target = KeywordReorder.ResolveMoveTarget(slot, keywords.IndexOf(keyword), keywords.Count);
        EndDrag();
        e.Pointer.Capture(null);
        var move = target is { } index ? new SelectedFileViewModel.KeywordMove(keyword, index) : null;
        if (move != null && MoveKeywordCommand?.CanExecute(move) == true)
            MoveKeywordCommand.Execute(move);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        EndDrag();
    }

    private void EndDrag()
    {
        if (_dragged != null)
            _dragged.Opacity = 1;
        _dragged = null;
        _draggedKeyword = null;
    }
}
