using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdazo.Markup;
using Valdazo.Models;

namespace Valdazo.Views.Controls;

public partial class FileTable : UserControl
{
    private static void BuildContent(IServiceProvider serviceProvider, FileTable root)
    {
        // A fresh scope holds the names made here; FileListBox is the only entry registered.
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

        var headerGrid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("24,44,*,52,52,52,64,120,20")
        };
        header.Child = headerGrid;

        var selectAll = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(selectAll, 0);
        // TwoWay so ticking the box sets IsAllSelected on the host and the box also follows the
        // host's value.
        selectAll.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAllSelected") { Mode = BindingMode.TwoWay });
        headerGrid.Children.Add(selectAll);

        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 2, "Name", "FileTable_NameColumn", HorizontalAlignment.Left, null));
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 3, "Title", "FileTable_TitleColumn", HorizontalAlignment.Center, null));
        // Only Description passes a panel alignment, which centers the label and indicator
        // together inside the button.
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 4, "Description", "FileTable_DescriptionColumn", HorizontalAlignment.Center, HorizontalAlignment.Center));
        headerGrid.Children.Add(CreateSortButton(serviceProvider, root, 5, "Keywords", "FileTable_KeywordsColumn", HorizontalAlignment.Center, null));

        // Size is a plain label, not a sort button, so it cannot sort the list.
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
        // The bar shows only while IsScanning is true; otherwise the list takes its space.
        scanBar.Bind(Visual.IsVisibleProperty, new Binding("IsScanning"));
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
        var inlines = scanText.Inlines!;
        var scanningRun = new Run();
        ApplyValue(scanningRun, Run.TextProperty, new LocalizeExtension("FileTable_Scanning").ProvideValue(serviceProvider));
        inlines.Add(scanningRun);
        // The result reads "<Scanning> · <status>", with plain spaces around the separator run.
        inlines.Add(" ");
        inlines.Add(new Run { Text = " · " });
        inlines.Add(" ");
        var statusRun = new Run();
        statusRun.Bind(Run.TextProperty, new Binding("ScanStatusText"));
        inlines.Add(statusRun);
        scanGrid.Children.Add(scanText);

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
        fileListBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("CachedFiles"));
        // OneWay so the list shows the host's SelectedFile without writing back; user choices go
        // to the host only through OnListBoxSelectionChanged.
        fileListBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedFile") { Mode = BindingMode.OneWay });
        ScrollViewer.SetHorizontalScrollBarVisibility(fileListBox, ScrollBarVisibility.Disabled);
        ScrollViewer.SetVerticalScrollBarVisibility(fileListBox, ScrollBarVisibility.Auto);
        // Direct and Bubble both let the handler catch selection changes raised on the list itself
        // and those bubbling up from inside it.
        fileListBox.AddHandler(SelectingItemsControl.SelectionChangedEvent, root.OnListBoxSelectionChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        fileListBox.AddHandler(InputElement.KeyDownEvent, root.OnListBoxKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var itemStyle = new Style(x => x.OfType<ListBoxItem>());
        itemStyle.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
        itemStyle.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
        // Item backgrounds stay transparent; the hover and selected colors are set on the inner
        // ContentPresenter instead.
        itemStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)));
        itemStyle.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        fileListBox.Styles.Add(itemStyle);

        var hoverStyle = new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>());
        hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, FindStaticResource(root, "HoverBrush")));
        fileListBox.Styles.Add(hoverStyle);

        var selectedStyle = new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>());
        selectedStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, FindStaticResource(root, "SideBrush")));
        fileListBox.Styles.Add(selectedStyle);

        // Rows carrying the "row" class get a bottom line that acts as a separator between
        // entries.
        var rowStyle = new Style(x => x.OfType<Border>().Class("row"));
        rowStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)));
        fileListBox.Styles.Add(rowStyle);

        // NthLastChild(0, 1) matches only the last item; its rounded bottom corners follow the
        // outer border so a hovered or selected last row does not paint past the curve.
        var lastItemStyle = new Style(x => x.OfType<ListBoxItem>().NthLastChild(0, 1));
        lastItemStyle.Setters.Add(new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource(root, "RadiusMdBottomInner")));
        fileListBox.Styles.Add(lastItemStyle);

        // Takes away the bottom separator on the last row so it does not draw a line on top of the
        // outer border's bottom edge.
        var lastRowStyle = new Style(x => x.OfType<ListBoxItem>().NthLastChild(0, 1).Descendant().OfType<Border>().Class("row"));
        lastRowStyle.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0)));
        fileListBox.Styles.Add(lastRowStyle);

        // ItemsPanel and ItemTemplate are built by CreateItemsPanel and CreateFileRow; each row is
        // made fresh for every FileRowItem.
        fileListBox.ItemsPanel = new FuncTemplate<Panel?>(CreateItemsPanel);
        fileListBox.ItemTemplate = new FuncDataTemplate<FileRowItem>((_, _) => CreateFileRow());
        dock.Children.Add(fileListBox);

        // The scope is attached to the root and completed only once every named element is
        // registered, so a lookup of "FileListBox" through the root finds the list after the
        // build.
        NameScope.SetNameScope(root, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one header button whose CommandParameter is the field name, so SortCommand receives
    /// e.g. "Title"; the indicator beside the label compares that same name with SortField.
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
        button.Bind(Button.CommandProperty, new Binding("SortCommand"));

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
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
        indicatorBinding.Bindings.Add(new Binding("SortField"));
        // Both inputs bind SortField, so the converter only ever sees the current sort field twice
        // and compares it with the ConverterParameter; any direction or other state must reach it
        // some other way.
        indicatorBinding.Bindings.Add(new Binding("SortField"));
        indicator.Bind(PathIcon.DataProperty, indicatorBinding);
        panel.Children.Add(indicator);

        return button;
    }

    /// <summary>
    /// Looks up the control's own resources first and then the application's, so a resource defined
    /// on the control overrides an application-wide one.
    /// </summary>
    private static object? FindStaticResource(FileTable root, string key)
    {
        if (root.TryFindResource(key, out var value))
            return value;
        if (Application.Current is { } app && app.TryFindResource(key, out value))
            return value;
        // With no match in the control or the application, UnsetValue is returned, and SetValue
        // with it leaves the property at its default rather than throwing.
        return AvaloniaProperty.UnsetValue;
    }

    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // Localized text and some resources arrive as bindings rather than plain values, so they
        // must be bound to the property; setting them directly would store the binding object
        // itself.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
