/*
 * Builds a file queue table entirely in code and wires it to a QueueViewModel data context. The
 * constructor runs BuildContent first. BuildContent lays out a header with a select-all box and
 * sort buttons, a scan progress bar, and a virtualized ListBox whose rows come from BuildRow. Only
 * after that can the constructor look up the list box by name. List selection, meaning one focused
 * row mirrored into SelectedFile, is kept apart from the per-row IsSelected checkboxes; those
 * support Enter toggling and Shift range marking from a shared anchor. Rows pass themselves to
 * RowThumbnailLoader as they enter and leave the visual tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Valdazo.Markup;
using Valdazo.Models;
using Valdazo.Services;
using Valdazo.ViewModels;
using Valdazo.ViewModels.Queue;
using Microsoft.Extensions.DependencyInjection;

namespace Valdazo.Views.Controls;

/// <summary>
/// File grid with per-row custom rendering. Each row shows selection,
/// thumbnail, name and title, length checks, keyword count, size and status,
/// and forwards press, attach and detach events to the row handlers.
/// </summary>
public partial class FileTable : UserControl
{
    /// <summary>
    /// Resolved from App.Services outside design mode and passed to RowThumbnailLoader each time a
    /// row is attached.
    /// </summary>
    private readonly IThumbnailService _thumbnailService;
    /// <summary>
    /// The row that the last Enter key or row checkbox click acted on; Shift ranges start from it.
    /// It is null until the first such action, and the keyboard and pointer paths share it.
    /// </summary>
    private FileRowItem? _selectionAnchor;

    public FileTable()
    {
        // LocalizeExtension does not read the provider, so none is passed.
        BuildContent(null!, this);

        // handledEventsToo lets this handler still see releases that the CheckBox itself has
        // already marked handled; without it, Shift range marking by mouse would never run.
        AddHandler(PointerReleasedEvent, OnTablePointerReleased, RoutingStrategies.Bubble, handledEventsToo: true);
        // FindControl works here only because BuildContent registered FileListBox in a name scope
        // set on this control, so this line must stay after BuildContent. The getter reads
        // SelectedFile from whatever QueueViewModel is the data context when it is called, and
        // yields null otherwise.
        ListSelectionKeeper.Attach(this.FindControl<ListBox>("FileListBox")!, () => (DataContext as QueueViewModel)?.SelectedFile);

        // In design mode the service lookup below is skipped and the field keeps its default
        // value.
        if (Design.IsDesignMode)
        {
            return;
        }

        _thumbnailService = App.Services.GetRequiredService<IThumbnailService>();
    }

    /// <summary>
    /// Copies the list box's single selected row into the view model. The SelectedItem binding is
    /// OneWay from SelectedFile, so this handler is the only way back. A change to no selection, or
    /// to an item that is not a FileRowItem, leaves SelectedFile as it was.
    /// </summary>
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

    /// <summary>
    /// Enter toggles the focused row's checkbox mark, while Shift+Enter marks rows from the anchor
    /// to the focused row as selected and never unmarks any. Either way the focused row becomes the
    /// new anchor. Example: anchor on row 2, focus moved to row 5, Shift+Enter sets IsSelected on
    /// the range RangeSelector resolves between them, then the anchor becomes row 5.
    /// </summary>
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
        // With no focused row there is nothing to toggle, and the anchor is left unchanged.
        if (current == null)
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            RangeSelector.SelectRange(vm.Files, _selectionAnchor, current, r => r.IsSelected = true);
        }
        else
        {
            current.IsSelected = !current.IsSelected;
        }
        _selectionAnchor = current;
        // Marking the key handled keeps Enter from reaching handlers further along the route.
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

    /// <summary>
    /// Handles the release half of a row checkbox click. A plain click only moves the anchor,
    /// because the CheckBox toggles IsSelected through its own binding. A Shift click also marks
    /// the range from the old anchor to the clicked row and makes that row the SelectedFile.
    /// </summary>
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
        // The header select-all box also passes IsCheckBoxClick, but its ancestors carry the
        // QueueViewModel as data context, so FindRowItem returns null and the method stops here.
        var item = FindRowItem(e.Source);
        if (item == null)
        {
            return;
        }
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            RangeSelector.SelectRange(vm.Files, _selectionAnchor, item, r => r.IsSelected = true);
            vm.SelectedFile = item;
        }
        _selectionAnchor = item;
    }

    /// <summary>
    /// Walks up from the event source through logical parents and returns the first FileRowItem
    /// found as a data context. Because DataContext is inherited, the first element inside a row
    /// normally already yields it. Returns null if the walk reaches the top without finding one.
    /// </summary>
    private static FileRowItem? FindRowItem(object? source)
    {
        if (source is not global::Avalonia.StyledElement el)
        {
            return null;
        }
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
    /// Rows are created as the virtualizing panel realizes them, so thumbnail work follows the rows
    /// in the tree rather than the whole list. A row whose DataContext is not a FileRowItem is
    /// skipped.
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

    /// <summary>
    /// Counterpart of OnRowAttached: when a row control leaves the tree, its FileRowItem is passed
    /// to RowThumbnailLoader.Detach.
    /// </summary>
    private void OnRowDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        if (sender is not global::Avalonia.Controls.Control c
            || c.DataContext is not FileRowItem row)
        {
            return;
        }
        RowThumbnailLoader.Detach(row);
    }

    /// <summary>
    /// True when the source or any logical ancestor is a CheckBox, so a click on a checkbox's inner
    /// parts still counts. Both row checkboxes and the header select-all box match.
    /// </summary>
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

    /// <summary>
    /// One static template serves every FileTable, but each call builds a new vertical
    /// VirtualizingStackPanel, so no two lists share a panel. Setting orientation at Template
    /// priority lets styles or local values override it.
    /// </summary>
    private static readonly ITemplate<Panel?> RowsPanel = new FuncTemplate<Panel?>(() =>
    {
        var panel = new VirtualizingStackPanel();
        panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
        return panel;
    });

    /// <summary>
    /// Builds the whole visual tree for root. serviceProvider is only forwarded to
    /// LocalizeExtension.ProvideValue, which is why the constructor can pass null. The outer border
    /// holds a DockPanel: the header and scan bar dock to the top, and the list box, added last,
    /// fills the rest.
    /// </summary>
    private static void BuildContent(IServiceProvider serviceProvider, FileTable root)
    {
        // This scope is set on root and completed at the end of the method, which is what lets the
        // constructor's FindControl resolve FileListBox.
        var nameScope = new NameScope();

        var outer = new Border
        {
            BorderThickness = new Thickness(1, 1, 1, 1),
            ClipToBounds = true
        };
        root.Content = outer;
        ApplyValue(outer, Border.BackgroundProperty, FindStaticResource(root, "SurfaceBrush"));
        ApplyValue(outer, Border.BorderBrushProperty, FindStaticResource(root, "LineBrush"));
        ApplyValue(outer, Border.CornerRadiusProperty, FindStaticResource(root, "RadiusMd"));

        var dock = new DockPanel();
        outer.Child = dock;

        // Column header row
        var header = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0)
        };
        DockPanel.SetDock(header, Dock.Top);
        ApplyValue(header, Border.BackgroundProperty, FindStaticResource(root, "SideBrush"));
        ApplyValue(header, Border.BorderBrushProperty, FindStaticResource(root, "LineBrush"));
        ApplyValue(header, Border.CornerRadiusProperty, FindStaticResource(root, "RadiusMdTopInner"));
        dock.Children.Add(header);

        // These widths must match the row grid in BuildRow column for column, or the header labels
        // drift from their cells. Column 1 (thumbnail) has no header and column 8 stays empty.
        var headerGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("24,44,*,52,52,52,64,120,20")
        };
        header.Child = headerGrid;

        var selectAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(selectAll, 0);
        // TwoWay so ticking the box sets AreAllFilesSelected on the host and the box also follows the
        // host's value.
        selectAll.Bind(ToggleButton.IsCheckedProperty, new Binding("AreAllFilesSelected") { Mode = BindingMode.TwoWay });
        headerGrid.Children.Add(selectAll);

        // Sort buttons sit over the row cells they label: 2 name, 3 and 4 the length badges, 5
        // keyword count, 7 status.
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 2, "Name", "FileTable_NameColumn", HorizontalAlignment.Left, null));
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 3, "Title", "FileTable_TitleColumn", HorizontalAlignment.Center, null));
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 4, "Description", "FileTable_DescriptionColumn", HorizontalAlignment.Center, HorizontalAlignment.Center));
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 5, "Keywords", "FileTable_KeywordsColumn", HorizontalAlignment.Center, null));

        // Size is a plain label rather than a sort button, so SortByCommand never receives a size
        // field.
        var sizeHeader = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(sizeHeader, 6);
        ApplyValue(sizeHeader, TextBlock.TextProperty, new LocalizeExtension("FileTable_SizeColumn").ProvideValue(serviceProvider));
        sizeHeader.Classes.Add("header-label");
        headerGrid.Children.Add(sizeHeader);

        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 7, "Status", "FileTable_StatusColumn", HorizontalAlignment.Left, null));

        // Scan progress bar
        var scanBar = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 10, 12, 10)
        };
        DockPanel.SetDock(scanBar, Dock.Top);
        // The bar shows only while IsScanningFiles is true; otherwise the list takes its space.
        scanBar.Bind(Visual.IsVisibleProperty, new Binding("IsScanningFiles"));
        ApplyValue(scanBar, Border.BackgroundProperty, FindStaticResource(root, "SurfaceBrush"));
        ApplyValue(scanBar, Border.BorderBrushProperty, FindStaticResource(root, "LineBrush"));
        dock.Children.Add(scanBar);

        var scanGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        scanBar.Child = scanGrid;

        var progress = new ProgressBar
        {
            IsIndeterminate = true,
            Width = 80,
            Height = 4,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        Grid.SetColumn(progress, 0);
        scanGrid.Children.Add(progress);

        var scanText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(scanText, 1);
        ApplyValue(scanText, TextBlock.ForegroundProperty, FindStaticResource(root, "Ink2Brush"));
        // The line reads: localized scanning label, a space, a separator run, a space, then
        // ProgressText from the view model.
        var inlines = scanText.Inlines!;
        var scanningRun = new Run();
        ApplyValue(scanningRun, Run.TextProperty, new LocalizeExtension("FileTable_Scanning").ProvideValue(serviceProvider));
        inlines.Add(scanningRun);
        inlines.Add(" ");
        inlines.Add(new Run { Text = " · " });
        inlines.Add(" ");
        var statusRun = new Run();
        statusRun.Bind(Run.TextProperty, new Binding("ProgressText"));
        inlines.Add(statusRun);
        scanGrid.Children.Add(scanText);

        // Bound to CancelScanCommand on the data context; it is visible only while the scan bar
        // is.
        var cancelButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(cancelButton, 2);
        ApplyValue(cancelButton, StyledElement.ThemeProperty, FindStaticResource(root, "Btn"));
        cancelButton.Classes.Add("sm");
        ApplyValue(cancelButton, ContentControl.ContentProperty, new LocalizeExtension("Common_Cancel").ProvideValue(serviceProvider));
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelScanCommand"));
        scanGrid.Children.Add(cancelButton);

        // File list
        var fileListBox = new ListBox
        {
            Name = "FileListBox",
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            SelectionMode = SelectionMode.Single
        };
        nameScope.Register("FileListBox", fileListBox);
        fileListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
        fileListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFile") { Mode = BindingMode.OneWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(fileListBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(fileListBox, ScrollBarVisibility.Auto);
        // Direct | Bubble makes each handler fire for events raised on the list box itself and for
        // those bubbling up from rows and their children.
        fileListBox.AddHandler(SelectingItemsControl.SelectionChangedEvent, root.OnListBoxSelectionChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        fileListBox.AddHandler(InputElement.KeyDownEvent, root.OnListBoxKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Removing the ListBoxItem padding, margin and background lets the row Border fill the
        // item and lets the hover and selected styles below show through.
        var itemStyle = new Style(x => x.OfType<ListBoxItem>());
        itemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        itemStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        fileListBox.Styles.Add(itemStyle);

        // Hover and selection colour the ContentPresenter inside the item template, not the item
        // itself, so the colour draws under the row content.
        var hoverStyle = new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, FindStaticResource(root, "HoverBrush")));
        fileListBox.Styles.Add(hoverStyle);

        var selectedStyle = new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>());
        selectedStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, FindStaticResource(root, "SideBrush")));
        fileListBox.Styles.Add(selectedStyle);

        // Every row Border gets a bottom divider; BuildRow sets its brush from LineBrush.
        var rowStyle = new Style(x => x.OfType<Border>().Class("row"));
        rowStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        fileListBox.Styles.Add(rowStyle);

        // NthLastChild(0, 1) matches only the item in the last position, whose corners are rounded
        // to fit the outer border's bottom.
        var lastItemStyle = new Style(x => x.OfType<ListBoxItem>().NthLastChild(0, 1));
        lastItemStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource(root, "RadiusMdBottomInner")));
        fileListBox.Styles.Add(lastItemStyle);

        // The last row also drops its divider, since the outer border already draws a line there.
        var lastRowStyle = new Style(x => x.OfType<ListBoxItem>().NthLastChild(0, 1).Descendant().OfType<Border>().Class("row"));
        lastRowStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        fileListBox.Styles.Add(lastRowStyle);

        // ItemsPanel and ItemTemplate are RowsPanel and BuildRow; each row is made fresh for every
        // FileRowItem.
        fileListBox.ItemsPanel = RowsPanel;
        // Both template arguments are ignored because BuildRow reads everything through bindings
        // on the item's data context. It is an instance call because the row handlers use this
        // FileTable's anchor and thumbnail service.
        fileListBox.ItemTemplate = new FuncDataTemplate<FileRowItem>((_, _) => root.BuildRow());
        dock.Children.Add(fileListBox);

        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one header button whose CommandParameter is the field name, so SortByCommand receives
    /// e.g. "Title"; the indicator beside the label compares that same name with SortColumn.
    /// </summary>
    private static Button CreateSortButton(
        IServiceProvider serviceProvider,
        FileTable root,
        int column,
        string field,
        string labelKey,
        HorizontalAlignment contentAlignment,
        HorizontalAlignment? panelAlignment)
    {
        var button = new Button
        {
            CommandParameter = field,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = contentAlignment
        };
        Grid.SetColumn(button, column);
        ApplyValue(button, StyledElement.ThemeProperty, FindStaticResource(root, "SortHeaderButton"));
        // SortByCommand is resolved from the header's data context, the same QueueViewModel that
        // feeds the list.
        button.Bind(Button.CommandProperty, new Binding("SortByCommand"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        // When no panel alignment is given, the panel keeps its default alignment and
        // contentAlignment alone places it; only Description passes one, centring label and
        // indicator.
        if (panelAlignment.HasValue)
            panel.HorizontalAlignment = panelAlignment.Value;
        button.Content = panel;

        var label = new TextBlock();
        ApplyValue(label, TextBlock.TextProperty, new LocalizeExtension(labelKey).ProvideValue(serviceProvider));
        label.Classes.Add("header-label");
        panel.Children.Add(label);

        var indicator = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
        indicator.Classes.Add("xs");
        indicator.Classes.Add("sort-indicator");
        var indicatorBinding = new MultiBinding
        {
            Converter = FindStaticResource(root, "SortIndicator") as IMultiValueConverter,
            ConverterParameter = field
        };
        // The converter takes the sort column and whether the sort is descending.
        indicatorBinding.Bindings.Add(new Binding("SortColumn"));
        indicatorBinding.Bindings.Add(new Binding("!SortAscending"));
        indicator.Bind(PathIcon.DataProperty, indicatorBinding);
        panel.Children.Add(indicator);

        return button;
    }

    /// <summary>
    /// Searches root's own resource lookup first, then the application's. BuildContent calls this
    /// from the constructor, before root has a parent, which is why the application resources are
    /// searched as well. With no match it returns UnsetValue, which ApplyValue hands to SetValue.
    /// </summary>
    private static object? FindStaticResource(FileTable root, string key)
    {
        if (root.TryFindResource(key, out var value))
            return value;
        if (Application.Current is { } app && app.TryFindResource(key, out value))
            return value;
        return AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// A value that is a binding, whether it came from a resource or from LocalizeExtension, is
    /// bound so it keeps updating. Anything else, UnsetValue included, is set directly.
    /// </summary>
    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Row builders use this instance lookup instead of FindStaticResource, so unlike the header
    /// code there is no explicit application fallback here.
    /// </summary>
    private object? Res(string key) => this.FindResource(key);

    /// <summary>
    /// Binds a path on the shared LocalizationService instance instead of the data context.
    /// Multi-bindings add it as an extra input so their converters run again when the language
    /// changes.
    /// </summary>
    private static Binding Localized(string path) =>
        new Binding(path) { Source = LocalizationService.Instance };

    /// <summary>
    /// Builds one row; its data context supplies the bound values.
    /// </summary>
    private Control BuildRow()
    {
        // A new row is built for each item, and its press, attach and detach handlers belong to
        // that row instance alone.
        var row = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Height = 44,
            Padding = new Thickness(12, 0, 12, 0),
        };
        row.Classes.Add("row");
        row.SetValue(Border.BorderBrushProperty, Res("LineBrush"));
        // Direct | Bubble catches presses from the row's children, the checkbox included, before
        // the enclosing ListBoxItem handles them.
        row.AddHandler(PointerPressedEvent, OnRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        row.AttachedToVisualTree += OnRowAttached;
        row.DetachedFromVisualTree += OnRowDetached;

        // Column indexes used below depend on this order: 0 check, 1 thumbnail, 2 names (star
        // width), 3 and 4 length badges, 5 keyword count, 6 size, 7 status. Column 8 is left empty as
        // trailing space.
        var grid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("24,44,*,52,52,52,64,120,20"),
        };
        row.Child = grid;

        // Selection
        var check = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(check, 0);
        // Ties the checkbox to the row's IsSelected, the same flag that Enter and Shift range
        // marking set.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        grid.Children.Add(check);

        // Thumbnail with video placeholder
        var thumbFrame = new Border
        {
            Width = 36,
            Height = 28,
            Margin = new Thickness(4, 0, 4, 0),
            ClipToBounds = true,
        };
        Grid.SetColumn(thumbFrame, 1);
        thumbFrame.SetValue(Border.CornerRadiusProperty, Res("RadiusXs"));
        grid.Children.Add(thumbFrame);

        // Children stack in order with later ones on top: the gradient placeholder, the play glyph
        // shown only for videos, then the image, which covers both once Thumbnail is non-null.
        var thumbPanel = new Panel();
        thumbFrame.Child = thumbPanel;

        var topStop = new GradientStop { Offset = 0 };
        topStop.SetValue(GradientStop.ColorProperty, Res("VideoPlaceholderTopColor"));
        var bottomStop = new GradientStop { Offset = 1 };
        bottomStop.SetValue(GradientStop.ColorProperty, Res("VideoPlaceholderBottomColor"));
        var placeholderBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        placeholderBrush.GradientStops.Add(topStop);
        placeholderBrush.GradientStops.Add(bottomStop);
        thumbPanel.Children.Add(new Border { Background = placeholderBrush });

        var glyph = new PathIcon
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.Classes.Add("xxs");
        glyph.Classes.Add("video-glyph");
        glyph.SetValue(PathIcon.DataProperty, Res("IconPlay"));
        glyph.Bind(IsVisibleProperty, new Binding("IsVideo"));
        thumbPanel.Children.Add(glyph);

        var thumb = new Image { Stretch = Stretch.UniformToFill };
        thumb.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        // Hiding the image while Thumbnail is null lets the placeholder and glyph show until a
        // thumbnail is set.
        thumb.Bind(IsVisibleProperty, new Binding("Thumbnail") { Converter = ObjectConverters.IsNotNull });
        thumbPanel.Children.Add(thumb);

        // Name and title
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(names, 2);
        grid.Children.Add(names);

        var fileName = new TextBlock { FontSize = 12 };
        fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
        fileName.SetValue(TextBlock.FontFamilyProperty, Res("JetBrainsMono"));
        fileName.SetValue(TextBlock.ForegroundProperty, Res("InkBrush"));
        names.Children.Add(fileName);

        // The generated title is trimmed with an ellipsis to fit the star-width column; the file
        // name above is not trimmed.
        var title = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("GeneratedTitle"));
        title.SetValue(TextBlock.ForegroundProperty, Res("Ink2Brush"));
        names.Children.Add(title);

        // Length checks
        grid.Children.Add(BuildLengthBadge(3, "TitleLengthSeverity", "TitleLengthText", "TitleLength", "TitleOverLimit"));
        grid.Children.Add(BuildLengthBadge(4, "DescriptionLengthSeverity", "DescriptionLengthText", "DescriptionLength", "DescriptionOverLimit"));

        // Keyword count and size
        grid.Children.Add(BuildMonoCell(5, new Binding("KeywordCount") { FallbackValue = "—", TargetNullValue = "—" }));
        grid.Children.Add(BuildMonoCell(6, new Binding("SizeText")));

        // Status
        var status = new Border
        {
            Padding = new Thickness(6, 3, 6, 3),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(status, 7);
        status.SetValue(Border.CornerRadiusProperty, Res("RadiusXs"));
        // The background here, the dot fill and the text colour all come from Status through
        // converters, so one status change recolours the whole badge.
        status.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)Res("StatusToBackground"),
        });
        var statusTip = new MultiBinding { Converter = (IMultiValueConverter?)Res("StatusToTooltip") };
        // The tooltip converter receives its inputs in this order: Status, ErrorMessage, then the
        // language text.
        statusTip.Bindings.Add(new Binding("Status"));
        statusTip.Bindings.Add(new Binding("ErrorMessage"));
        // The language binding is included so the tooltip is recomputed when Text
        // changes, even though Status itself stays the same.
        statusTip.Bindings.Add(Localized("Text"));
        status.Bind(ToolTip.TipProperty, statusTip);
        grid.Children.Add(status);

        var statusContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        status.Child = statusContent;

        var dot = new Ellipse { Width = 6, Height = 6, VerticalAlignment = VerticalAlignment.Center };
        dot.Bind(Shape.FillProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)Res("StatusToForeground"),
        });
        statusContent.Children.Add(dot);

        var statusText = new TextBlock { FontSize = 11, FontWeight = FontWeight.Medium };
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)Res("StatusToForeground"),
        });
        // Same idea as the tooltip: the label is re-evaluated when Text changes.
        var statusLabel = new MultiBinding { Converter = (IMultiValueConverter?)Res("StatusToText") };
        statusLabel.Bindings.Add(new Binding("Status"));
        statusLabel.Bindings.Add(Localized("Text"));
        statusText.Bind(TextBlock.TextProperty, statusLabel);
        statusContent.Children.Add(statusText);

        return row;
    }

    /// <summary>
    /// Builds a badge coloured by severity, with the length text as its content. The tooltip
    /// converter receives severity, length, the count over the limit and language, in that order.
    /// </summary>
    private Border BuildLengthBadge(int column, string severityPath, string textPath, string lengthPath, string overLimitPath)
    {
        var badge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, column);
        badge.SetValue(Border.CornerRadiusProperty, Res("RadiusXs"));
        // Severity drives both this background and the text foreground below, through matching
        // converters.
        badge.Bind(Border.BackgroundProperty, new Binding(severityPath)
        {
            Converter = (IValueConverter?)Res("LengthSeverityToBackground"),
        });

        var tip = new MultiBinding { Converter = (IMultiValueConverter?)Res("LengthSeverityToTooltip") };
        tip.Bindings.Add(new Binding(severityPath));
        tip.Bindings.Add(new Binding(lengthPath));
        tip.Bindings.Add(new Binding(overLimitPath));
        tip.Bindings.Add(Localized("Text"));
        badge.Bind(ToolTip.TipProperty, tip);

        var text = new TextBlock { FontSize = 12 };
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        text.SetValue(TextBlock.FontFamilyProperty, Res("JetBrainsMono"));
        text.Bind(TextBlock.ForegroundProperty, new Binding(severityPath)
        {
            Converter = (IValueConverter?)Res("LengthSeverityToForeground"),
        });
        badge.Child = text;

        return badge;
    }

    /// <summary>
    /// Builds a centred, monospaced cell in Ink2Brush whose text comes from the given binding;
    /// BuildRow uses it for the keyword count and the size.
    /// </summary>
    private TextBlock BuildMonoCell(int column, Binding textBinding)
    {
        var cell = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, textBinding);
        cell.SetValue(TextBlock.FontFamilyProperty, Res("JetBrainsMono"));
        cell.SetValue(TextBlock.ForegroundProperty, Res("Ink2Brush"));
        return cell;
    }
}
