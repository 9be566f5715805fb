using System;
using System.ComponentModel.Design;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Views.Upload
{
    /// <summary>
    /// UserControl listing the stock connections, with the form configuration of the selected one.
    /// </summary>
    public partial class StockConnectionsView : UserControl
    {
        /// <summary>
        /// An empty service container is enough for LocalizeExtension here because it is used
        /// outside XAML parsing, with no target object or property to supply.
        /// </summary>
        private static readonly IServiceProvider EmptyServices = new ServiceContainer();

        private ListBox PresetList = null!;
        private ListBox CustomList = null!;

        /// <summary>
        /// The order matters. Resources and styles are registered before any control that looks
        /// them up, and the name scope is completed last, after every named control exists.
        /// </summary>
        private void InitializeComponent()
        {
            Resources.Add("EditorialSummaryToText", CreateEditorialSummaryToTextConverter());
            Resources.Add("StockRow", CreateStockRowTemplate());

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

            PresetList = CreateConnectionList("PresetList", "Presets", "SelectedPreset");

            var customHeader = new TextBlock { Margin = new Thickness(10, 12, 0, 2) };
            customHeader.Classes.Add("section-title");
            SetLocalized(customHeader, TextBlock.TextProperty, "Stocks_CustomHeader");

            CustomList = CreateConnectionList("CustomList", "CustomConnections", "SelectedCustom");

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
            addButton.Bind(Button.CommandProperty, new Binding("AddCustomCommand"));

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
            formHost.Bind(ContentControl.ContentProperty, new Binding("SelectedForm"));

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

        private ListBox CreateConnectionList(string name, string itemsPath, string selectedPath)
        {
            var list = new ListBox { Name = name, SelectionMode = SelectionMode.Single };
            list.Classes.Add("conn");
            list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            // OneWay keeps the view model in charge of the selection. With two lists sharing one
            // form, a TwoWay binding could push a null back into the view model when the other
            // list takes the selection.
            list.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.OneWay });
            // The list does not scroll on its own. It grows to fit its items, and the page-level
            // ScrollViewer handles overflow.
            ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            // The row template must already be in Resources under "StockRow" before this runs, so
            // InitializeComponent adds it before either list is created.
            list.SetValue(ItemsControl.ItemTemplateProperty, FindStaticResource("StockRow"));
            // Selection changes are handled in code rather than by a TwoWay binding: SelectedItem
            // is bound OneWay, so picking a row never writes back to SelectedPreset or
            // SelectedCustom on its own. Direct plus Bubble also catches the event when it is
            // raised on the list itself.
            list.AddHandler(SelectingItemsControl.SelectionChangedEvent, OnListSelectionChanged,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            return list;
        }

        private void AddStyles()
        {
            // A single cursor instance is shared by every style that sets the hand cursor.
            var hand = new Cursor(StandardCursorType.Hand);
            // Fully transparent white, written as ARGB with alpha 0. It keeps the hit-testing a
            // brush gives while showing nothing.
            var clear = new ImmutableSolidColorBrush(0x00FFFFFFu);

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

            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("key"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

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

            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("error"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush")),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });

            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("test-line").Class("failed"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush"))
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, clear),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
                }
            });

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

            // The hover and selected backgrounds are applied to the item template's
            // PART_ContentPresenter rather than the ListBoxItem. The theme paints that part, so
            // setting the item's own Background would not show.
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

            // Without explicit selected-plus-hover and selected-plus-focus rules, the theme's more
            // specific selectors would override the soft accent while the pointer or focus is on a
            // selected row.
            Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
                }
            });

            Styles.Add(new Style(x => x.OfType<ListBox>().Class("conn").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":focus")
                .Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, FindStaticResource("AccentSoftBrush"))
                }
            });

            Styles.Add(new Style(x => x.OfType<Grid>().Class("row").Class("copy"))
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(16, 0, 0, 0))
                }
            });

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
                    new Setter(TemplatedControl.TemplateProperty, CreateAddRowTemplate())
                }
            });

            // These target the Border named "Root" in the custom add-row template, so that name
            // must stay in CreateAddRowTemplate.
            Styles.Add(new Style(x => x.OfType<Button>().Class("add-row").Class(":pointerover")
                .Template().OfType<Border>().Name("Root"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("SideBrush"))
                }
            });

            Styles.Add(new Style(x => x.OfType<Button>().Class("add-row").Class(":pressed")
                .Template().OfType<Border>().Name("Root"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("MutedFillBrush"))
                }
            });

            // Login failures and general failures share the danger colour.
            Styles.Add(new Style(x => Selectors.Or(
                x.OfType<TextBlock>().Class("status").Class("login-failed"),
                x.OfType<TextBlock>().Class("status").Class("failed")))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush"))
                }
            });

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

            // These likewise depend on a Border named "Root" in CreateChipTemplate.
            Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("chip").Class(":pointerover")
                .Template().OfType<Border>().Name("Root"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("SideBrush"))
                }
            });

            // The checked foreground is set on the ToggleButton itself so the content inherits it,
            // while the background goes on the template's Root border.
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

            Styles.Add(new Style(x => x.OfType<Expander>().Class("settings"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
                }
            });
        }

        private object? FindStaticResource(string key)
        {
            // The control's own Resources and its logical ancestors are searched first, then the
            // application's resources. Until the control is attached to a tree, only its own
            // Resources and the application's are reachable, so theme keys must be defined at
            // application level.
            if (this.TryFindResource(key, out var value))
                return value;
            // Null is returned when the key exists nowhere, and that null is then set as the
            // property value.
            return Application.Current?.FindResource(key);
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            // The extension may give back either a binding, such as a live localized string that
            // follows language changes, or a plain value. Both cases are handled so the text is
            // set either way.
            object? value = new LocalizeExtension(key).ProvideValue(EmptyServices);
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
