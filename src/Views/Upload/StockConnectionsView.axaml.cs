/*
 * Builds in code a page that lists preset and custom stock connections and shows an editing form
 * for the selected one, and it ties the view model's Attach and Detach calls to the control being
 * on screen. InitializeComponent adds two resources, then the styles, then the visual tree. The
 * form is not built up front: a data template creates a new form whenever the bound Form value is
 * a StockConnectionFormViewModel. Selection moves from the lists to the view model only through
 * OnListSelectionChanged, because SelectedItem is bound one way. Closing the host window commits
 * the open form.
 */
using System;
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdazo.Converters;
using Valdazo.Markup;
using Valdazo.Services;
using Valdazo.Services.Upload;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload;

/// <summary>
/// UserControl listing the stock connections, with the form configuration of the selected one.
/// </summary>
public partial class StockConnectionsView : UserControl
{
    /// <summary>
    /// An empty provider handed to LocalizeExtension.ProvideValue and ChipRootBuilder.Build, which
    /// are called from code here with no markup context. It is static, so every instance of the
    /// view shares it.
    /// </summary>
    private static readonly IServiceProvider EmptyServices = new ServiceContainer();

    /// <summary>
    /// Both lists are assigned in InitializeComponent and stay null until then.
    /// OnListSelectionChanged compares the sender with PresetList by reference to tell which list
    /// raised the event.
    /// </summary>
    private ListBox PresetList = null!;
    private ListBox CustomList = null!;
    /// <summary>
    /// The view model that has had Attach called on it. Connect keeps this field in step so that
    /// each Attach is later matched by one Detach.
    /// </summary>
    private StockConnectionsViewModel? _viewModel;
    /// <summary>
    /// True only between attaching to and detaching from the visual tree. While it is false,
    /// DataContext changes attach nothing, and OnAttachedToVisualTree picks up the current
    /// DataContext when the view arrives.
    /// </summary>
    private bool _onScreen;
    /// <summary>
    /// The window whose Closing event was subscribed. It is kept so that detaching unsubscribes
    /// from that same window.
    /// </summary>
    private Window? _window;

    public StockConnectionsView()
    {
        // There is no XAML loader call; the resources, styles and controls are all created by the
        // method of the same name below.
        InitializeComponent();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        // Design previews skip the whole hookup, so no view model is attached and no window event
        // is subscribed.
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        _onScreen = true;
        // When the top level is not a Window, the cast gives null and no closing hook is added.
        // The rest of the attach still runs.
        _window = TopLevel.GetTopLevel(this) as Window;
        if (_window is not null)
        {
            _window.Closing += OnWindowClosing;
        }
        // A DataContext of any other type passes null here, which only detaches whatever view
        // model was attached before.
        Connect(DataContext as StockConnectionsViewModel);
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            return;
        }

        // This is cleared before detaching, so a DataContext change that arrives while the view is
        // off screen is ignored until the next attach.
        _onScreen = false;
        if (_window is not null)
        {
            _window.Closing -= OnWindowClosing;
        }
        _window = null;
        // The DataContext itself is kept. Attaching to the tree again calls Attach on the same
        // view model once more.
        Connect(null);
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // While the view is off screen the new DataContext is only remembered by the base class;
        // OnAttachedToVisualTree reads it later.
        if (Avalonia.Controls.Design.IsDesignMode || !_onScreen)
        {
            return;
        }

        Connect(DataContext as StockConnectionsViewModel);
    }

    /// <summary>
    /// Swaps the attached view model, detaching the old one before attaching the new one, so the
    /// two are never attached at the same time.
    /// </summary>
    private void Connect(StockConnectionsViewModel? viewModel)
    {
        // A repeated attach, or a DataContext reset to the same object, returns here and so avoids
        // a needless Detach followed by Attach on one view model.
        if (ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        _viewModel?.Detach();
        _viewModel = viewModel;
        viewModel?.Attach();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Runs before the window closes so that text edits not yet stored reach the view model.
        // The close itself is never cancelled here.
        _viewModel?.CommitForm();
    }

    private void OnListSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Without an attached view model there is nothing to update. The pattern also drops events
        // whose sender is not a ListBox.
        if (_viewModel is not { } viewModel || sender is not ListBox list)
        {
            return;
        }

        // A row was picked. It goes to SelectRowCommand unless it already is the view model's
        // selection, which is the case when the one-way binding itself pushed that selection into
        // the list.
        if (list.SelectedItem is StockConnectionListItem choice)
        {
            if (choice != viewModel.SelectedItem)
            {
                viewModel.SelectRowCommand.Execute(choice);
            }

            return;
        }

        // Reaching here means the list holds no row as its SelectedItem, for instance after a row
        // was deselected or its items source was replaced. Each list has its own remembered item
        // in the view model and its own rows.
        var carried = ReferenceEquals(list, PresetList) ? viewModel.SelectedPresetItem : viewModel.SelectedCustomItem;
        var rows = ReferenceEquals(list, PresetList) ? viewModel.PresetItems : viewModel.CustomItems;
        // The remembered item is put back only if it is still one of the list's rows, because a
        // one-way binding pushes again only when its source property changes. If that item has
        // been removed, the list is left without a selection.
        if (carried is not null && rows.Contains(carried))
        {
            list.SelectedItem = carried;
        }
    }

    /// <summary>
    /// Builds the whole view in code. The two resources are added first because
    /// CreateConnectionList looks up StockRow and the form's multibinding looks up
    /// EditorialSummaryToText through this control. The page is a vertical stack inside a
    /// ScrollViewer with horizontal scrolling off: a keychain note, an FTP info note, then a grid
    /// whose columns are the 320-wide list card, a 16-wide gap and the form host. Last, a NameScope
    /// registers both lists by name and is completed.
    /// </summary>
    private void InitializeComponent()
    {
        Resources.Add("EditorialSummaryToText", CreateEditorialSummaryConverter());
        Resources.Add("StockRow", CreateConnectionItemTemplate());

        AddStyles();

        var keychainIcon = new PathIcon { VerticalAlignment = VerticalAlignment.Center };
        keychainIcon.SetValue(PathIcon.DataProperty, FindStaticResource("IconLock"));
        keychainIcon.Classes.Add("sm");
        keychainIcon.SetValue(TemplatedControl.ForegroundProperty, FindStaticResource("DefaultText"));

        var keychainNote = new TextBlock
        {
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(keychainNote, 1);
        SetLocalized(keychainNote, TextBlock.TextProperty, "Stocks_KeychainNote");
        keychainNote.SetValue(TextBlock.ForegroundProperty, FindStaticResource("DefaultText"));

        var keychainRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 6,
            Children = { keychainIcon, keychainNote }
        };

        var infoIcon = new PathIcon();
        infoIcon.SetValue(PathIcon.DataProperty, FindStaticResource("IconInfo"));

        var ftpInfo = new TextBlock();
        Grid.SetColumn(ftpInfo, 1);
        SetLocalized(ftpInfo, TextBlock.TextProperty, "Stocks_FtpInfo");

        var ftpNote = new Border
        {
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { infoIcon, ftpInfo }
            }
        };
        ftpNote.Classes.Add("note");

        var presetsHeader = new TextBlock { Margin = new Thickness(10, 0, 0, 2) };
        presetsHeader.Classes.Add("section-title");
        SetLocalized(presetsHeader, TextBlock.TextProperty, "Stocks_PresetsHeader");

        PresetList = CreateConnectionList("PresetList", "PresetItems", "SelectedPresetItem");

        var customHeader = new TextBlock { Margin = new Thickness(10, 12, 0, 2) };
        customHeader.Classes.Add("section-title");
        SetLocalized(customHeader, TextBlock.TextProperty, "Stocks_CustomHeader");

        CustomList = CreateConnectionList("CustomList", "CustomItems", "SelectedCustomItem");

        var addTitle = new TextBlock { FontSize = 13, FontWeight = FontWeight.SemiBold };
        SetLocalized(addTitle, TextBlock.TextProperty, "Stocks_AddCustomServer");
        addTitle.SetValue(TextBlock.ForegroundProperty, FindStaticResource("InkBrush"));

        var addHint = new TextBlock { FontSize = 11 };
        SetLocalized(addHint, TextBlock.TextProperty, "Stocks_AddCustomServerHint");
        addHint.SetValue(TextBlock.FontFamilyProperty, FindStaticResource("JetBrainsMono"));
        addHint.SetValue(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush"));

        var addButton = new Button
        {
            Content = new StackPanel { Spacing = 1, Children = { addTitle, addHint } }
        };
        addButton.Classes.Add("add-row");
        addButton.Bind(Button.CommandProperty, new Binding("AddCustomServerCommand"));

        var card = new Border
        {
            Padding = new Thickness(10, 14),
            Child = new StackPanel
            {
                Spacing = 6,
                Children = { presetsHeader, PresetList, customHeader, CustomList, addButton }
            }
        };
        card.Classes.Add("card");

        var listColumn = new StackPanel { Spacing = 16, Children = { card } };
        Grid.SetColumn(listColumn, 0);

        var formHost = new ContentControl
        {
            VerticalAlignment = VerticalAlignment.Top,
            ContentTemplate = new FuncDataTemplate<StockConnectionFormViewModel>((_, _) => CreateConnectionForm())
        };
        Grid.SetColumn(formHost, 2);
        formHost.Bind(ContentControl.ContentProperty, new Binding("Form"));

        var connections = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("320,16,*"),
            Children = { listColumn, formHost }
        };

        var page = new StackPanel
        {
            Spacing = 12,
            Children = { keychainRow, ftpNote, connections }
        };
        page.SetValue(MarginProperty, FindStaticResource("PageMargin"));

        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = page
        };

        var nameScope = new NameScope();
        nameScope.Register("PresetList", PresetList);
        nameScope.Register("CustomList", CustomList);
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Builds one connection list: itemsPath feeds its rows and selectedPath feeds its selection
    /// one way. Each row is built from the StockRow template.
    /// </summary>
    private ListBox CreateConnectionList(string name, string itemsPath, string selectedPath)
    {
        var list = new ListBox { Name = name, SelectionMode = SelectionMode.Single };
        list.Classes.Add("conn");
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.OneWay });
        // Scrolling inside the list is switched off. The list sits in a vertical StackPanel in the
        // card, so it takes the height of all its rows and the page's ScrollViewer does the
        // scrolling.
        ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        // StockRow must already be in Resources; InitializeComponent adds it before any list is
        // created.
        list.SetValue(ItemsControl.ItemTemplateProperty, FindStaticResource("StockRow"));
        // Selection changes are handled in code rather than by a TwoWay binding: SelectedItem
        // is bound OneWay, so picking a row never writes back to SelectedPresetItem or
        // SelectedCustomItem on its own. Direct plus Bubble also catches the event when it is
        // raised on the list itself.
        list.AddHandler(SelectingItemsControl.SelectionChangedEvent, OnListSelectionChanged,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        return list;
    }

    /// <summary>
    /// Registers the view's styles by class. Brushes, radii and fonts are looked up once, when each
    /// setter is created, so a resource replaced later does not reach these setters.
    /// </summary>
    private void AddStyles()
    {
        // One hand cursor is shared by the list items, the add-row button and the chips.
        var hand = new Cursor(StandardCursorType.Hand);
        // A fully transparent brush (its alpha byte is zero). The conn lists and the add-row
        // button use it so that the card's surface shows through them.
        var clear = new ImmutableSolidColorBrush(0x00FFFFFFu);

        // Small, bold, letter-spaced accent text used for the Presets and Custom list headers.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("section-title"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("AccentBrush")),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LetterSpacingProperty, 1.5)
            }
        });

        // The bordered surface used both for the list card and for the form.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, FindStaticResource("LineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, FindStaticResource("RadiusMd"))
            }
        });

        // A small pill used for the kind tag, the Edited tag and the account tag in rows. The two
        // styles after it set the text inside the pill.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tag"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("MutedFillBrush")),
                new Setter(Border.CornerRadiusProperty, FindStaticResource("RadiusXs")),
                new Setter(Border.PaddingProperty, new Thickness(5, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("tag").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink2Brush"))
            }
        });

        // Accent variant of the tag. In this view it is used only for the account tag on list
        // rows.
        Styles.Add(new Style(x => x.OfType<Border>().Class("tag").Class("accent"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<Border>().Class("tag").Class("accent").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("AccentInkBrush"))
            }
        });

        // Left-hand labels of form fields; Field applies this class to every label it creates.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("key"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        // Wrapped value text, such as the settings summary, the editorial summary and the remove
        // confirmation.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("value"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("InkBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });

        // The class Message gives its lines: red wrapped text for validation errors and warnings.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("error"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });

        // The test line also carries the status class, so it is normally 11pt muted text. It turns
        // red only while HintIsError adds the failed class.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("test-line").Class("failed"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush"))
            }
        });

        // Removes the list's own background, border and padding so that it blends into the card.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
            }
        });

        // MinHeight 0 lets the 10 by 7 padding decide how tall a row is.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource("RadiusSm")),
                new Setter(InputElement.CursorProperty, hand)
            }
        });

        // A ListBoxItem's fill is painted on PART_ContentPresenter inside its template, so hover
        // and selection fills, and the rounded corners that go with them, target that part.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>()
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.CornerRadiusProperty, FindStaticResource("RadiusSm"))
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("SideBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":selected")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
            }
        });

        // The selected fill is repeated for the combined selected-and-hovered state so that
        // hovering over the selected row does not replace its accent with the hover fill.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
            }
        });

        // In the same way, a selected row that has focus keeps the accent fill.
        Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":focus")
            .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
            }
        });

        // Rows whose IsCopy is true get the copy class from BuildConnectionRow and are indented 16
        // from the left.
        Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("copy"))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(16, 0, 0, 0))
            }
        });

        // Base look of a row's status text. The following styles recolor it according to the class
        // that StatusEquals switches on.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });

        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("status").Class("connected"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("AccentInkBrush"))
            }
        });

        // Replaces the Button template with CreateItemContainerTemplate, so the add button has no
        // button chrome and lines up with the list rows above it through the same padding, margin
        // and radius.
        Styles.Add(new Style(x => x.OfType<Button>().Class("add-row"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, clear),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource("RadiusSm")),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(TemplatedControl.TemplateProperty, CreateItemContainerTemplate())
            }
        });

        // These target the Border named "Root" in the custom add-row template, so that name
        // must stay in CreateItemContainerTemplate.
        Styles.Add(new Style(x => x.OfType<Button>().Class("add-row").Class(":pointerover")
            .Template().OfType<Border>().Name("Root"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("SideBrush"))
            }
        });

        // The fill shown while the add button is pressed.
        Styles.Add(new Style(x => x.OfType<Button>().Class("add-row").Class(":pressed")
            .Template().OfType<Border>().Name("Root"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("MutedFillBrush"))
            }
        });

        // A single style covers both failure states, so login-failed and failed statuses get the
        // same danger color.
        Styles.Add(new Style(x => Selectors.Or(
            x.OfType<TextBlock>().Class("status").Class("login-failed"),
            x.OfType<TextBlock>().Class("status").Class("failed")))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush"))
            }
        });

        // Pill-shaped toggle used for the file-format chips. Its template comes from
        // CreateChipTemplate, and the following styles reach the template's Root border by that
        // name.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chip"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, FindStaticResource("SurfaceBrush")),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("Ink2Brush")),
                new Setter(TemplatedControl.BorderBrushProperty, FindStaticResource("LineBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, FindStaticResource("RadiusPill")),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.FontFamilyProperty, FindStaticResource("JetBrainsMono")),
                new Setter(InputElement.CursorProperty, hand),
                new Setter(TemplatedControl.TemplateProperty, CreateChipTemplate())
            }
        });

        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chip").Class(":pointerover")
            .Template().OfType<Border>().Name("Root"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("SideBrush"))
            }
        });

        // A checked chip changes its text color here; its fill and border change through the
        // template's Root border in the next style.
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chip").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource("AccentInkBrush"))
            }
        });

        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chip").Class(":checked")
            .Template().OfType<Border>().Name("Root"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, FindStaticResource("AccentSoftBrush")),
                new Setter(Border.BorderBrushProperty, FindStaticResource("AccentSoftBorderBrush"))
            }
        });

        // Makes the settings expander and its content span the full width of the form.
        Styles.Add(new Style(x => x.OfType<Expander>().Class("settings"))
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
    }

    /// <summary>
    /// TryFindResource walks up from this control. While the control is being built it has no
    /// parent yet, so keys that exist only at application level come from the fallback. When a key
    /// is found nowhere, the result is null.
    /// </summary>
    private object? FindStaticResource(string key)
    {
        if (this.TryFindResource(key, out var value))
            return value;
        return Application.Current?.FindResource(key);
    }

    /// <summary>
    /// The extension's result is bound when it is an IBinding; any other result is set once as a
    /// fixed value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new LocalizeExtension(key).ProvideValue(EmptyServices);
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// The form of the selected connection, with the form view model as its data context. Text
    /// fields are stored by Save, by a test, or when the form is left; switches, chips, protocol
    /// and mode are stored as they are clicked.
    /// </summary>
    private Control CreateConnectionForm()
    {
        // The form header: the connection's Title, followed by a kind tag with KindTag as its
        // text.
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.SetValue(TextBlock.ForegroundProperty, FindStaticResource("InkBrush"));

        var kindText = new TextBlock();
        kindText.Bind(TextBlock.TextProperty, new Binding("KindTag"));
        var kind = new Border { Margin = new Thickness(8, 0, 0, 0), Child = kindText };
        kind.Classes.Add("tag");

        // The last test, or what the connection still needs; a failed test names its step.
        var testLine = new TextBlock { TextWrapping = TextWrapping.Wrap };
        testLine.Classes.Add("status");
        testLine.Classes.Add("test-line");
        // While HintIsError is true the line gains the failed class, which the test-line and
        // failed style colors red.
        testLine.BindClass("failed", new Binding("HintIsError"), null!);
        testLine.Bind(TextBlock.TextProperty, new Binding("Hint"));

        // The Name field is shown only while HasOwnName is true.
        var name = Field("Stocks_Name", Input("Name"));
        name.Bind(Visual.IsVisibleProperty, new Binding("HasOwnName"));

        var login = Input("Login");
        // Login and password stay disabled until AreCredentialsReady is true.
        login.Bind(InputElement.IsEnabledProperty, new Binding("AreCredentialsReady"));
        var password = Input("Password");
        password.PasswordChar = '•';
        password.Bind(InputElement.IsEnabledProperty, new Binding("AreCredentialsReady"));

        var show = Switch("Stocks_ShowInDestinations", "ShowInDestinations");
        show.Bind(InputElement.IsEnabledProperty, new Binding("CanToggleShow"));

        var protocols = new StackPanel { Orientation = Orientation.Horizontal };
        // Each protocol gets one segment whose parameter is the enum value and whose label is its
        // name in capitals; for example, Sftp is labelled SFTP.
        foreach (var protocol in new[] { UploadProtocol.Ftp, UploadProtocol.Ftps, UploadProtocol.Sftp })
            protocols.Children.Add(Segment("Protocol", "SetProtocolCommand", protocol, protocol.ToString().ToUpperInvariant()));

        // The two mode segments pass false and true as their parameters; their labels come from
        // localization, so text is null here. The active-class check therefore compares ActiveMode
        // with "False" or "True".
        var passive = Segment("ActiveMode", "SetActiveModeCommand", false, null);
        SetLocalized(passive, ContentControl.ContentProperty, "Stocks_ModePassive");
        var active = Segment("ActiveMode", "SetActiveModeCommand", true, null);
        SetLocalized(active, ContentControl.ContentProperty, "Stocks_ModeActive");
        var mode = Field("Stocks_Mode", SegmentGroup(new StackPanel { Orientation = Orientation.Horizontal, Children = { passive, active } }));
        // The whole mode field is hidden unless IsModeVisible is true.
        mode.Bind(Visual.IsVisibleProperty, new Binding("IsModeVisible"));

        // The port is edited as text through PortText, and the placeholder comes from
        // PortPlaceholder.
        var port = Input("PortText");
        port.Bind(TextBox.WatermarkProperty, new Binding("PortPlaceholder"));

        var formats = new WrapPanel();
        // Each chip binds one boolean format flag two ways. The toggle is applied before the click
        // runs the command, so CommitCommand sees the new value.
        foreach (var (label, path) in new[] { ("JPG", "FormatJpg"), ("PNG", "FormatPng"), ("SVG", "FormatSvg"), ("MP4", "FormatMp4"), ("MOV", "FormatMov") })
        {
            var chip = new ToggleButton { Content = label };
            chip.Classes.Add("chip");
            chip.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            chip.Bind(Button.CommandProperty, new Binding("CommitCommand"));
            formats.Children.Add(chip);
        }

        // Each editorial switch is shown only while its kind of media is relevant.
        var editorialPhotos = Switch("Stocks_EditorialPhotos", "EditorialPhotos");
        editorialPhotos.Bind(Visual.IsVisibleProperty, new Binding("IsEditorialPhotosRelevant"));
        var editorialVideos = Switch("Stocks_EditorialVideos", "EditorialVideos");
        editorialVideos.Bind(Visual.IsVisibleProperty, new Binding("IsEditorialVideosRelevant"));
        var editorialSummary = new TextBlock();
        editorialSummary.Classes.Add("value");
        // The second binding listens to LocalizationService.Instance.Text, so the summary is
        // converted again when that value changes as well as when EditorialSummary does. The
        // converter has to be in Resources before this line runs, because the cast needs it.
        editorialSummary.Bind(TextBlock.TextProperty, new MultiBinding
        {
            Converter = (IMultiValueConverter)FindStaticResource("EditorialSummaryToText")!,
            Bindings = { new Binding("EditorialSummary"), new Binding("Text") { Source = LocalizationService.Instance } }
        });
        // Each switch is followed by the same warning text. The warning is shown only while that
        // switch's own warning flag is on.
        var editorial = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                editorialSummary, editorialPhotos, Message("Stocks_EditorialAgainstStock", "ShowsEditorialPhotosWarning"),
                editorialVideos, Message("Stocks_EditorialAgainstStock", "ShowsEditorialVideosWarning")
            }
        };

        // Reset to preset is offered only while IsEdited is true; the Edited tag in the settings
        // header uses the same flag.
        var reset = ActionButton("Stocks_ResetToPreset", "ResetToPresetCommand");
        reset.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));

        var settingsKey = new TextBlock();
        settingsKey.Classes.Add("key");
        SetLocalized(settingsKey, TextBlock.TextProperty, "Upload_Settings");
        var settingsSummary = new TextBlock { Margin = new Thickness(10, 0) };
        settingsSummary.Classes.Add("value");
        settingsSummary.Bind(TextBlock.TextProperty, new Binding("SettingsSummary"));
        var editedText = new TextBlock();
        SetLocalized(editedText, TextBlock.TextProperty, "Stocks_TagEdited");
        var edited = new Border { Child = editedText };
        edited.Classes.Add("tag");
        edited.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));

        // The header shows the settings summary and an Edited tag, and the body holds the
        // connection settings and their error line.
        var settings = new Expander
        {
            Header = new StackPanel { Orientation = Orientation.Horizontal, Children = { settingsKey, settingsSummary, edited } },
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    Field("Stocks_Protocol", SegmentGroup(protocols)),
                    Field("Stocks_Host", Input("Host")),
                    Field("Stocks_Port", port),
                    mode,
                    Field("Stocks_PhotoDir", Input("PhotoDir")),
                    Field("Stocks_VideoDir", Input("VideoDir")),
                    Field("Stocks_Formats", formats),
                    Field("Stocks_Editorial", editorial),
                    Field("Stocks_Timeout", Input("TimeoutText")),
                    Message(null, "SettingsError"),
                    reset
                }
            }
        };
        settings.Classes.Add("settings");
        // Two-way, so opening or closing the expander sets IsEditingSettings, and a change to
        // IsEditingSettings in the view model opens or closes it.
        settings.Bind(Expander.IsExpandedProperty, new Binding("IsEditingSettings") { Mode = BindingMode.TwoWay });
        // The leading ! negates the bound value, so all settings are disabled while IsRetired is
        // true.
        settings.Bind(InputElement.IsEnabledProperty, new Binding("!IsRetired"));

        var save = ActionButton("Common_Save", "CommitCommand");
        save.Classes.Add("primary");
        var remove = ActionButton("Stocks_Remove", "RemoveCommand");
        // Remove and the confirmation row depend on the same flag with opposite sense, so only one
        // of them is shown at a time.
        remove.Bind(Visual.IsVisibleProperty, new Binding("!IsConfirmingRemove"));
        var confirmText = new TextBlock();
        confirmText.Classes.Add("value");
        SetLocalized(confirmText, TextBlock.TextProperty, "Stocks_RemoveConfirm");
        var confirm = ActionButton("Stocks_Remove", "ConfirmRemoveCommand");
        confirm.Classes.Add("primary");
        var confirmRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { confirmText, confirm, ActionButton("Common_Cancel", "CancelRemoveCommand") }
        };
        confirmRow.Bind(Visual.IsVisibleProperty, new Binding("IsConfirmingRemove"));

        var form = new Border
        {
            Padding = new Thickness(20),
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Children = { title, kind } },
                    testLine,
                    name,
                    Field("Stocks_AccountName", Input("AccountName")),
                    Field("Stocks_Login", login),
                    Field("Stocks_Password", password),
                    Message(null, "CredentialError"),
                    Message(null, "SameAccountWarning"),
                    show,
                    ActionButton("Stocks_TestConnection", "TestConnectionCommand"),
                    settings,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { save, ActionButton("Stocks_Duplicate", "DuplicateCommand"), remove, confirmRow }
                    }
                }
            }
        };
        // The form reuses the card style of the list column.
        form.Classes.Add("card");
        return form;

        // Builds a two-column row: a 140-wide localized label with the key class, and the given
        // input placed in the second column.
        Grid Field(string key, Control input)
        {
            var label = new TextBlock();
            label.Classes.Add("key");
            SetLocalized(label, TextBlock.TextProperty, key);
            Grid.SetColumn(input, 1);
            return new Grid { ColumnDefinitions = new ColumnDefinitions("140,*"), Children = { label, input } };
        }

        // A text box bound two ways to path. It is static because it needs no instance resources.
        static TextBox Input(string path)
        {
            var box = new TextBox();
            box.Classes.Add("field");
            box.Bind(TextBox.TextProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            return box;
        }

        // A localized checkbox bound two ways to path. Each click also runs CommitCommand, so the
        // change is stored as soon as it is made.
        static CheckBox Switch(string key, string path)
        {
            var box = new CheckBox();
            SetLocalized(box, ContentControl.ContentProperty, key);
            box.Bind(ToggleButton.IsCheckedProperty, new Binding(path) { Mode = BindingMode.TwoWay });
            box.Bind(Button.CommandProperty, new Binding("CommitCommand"));
            return box;
        }

        // A red line shown while its text is set, or, given a key, while the flag at path is on.
        static TextBlock Message(string? key, string path)
        {
            var line = new TextBlock();
            line.Classes.Add("error");
            if (key is null)
            {
                line.Bind(TextBlock.TextProperty, new Binding(path));
                // Without a key, the bound text is both the message and its visibility test: null
                // or empty hides the line.
                line.Bind(Visual.IsVisibleProperty, new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty });
            }
            else
            {
                SetLocalized(line, TextBlock.TextProperty, key);
                // With a key, the text is fixed and the boolean at path alone decides whether the
                // line is shown.
                line.Bind(Visual.IsVisibleProperty, new Binding(path));
            }
            return line;
        }

        // A localized button that uses the Btn theme, bound to the named command. It is not static
        // because FindStaticResource is an instance method.
        Button ActionButton(string key, string command)
        {
            var button = new Button { HorizontalAlignment = HorizontalAlignment.Left };
            button.SetValue(ThemeProperty, FindStaticResource("Btn"));
            SetLocalized(button, ContentControl.ContentProperty, key);
            button.Bind(Button.CommandProperty, new Binding(command));
            return button;
        }

        // One option of a segmented control. value is sent as the command parameter, and its
        // string form decides when the option is active.
        static Button Segment(string path, string command, object value, string? text)
        {
            var option = new Button { Content = text, CommandParameter = value };
            option.Classes.Add("seg");
            // The seg-active class is on while the value at path matches value.ToString(), as
            // checked by ValueEqualsConverter.
            option.BindClass("seg-active", new Binding(path) { Converter = ValueEqualsConverter.Instance, ConverterParameter = value.ToString() }, null!);
            option.Bind(Button.CommandProperty, new Binding(command));
            return option;
        }

        // Wraps the options in a left-aligned seg border so that they sit together as one group.
        static Border SegmentGroup(Panel options)
        {
            var group = new Border { Child = options, HorizontalAlignment = HorizontalAlignment.Left };
            group.Classes.Add("seg");
            return group;
        }
    }

    private static EditorialSummaryToTextConverter CreateEditorialSummaryConverter()
    {
        return new EditorialSummaryToTextConverter();
    }

    private static IDataTemplate CreateConnectionItemTemplate()
    {
        // A new row is built for every StockConnectionListItem. The builder is static and uses
        // resource observables instead of FindStaticResource.
        return new FuncDataTemplate<StockConnectionListItem>((_, _) => BuildConnectionRow());
    }

    private static Control BuildConnectionRow()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        row.Classes.Add("row");
        // Rows whose IsCopy is true gain the copy class, which indents them.
        row.BindClass("copy", new Binding("IsCopy"), null!);

        var details = new StackPanel { Spacing = 1 };
        row.Children.Add(details);

        // The tags dock right and are measured first, so they keep their full text and the name,
        // the last child, fills what is left and trims. Left alignment keeps them beside the name.
        var header = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        details.Children.Add(header);

        var name = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The row is built before it is in the tree, so the brush is followed as a resource
        // observable, which resolves once the row is attached.
        name.Bind(TextBlock.ForegroundProperty, name.GetResourceObservable("InkBrush"));

        var label = new Border { Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(label, Dock.Right);
        label.Classes.Add("tag");
        label.Classes.Add("accent");
        // The label tag is hidden when AccountTag is null or empty, so no empty accent pill shows.
        label.Bind(Visual.IsVisibleProperty, new Binding("AccountTag") { Converter = StringConverters.IsNotNullOrEmpty });
        var labelText = new TextBlock();
        labelText.Bind(TextBlock.TextProperty, new Binding("AccountTag"));
        label.Child = labelText;

        var edited = new Border { Margin = new Thickness(6, 0, 0, 0) };
        DockPanel.SetDock(edited, Dock.Right);
        edited.Classes.Add("tag");
        edited.Bind(Visual.IsVisibleProperty, new Binding("IsEdited"));
        var editedText = new TextBlock();
        // Applied the same way as SetLocalized, bound if the extension returns a binding and set
        // otherwise.
        ApplyValue(editedText, TextBlock.TextProperty, new LocalizeExtension("Stocks_TagEdited").ProvideValue(null!));
        edited.Child = editedText;
        // Docking order: edited docks first at the far right and label docks to its left, then
        // name fills the rest. Read left to right this gives name, account tag, Edited.
        header.Children.Add(edited);
        header.Children.Add(label);
        header.Children.Add(name);

        var login = new TextBlock
        {
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The second line of a row shows HostLine in a monospaced, muted font and is trimmed when
        // too long.
        login.Bind(TextBlock.TextProperty, new Binding("HostLine"));
        login.Bind(TextBlock.FontFamilyProperty, login.GetResourceObservable("JetBrainsMono"));
        login.Bind(TextBlock.ForegroundProperty, login.GetResourceObservable("Ink3Brush"));
        details.Children.Add(login);

        var status = new TextBlock { Margin = new Thickness(8, 0, 0, 0) };
        Grid.SetColumn(status, 1);
        status.Classes.Add("status");
        // Each class is on only when Status matches its string, so a status of LoginFailed, for
        // example, colors the text through the login-failed style.
        status.BindClass("connected", StatusEquals("Connected"), null!);
        status.BindClass("login-failed", StatusEquals("LoginFailed"), null!);
        status.BindClass("failed", StatusEquals("Failed"), null!);
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        row.Children.Add(status);

        return row;
    }

    /// <summary>
    /// A binding that is true while Status matches value, which lets a single status drive several
    /// class toggles.
    /// </summary>
    private static Binding StatusEquals(string value)
    {
        return new Binding("Status")
        {
            Converter = ValueEqualsConverter.Instance,
            ConverterParameter = value
        };
    }

    /// <summary>
    /// Binds value when it is an IBinding and sets it directly otherwise, the same split that
    /// SetLocalized makes.
    /// </summary>
    private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Template of the add-row button. Its border is named and registered as Root so that the
    /// add-row hover and pressed styles can find it.
    /// </summary>
    private static IControlTemplate CreateItemContainerTemplate()
    {
        return new FuncControlTemplate<ContentControl>((_, scope) =>
        {
            var root = new Border { Name = "Root" };
            scope.Register("Root", root);
            // Background, radius and padding come from the templated button through template
            // bindings, so the add-row style's setters reach the border.
            root.Bind(Border.BackgroundProperty, (IBinding)new TemplateBinding(TemplatedControl.BackgroundProperty));
            root.Bind(Border.CornerRadiusProperty, (IBinding)new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            root.Bind(Decorator.PaddingProperty, (IBinding)new TemplateBinding(TemplatedControl.PaddingProperty));

            var presenter = new ContentPresenter();
            root.Child = presenter;
            // The content's alignment follows HorizontalContentAlignment, which the add-row style
            // sets to Left.
            presenter.Bind(Layoutable.HorizontalAlignmentProperty, (IBinding)new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
            presenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));

            return root;
        });
    }

    /// <summary>
    /// The chip's template is the Root border of ChipRootBuilder, registered by name so the chip
    /// styles reach it.
    /// </summary>
    private static IControlTemplate CreateChipTemplate()
    {
        return new FuncControlTemplate<ToggleButton>((_, scope) =>
        {
            // A new Root border is built for each chip. Build's parameter is unused, and the cast
            // matches the Border that Build creates.
            var root = (Border)ChipRootBuilder.Build(EmptyServices);
            scope.Register("Root", root);
            return root;
        });
    }

    /// <summary>
    /// Builds the chip's Root border. Unlike the add-row template, it also passes on border brush
    /// and thickness, and it centers the content both ways.
    /// </summary>
    private class ChipRootBuilder
    {
        public static object Build(System.IServiceProvider _)
        {
            Border root = new Border();
            root.Name = "Root";
            AvaloniaObjectExtensions.Bind(root, Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            AvaloniaObjectExtensions.Bind(root, Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            AvaloniaObjectExtensions.Bind(root, Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            AvaloniaObjectExtensions.Bind(root, Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            AvaloniaObjectExtensions.Bind(root, Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            ContentPresenter contentPresenter = new ContentPresenter();
            root.Child = contentPresenter;
            // These alignments are set at Template priority, so a local value set on the presenter
            // would still take precedence over them.
            contentPresenter.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center, BindingPriority.Template);
            contentPresenter.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            contentPresenter.Bind(ContentPresenter.ContentProperty, (IBinding)new TemplateBinding(ContentControl.ContentProperty));
            return root;
        }
    }
}
