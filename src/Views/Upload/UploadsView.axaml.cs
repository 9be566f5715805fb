/*
 * Builds the uploads page entirely in code. The constructor runs BuildLayout, which first
 * registers class-based styles, then stores a "RelocateStrip" template in the view's resources,
 * and then assembles a scroll viewer holding a header, an attention block of folder rows and an
 * archive block of year segments and month lists. Every visual reads its data through bindings to
 * the inherited data context. Every button instead binds its command to the DataContext of the
 * nearest UserControl ancestor, with the row or year as parameter. Attention rows come from the
 * instance BuildFolderRow and archive rows from the static UploadsViewMarkup.BuildFolderRow, and
 * both show the same relocate strip.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdazo.Converters;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;
using Valdazo.Views.Controls;

namespace Valdazo.Views.Upload
{
    public partial class UploadsView : UserControl
    {
        /// <summary>
        /// The page is built in code; without this call the view would show nothing.
        /// </summary>
        public UploadsView() => BuildLayout();

        /// <summary>
        /// The order matters: styles first, then the "RelocateStrip" resource, then the visual
        /// tree, then the name scope. Row templates run later, when the bound collections produce
        /// items, and by then the resource they look up is already in this view's Resources. Style
        /// setters here use FindStaticResource, so each setter holds whichever object was found at
        /// this moment, or null if the key was not found.
        /// </summary>
        private void BuildLayout()
        {
            // Every folder row gets a 1px bottom divider only, plus 14px horizontal and 11px
            // vertical padding.
            Styles.Add(new Style(x => x.OfType<Border>().Class("folder-row"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, FindStaticResource("LineBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11)),
                }
            });
            // NthLastChild(0, 1) matches only the last ContentPresenter inside a "folder-rows"
            // list, so the last row loses its divider and the card's own border closes the list.
            // With three rows, the first two keep their 1px bottom line and the third gets 0.
            Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("folder-rows")
                .Descendant().OfType<ContentPresenter>().NthLastChild(0, 1)
                .Descendant().OfType<Border>().Class("folder-row"))
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });
            // Shared card frame for both the attention list and each archive month: surface fill,
            // 1px line border and medium corner radius.
            Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("SurfaceBrush")),
                    new Setter(Border.BorderBrushProperty, FindStaticResource("LineBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, FindStaticResource("RadiusMd")),
                }
            });
            // Folder names use the mono font at 12 and trim with an ellipsis, which needs the
            // horizontal width limit set on the scroll viewer.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-name"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, FindStaticResource("JetBrainsMono")),
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("InkBrush")),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                }
            });
            // Base look of the status line under a name; the warn and danger styles below change
            // only its foreground.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-meta"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0)),
                    new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
                }
            });
            // Declared after the base folder-meta style, so its foreground replaces the base one
            // whenever the row sets the "warn" class.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-meta").Class("warn"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("WarnBrush")),
                }
            });
            // Same as the warn style, but applied when the row sets the "danger" class.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-meta").Class("danger"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush")),
                }
            });
            // Hint text wraps but stays at most 760px wide and left aligned, so on a wide window
            // it does not stretch across the page.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("block-hint"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(Layoutable.MaxWidthProperty, 760d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                }
            });
            // Small mono label shown above each target progress bar.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("bar-label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, FindStaticResource("JetBrainsMono")),
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("Ink3Brush")),
                }
            });
            // Base chip: soft accent fill, no border, 6/4 padding and a margin that spaces chips
            // when they wrap.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, FindStaticResource("AccentSoftBrush")),
                    new Setter(Border.BorderBrushProperty, FindStaticResource("AccentSoftBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                    new Setter(Border.CornerRadiusProperty, FindStaticResource("RadiusXs")),
                    new Setter(Decorator.PaddingProperty, new Thickness(6, 4, 6, 4)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 4, 2)),
                }
            });
            // Partial chips swap the fill for the given brush and draw a 1px outline using the
            // base chip's border brush. Padding drops by one on each side, so the outer size
            // matches a base chip: 5+1 = 6 horizontally and 3+1 = 4 vertically.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("part"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(5, 3, 5, 3)),
                }
            });
            // Styles every TextBlock inside a chip, both label and value, so the chip builder sets
            // no font or colour of its own.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.FontFamilyProperty, FindStaticResource("JetBrainsMono")),
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("AccentInkBrush")),
                }
            });

            // The pieces built below all get one provider, naming this view's content as their target.
            var services = new ValueTarget(this, ContentProperty);

            // The template ignores its arguments and builds a fresh strip on each use. The strip's
            // bindings resolve against the inherited data context, which is the folder item placed
            // as content by each row's relocate ContentControl.
            Resources.Add("RelocateStrip", new FuncDataTemplate<UploadFolderRowItem>(
                (_, _) => (Control)UploadsViewMarkup.BuildRelocateStrip(services)));

            // With horizontal scrolling disabled, children are measured against the viewport
            // width, so trimming, wrapping and star columns take effect instead of the page
            // growing sideways.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                AllowAutoHide = true,
            };
            Content = scrollViewer;

            // Page sections stack vertically with 16px between them; the outer margin comes from
            // "PageMargin" below.
            var root = new StackPanel { Spacing = 16 };
            scrollViewer.Content = root;
            // Read once here. The root is not yet in a tree, so the lookup ends up in application
            // resources.
            SetResource(root, Layoutable.MarginProperty, "PageMargin");

            // Header
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 14,
            };
            root.Children.Add(header);

            var title = new TextBlock
            {
                FontSize = 18,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            header.Children.Add(title);
            // Localize may bind rather than set, depending on what the extension returns for this
            // target.
            Localize(title, TextBlock.TextProperty, "Uploads_Title");
            SetResource(title, TextBlock.ForegroundProperty, "InkBrush");

            var subtitle = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            header.Children.Add(subtitle);
            // The header's first column is Auto, so the title keeps its full width and the
            // subtitle fills the rest, trimming when space runs out.
            Grid.SetColumn(subtitle, 1);
            Localize(subtitle, TextBlock.TextProperty, "Uploads_Subtitle");
            SetResource(subtitle, TextBlock.ForegroundProperty, "Ink3Brush");

            // Attention block
            var attention = new Border
            {
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14),
            };
            root.Children.Add(attention);
            // The whole attention panel, badge and folder list included, is hidden unless the data
            // context reports HasAttention.
            attention.Bind(Visual.IsVisibleProperty, new Binding("HasAttention"));
            // Tinted background for the attention block; border and radius follow below from the
            // same static lookup.
            SetResource(attention, Border.BackgroundProperty, "WarnSoftBrush");
            SetResource(attention, Border.BorderBrushProperty, "LineBrush");
            SetResource(attention, Border.CornerRadiusProperty, "RadiusMd");

            var attentionContent = new StackPanel { Spacing = 12 };
            attention.Child = attentionContent;

            var attentionHeader = new StackPanel();
            attentionContent.Children.Add(attentionHeader);

            var attentionTitleRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            attentionHeader.Children.Add(attentionTitleRow);

            var attentionTitle = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            attentionTitleRow.Children.Add(attentionTitle);
            Localize(attentionTitle, TextBlock.TextProperty, "Uploads_AttentionTitle");
            SetResource(attentionTitle, TextBlock.ForegroundProperty, "InkBrush");

            var countBadge = new CountBadge();
            attentionTitleRow.Children.Add(countBadge);
            // The "on-tint" class is added before the bindings; count and tone come from
            // AttentionCount and AttentionTone on the page's data context.
            countBadge.Classes.Add("on-tint");
            countBadge.Bind(CountBadge.CountProperty, new Binding("AttentionCount"));
            countBadge.Bind(CountBadge.ToneProperty, new Binding("AttentionTone"));

            var attentionHint = new TextBlock();
            attentionHeader.Children.Add(attentionHint);
            attentionHint.Classes.Add("block-hint");
            SetResource(attentionHint, TextBlock.ForegroundProperty, "Ink2Brush");
            Localize(attentionHint, TextBlock.TextProperty, "Uploads_AttentionHint");

            var folderCard = new Border();
            attentionContent.Children.Add(folderCard);
            // The "card" class gives the frame, and the "folder-rows" class on the list inside
            // enables the last-row divider rule.
            folderCard.Classes.Add("card");

            var folderRows = new ItemsControl();
            folderCard.Child = folderRows;
            folderRows.Classes.Add("folder-rows");
            // Makes this list a shared-size scope, so the actions column in every row
            // (SharedSizeGroup "AttentionActions") takes one common width: the widest row's button
            // set, but at least 150. If one row needs 180px and another 120px, both get 180, and
            // the 300px target columns line up.
            Grid.SetIsSharedSizeScope(folderRows, true);
            // Each item in Attention is expected to be an UploadFolderRowItem, the type the row
            // template below is declared for.
            folderRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Attention"));
            // Each folder row is built by BuildFolderRow; the data template ignores its arguments
            // and takes the row's data from the inherited data context.
            folderRows.ItemTemplate = new FuncDataTemplate<UploadFolderRowItem>((_, _) => BuildFolderRow(services));

            // Archive block
            var archive = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(0, 8, 0, 0),
            };
            // The extra 8px top margin adds to the root's 16px spacing, setting the archive a
            // little further from the attention block.
            root.Children.Add(archive);

            var archiveHeader = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 0, 0, 4),
            };
            archive.Children.Add(archiveHeader);
            SetResource(archiveHeader, Border.BorderBrushProperty, "LineBrush");

            var archiveHeaderGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 12,
            };
            // Titles take the star column; the year selector takes only its own width at the
            // right, and both align to the bottom so they sit on the divider line.
            archiveHeader.Child = archiveHeaderGrid;

            var archiveTitles = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
            archiveHeaderGrid.Children.Add(archiveTitles);
            Grid.SetColumn(archiveTitles, 0);

            var archiveTitle = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
            };
            archiveTitles.Children.Add(archiveTitle);
            Localize(archiveTitle, TextBlock.TextProperty, "Uploads_ArchiveTitle");
            SetResource(archiveTitle, TextBlock.ForegroundProperty, "InkBrush");

            var archiveHint = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
            archiveTitles.Children.Add(archiveHint);
            archiveHint.Classes.Add("block-hint");
            SetResource(archiveHint, TextBlock.ForegroundProperty, "Ink3Brush");
            Localize(archiveHint, TextBlock.TextProperty, "Uploads_ArchiveHint");

            var yearSegment = new Border { VerticalAlignment = VerticalAlignment.Bottom };
            archiveHeaderGrid.Children.Add(yearSegment);
            Grid.SetColumn(yearSegment, 1);
            yearSegment.Classes.Add("seg");
            // The year selector is hidden while there is no archive, as the month list is below.
            yearSegment.Bind(Visual.IsVisibleProperty, new Binding("HasArchive"));

            var years = new ItemsControl();
            yearSegment.Child = years;
            // The year selector is fed from Years, while the month list below is fed from
            // Months; the items are templated as YearItem and ArchiveMonthItem respectively.
            years.Bind(ItemsControl.ItemsSourceProperty, new Binding("Years"));
            // The panel comes from the static builder, so its Horizontal orientation is set at
            // Template priority rather than as a local value.
            years.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)UploadsViewMarkup.BuildHorizontalStackPanel(services));
            // Each year becomes a segment button whose active class and command come from the
            // YearItem.
            years.ItemTemplate = new FuncDataTemplate<YearItem>((_, _) => (Control)UploadsViewMarkup.BuildSegmentButton(services));

            var archiveEmpty = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(2, 0, 2, 0),
            };
            archive.Children.Add(archiveEmpty);
            Localize(archiveEmpty, TextBlock.TextProperty, "Uploads_ArchiveEmpty");
            SetResource(archiveEmpty, TextBlock.ForegroundProperty, "Ink3Brush");
            // The "!" prefix negates HasArchive, so this empty-state text and the month list are
            // shown in turn and never together.
            archiveEmpty.Bind(Visual.IsVisibleProperty, new Binding("!HasArchive"));

            var months = new ItemsControl();
            archive.Children.Add(months);
            months.Bind(ItemsControl.ItemsSourceProperty, new Binding("Months"));
            months.Bind(Visual.IsVisibleProperty, new Binding("HasArchive"));
            // Month sections are spaced by 10px through a panel whose spacing is set at Template
            // priority.
            months.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)UploadsViewMarkup.BuildSpacedStackPanel(services));
            // Each month section carries its own header, card and rows, built by the static month
            // builder.
            months.ItemTemplate = new FuncDataTemplate<ArchiveMonthItem>((_, _) => (Control)UploadsViewMarkup.BuildArchiveMonth(services));

            // The view gets its own name scope, attached and marked complete as the final step,
            // after the whole tree exists.
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Looks in this view's resource chain first and falls back to the application's resources.
        /// It returns null when neither has the key, and the caller then sets or stores null.
        /// </summary>
        private object? FindStaticResource(string key) =>
            this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        /// <summary>
        /// Sets a local value, not a binding, so the property keeps the object found at build time
        /// even if the resource changes later.
        /// </summary>
        private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.SetValue(property, FindStaticResource(key));

        /// <summary>
        /// The extension gets a ValueTarget naming the real target and property. A binding result
        /// is bound so the text can follow it; any other result is set directly.
        /// </summary>
        private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            var value = new LocalizeExtension(key).ProvideValue(new ValueTarget(target, property));
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Minimal service provider for markup extensions. It answers only with itself, as
        /// IServiceProvider or IProvideValueTarget, and returns null for every other service type.
        /// </summary>
        private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
        {
            public ValueTarget(object targetObject, object targetProperty)
            {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            /// <summary>
            /// IsInstanceOfType is true for the interfaces this class implements and for object, so
            /// a request for any unrelated service gets null.
            /// </summary>
            public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        }

        /// <summary>
        /// Builds one attention row: a three-column header with name and status, the target
        /// progress bars and the action buttons, and the relocate strip underneath. The arguments
        /// from the data template are ignored, and all bindings read the row's UploadFolderRowItem
        /// from the inherited data context.
        /// </summary>
        private Control BuildFolderRow(IServiceProvider services)
        {
            var row = new Border();
            row.Classes.Add("folder-row");

            var layout = new StackPanel();
            row.Child = layout;

            var header = new Grid { ColumnSpacing = 16 };
            layout.Children.Add(header);
            // Column widths: the name takes whatever is left, the bars get a fixed 300px, and the
            // actions column is Auto with a 150px minimum, shared across rows through the list's
            // size scope.
            header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            header.ColumnDefinitions.Add(new ColumnDefinition(300, GridUnitType.Pixel));
            header.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
                MinWidth = 150,
                SharedSizeGroup = "AttentionActions"
            });

            // Folder name and status
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(info, 0);
            header.Children.Add(info);

            var name = new TextBlock();
            name.Classes.Add("folder-name");
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            // The name shows Name, while hovering it shows the full Path.
            name.Bind(ToolTip.TipProperty, new Binding("Path"));
            info.Children.Add(name);

            var meta = new TextBlock();
            meta.Classes.Add("folder-meta");
            // StateTone is compared against "Warn" and "Danger", so at most one of these two
            // classes applies. Any other value leaves the plain meta style in place.
            meta.BindClass("warn", new Binding("StateTone")
            {
                Converter = ValueEqualsConverter.Instance,
                ConverterParameter = "Warn"
            }, null);
            meta.BindClass("danger", new Binding("StateTone")
            {
                Converter = ValueEqualsConverter.Instance,
                ConverterParameter = "Danger"
            }, null);
            meta.Bind(TextBlock.TextProperty, new Binding("StateText"));
            meta.Bind(ToolTip.TipProperty, new Binding("StateText"));
            info.Children.Add(meta);

            // Upload targets
            var targets = new ItemsControl { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(targets, 1);
            // Bars are laid out by a six-column uniform grid inside the 300px column, so each bar
            // gets 50px. A seventh bar would start a second row.
            targets.Bind(ItemsControl.ItemsSourceProperty, new Binding("Bars"));
            targets.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)UploadsViewMarkup.BuildColumnGrid(services));
            targets.ItemTemplate = new FuncDataTemplate<TargetBarItem>((_, _) => (Control)UploadsViewMarkup.BuildTargetBar(services));
            header.Children.Add(targets);

            // Actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 2);
            header.Children.Add(actions);

            // The primary button shows only when Action is non-null. Its label, enabled state and
            // command come from the row and from the page's PauseOrResumeCommand.
            var primary = CreateActionButton("sm");
            primary.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
            primary.Bind(Visual.IsVisibleProperty, new Binding("Action") { Converter = ObjectConverters.IsNotNull });
            primary.Bind(InputElement.IsEnabledProperty, new Binding("IsActionEnabled"));
            primary.Bind(Button.CommandProperty, ViewModelBinding("PauseOrResumeCommand"));
            // An empty Binding binds to the data context itself, so every command in the row
            // receives the folder item as its parameter.
            primary.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(primary);

            var secondary = CreateActionButton("sm");
            secondary.Bind(ContentControl.ContentProperty, new Binding("RetryText"));
            // Retry is shown only when the row's ShowRetry is true.
            secondary.Bind(Visual.IsVisibleProperty, new Binding("ShowRetry"));
            secondary.Bind(Button.CommandProperty, ViewModelBinding("RetryCommand"));
            secondary.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(secondary);

            var dismiss = CreateActionButton("ghost", "sm");
            // SetDynamic binds or sets depending on what the extension returns; the services
            // passed here are the page-wide provider.
            SetDynamic(dismiss, ContentControl.ContentProperty, new LocalizeExtension("Uploads_Dismiss").ProvideValue(services));
            SetDynamic(dismiss, ToolTip.TipProperty, new LocalizeExtension("Uploads_DismissTooltip").ProvideValue(services));
            dismiss.Bind(Visual.IsVisibleProperty, new Binding("ShowDismiss"));
            dismiss.Bind(Button.CommandProperty, ViewModelBinding("DismissCommand"));
            dismiss.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(dismiss);

            // Open has no visibility binding, so it appears on every attention row.
            var open = CreateActionButton("primary", "sm");
            SetDynamic(open, ContentControl.ContentProperty, new LocalizeExtension("Uploads_Open").ProvideValue(services));
            open.Bind(Button.CommandProperty, ViewModelBinding("OpenCommand"));
            open.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(open);

            // Relocation strip
            var relocate = new ContentControl();
            relocate.Bind(ContentControl.ContentProperty, new Binding());
            // Looked up from this view, whose own Resources hold "RelocateStrip". The cast leaves
            // the template null if the resource is missing or not an IDataTemplate.
            relocate.ContentTemplate = this.FindResource("RelocateStrip") as IDataTemplate;
            // The strip is shown only while IsRelocating is true.
            relocate.Bind(Visual.IsVisibleProperty, new Binding("IsRelocating"));
            layout.Children.Add(relocate);

            return row;
        }

        /// <summary>
        /// Each button gets its theme from the "Btn" resource at the moment the row is built; if
        /// the lookup does not yield a ControlTheme, Theme is null. Classes are added in the order
        /// given, such as ("ghost", "sm").
        /// </summary>
        private Button CreateActionButton(params string[] classes)
        {
            var button = new Button { Theme = this.FindResource("Btn") as ControlTheme };
            foreach (var cls in classes)
                button.Classes.Add(cls);
            return button;
        }

        /// <summary>
        /// Commands live on the page's view model, not on the row item, so the path starts from the
        /// DataContext of the nearest UserControl ancestor. If a row ever sits inside another
        /// UserControl, that closer control's DataContext is used.
        /// </summary>
        private static Binding ViewModelBinding(string path) => new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        };

        /// <summary>
        /// Same bind-or-set choice as Localize, for values that were already produced by an
        /// extension.
        /// </summary>
        private static void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        /// <summary>
        /// Wraps the static archive-row builder in a DataTemplate typed for UploadFolderRowItem,
        /// with the builder delegate as its Content.
        /// </summary>
        private DataTemplate CreateFolderRowTemplate()
        {
            return new DataTemplate
            {
                DataType = typeof(UploadFolderRowItem),
                Content = new Func<IServiceProvider, object>(UploadsViewMarkup.BuildFolderRow)
            };
        }

        /// <summary>
        /// Static builders for template pieces. Each one takes a service provider, which in this
        /// view is the shared ValueTarget. Resources are bound through GetResourceObservable, so
        /// the pieces resolve brushes and themes once they join the page's tree rather than at
        /// creation.
        /// </summary>
        private class UploadsViewMarkup
        {
            /// <summary>
            /// Builds the relocate prompt: a message and an optional error on the left and the
            /// relocation buttons on the right. Its bindings read the folder item supplied as
            /// content by the row's ContentControl.
            /// </summary>
            public static object BuildRelocateStrip(IServiceProvider serviceProvider)
            {
                var border = new Border
                {
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 10, 0, 0)
                };
                BindResource(border, Border.BackgroundProperty, "SideBrush");
                BindResource(border, Border.BorderBrushProperty, "LineBrush");
                BindResource(border, Border.CornerRadiusProperty, "RadiusSm");

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12
                };
                border.Child = grid;

                var textPanel = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textPanel, 0);
                grid.Children.Add(textPanel);

                var messageText = new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                // RelocateText supplies the prompt; it wraps, so a long message grows the strip
                // downward rather than pushing the buttons away.
                messageText.Bind(TextBlock.TextProperty, new Binding("RelocateText"));
                BindResource(messageText, TextBlock.ForegroundProperty, "Ink2Brush");
                textPanel.Children.Add(messageText);

                var errorText = new TextBlock
                {
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap
                };
                errorText.Bind(TextBlock.TextProperty, new Binding("RelocateError"));
                BindResource(errorText, TextBlock.ForegroundProperty, "DangerBrush");
                // The error line is hidden when RelocateError is null or empty, so no blank line takes
                // space under the message.
                errorText.Bind(Visual.IsVisibleProperty, new Binding("RelocateError")
                {
                    Converter = StringConverters.IsNotNullOrEmpty
                });
                textPanel.Children.Add(errorText);

                var buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(buttonPanel, 1);
                grid.Children.Add(buttonPanel);

                // IsConfirmingRelink picks which buttons show. Without a mismatch only this one appears.
                // With a mismatch, the next two appear instead, and both the first and third run
                // ChooseLocationCommand. Cancel has no visibility path, so it is always shown.
                buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_ChooseFolder",
                    "!IsConfirmingRelink", "ChooseLocationCommand", "primary", "sm"));
                buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_RelinkAnyway",
                    "IsConfirmingRelink", "ConfirmRelinkCommand", "primary", "sm"));
                buttonPanel.Children.Add(CreateButton(serviceProvider, "Uploads_ChooseAnotherFolder",
                    "IsConfirmingRelink", "ChooseLocationCommand", "sm"));
                buttonPanel.Children.Add(CreateButton(serviceProvider, "Common_Cancel",
                    null, "CancelRelocateCommand", "ghost", "sm"));

                return border;
            }

            /// <summary>
            /// Builds one strip button. The label is localized from contentKey, and visibility is
            /// bound only when visibilityPath is non-null, so a null path leaves the button
            /// visible. The command is taken from the page's view model and receives the folder
            /// item as its parameter.
            /// </summary>
            private static Button CreateButton(IServiceProvider serviceProvider, string contentKey,
                string? visibilityPath, string commandName, params string[] classes)
            {
                var button = new Button();
                // Unlike CreateActionButton, the theme is bound, so it resolves after the strip is
                // attached even though the button is created before that.
                BindResource(button, StyledElement.ThemeProperty, "Btn");
                foreach (var className in classes)
                {
                    button.Classes.Add(className);
                }

                SetMarkupValue(button, ContentControl.ContentProperty,
                    new LocalizeExtension(contentKey).ProvideValue(serviceProvider));

                if (visibilityPath != null)
                {
                    button.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
                }

                button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                button.Bind(Button.CommandParameterProperty, new Binding());
                return button;
            }

            /// <summary>
            /// Unlike SetResource, this binds to an observable over the target's resource lookup,
            /// so the property updates as the element joins a tree or its resources change.
            /// </summary>
            private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
            {
                target.Bind(property, target.GetResourceObservable(key));
            }

            private static void SetMarkupValue(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                // A binding result is bound; any other value, including null, is set as a local
                // value.
                if (value is IBinding binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }

            /// <summary>
            /// The column count is set at Template priority, so style setters cannot replace it,
            /// while a local value still could.
            /// </summary>
            public static object BuildColumnGrid(IServiceProvider serviceProvider)
            {
                var grid = new UniformGrid();
                grid.SetValue(UniformGrid.ColumnsProperty, 6, BindingPriority.Template);
                return grid;
            }

            /// <summary>
            /// Builds one target indicator: a label over a 4px progress bar, with a tooltip. The
            /// bar runs from 0 to 1, so a Fraction of 0.25 fills a quarter of it.
            /// </summary>
            public static object BuildTargetBar(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel
                {
                    Spacing = 4,
                    Margin = new Thickness(0, 2, 6, 2),
                    Background = new ImmutableSolidColorBrush(Colors.Transparent)
                };
                panel.Bind(ToolTip.TipProperty, new Binding("Tooltip"));

                var label = new TextBlock();
                panel.Children.Add(label);
                label.Classes.Add("bar-label");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));

                var bar = new ProgressBar();
                panel.Children.Add(bar);
                bar.Minimum = 0;
                bar.Maximum = 1;
                // OneWay keeps the bar from writing its value back to Fraction.
                bar.Bind(RangeBase.ValueProperty, new Binding("Fraction") { Mode = BindingMode.OneWay });
                bar.Height = 4;
                // The "error" class is present only while IsError is true; no style in this view
                // targets it.
                bar.BindClass("error", new Binding("IsError"), null);

                return panel;
            }

            /// <summary>
            /// Returns a new panel on each call, so every ItemsControl using this template gets its
            /// own instance.
            /// </summary>
            public static object BuildHorizontalStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildSegmentButton(IServiceProvider serviceProvider)
            {
                var button = new Button();
                button.Classes.Add("seg");
                // The "seg-active" class follows the YearItem's IsSelected.
                button.BindClass("seg-active", new Binding("IsSelected"), null);
                button.Bind(ContentControl.ContentProperty, new Binding("Year"));
                button.Bind(Button.CommandProperty, new Binding("DataContext.SelectYearCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // The command receives the segment's own year.
                button.Bind(Button.CommandParameterProperty, new Binding("Year"));
                return button;
            }

            public static object BuildSpacedStackPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // 10px spacing between month sections, set at Template priority like the other
                // panel builders.
                panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Builds one archive month: a one-line header of name and counts, then a card listing
            /// its folders. The list reuses the "folder-rows" class, so the last-row divider rule
            /// applies here too, and its rows come from the static BuildFolderRow.
            /// </summary>
            public static object BuildArchiveMonth(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel { Spacing = 10 };

                var header = new TextBlock();
                panel.Children.Add(header);
                header.Margin = new Thickness(2, 0, 2, 0);

                var title = new Run();
                title.Bind(Run.TextProperty, new Binding("Name"));
                title.FontSize = 13;
                title.FontWeight = FontWeight.SemiBold;
                // The Run resolves "InkBrush" through its own resource lookup once its TextBlock
                // is in the tree.
                title.Bind(TextElement.ForegroundProperty, title.GetResourceObservable("InkBrush"));
                header.Inlines.Add(title);
                // Literal spaces and a spacer run separate the month name from the counts within
                // the same text line.
                header.Inlines.Add(" ");
                header.Inlines.Add(new Run { Text = "  " });
                header.Inlines.Add(" ");

                var summary = new Run();
                summary.Bind(Run.TextProperty, new Binding("Counts"));
                // Counts use the mono font at 11 in the muted ink colour, all bound as resources
                // like the title.
                summary.Bind(TextElement.FontFamilyProperty, summary.GetResourceObservable("JetBrainsMono"));
                summary.FontSize = 11;
                summary.Bind(TextElement.ForegroundProperty, summary.GetResourceObservable("Ink3Brush"));
                header.Inlines.Add(summary);

                var card = new Border();
                panel.Children.Add(card);
                card.Classes.Add("card");

                var rows = new ItemsControl();
                card.Child = rows;
                rows.Classes.Add("folder-rows");
                rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
                // No shared-size scope is set here; archive rows line up through the fixed 440 and
                // 70 pixel columns instead.
                rows.ItemTemplate = new FuncDataTemplate<UploadFolderRowItem>(
                    (_, _) => (Control)BuildFolderRow(serviceProvider));

                return panel;
            }

            /// <summary>
            /// Builds one folder row: name and meta, archive chips, the open button
            /// and the relocate strip below.
            /// </summary>
            public static object BuildFolderRow(IServiceProvider serviceProvider)
            {
                // Fixed widths: the chips get 440px and the open button 70px, and the name takes
                // the rest after two 16px gaps. In a 1000px row the name gets 1000 - 32 - 510 =
                // 458px.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,440,70"),
                    ColumnSpacing = 16,
                };

                // ----- Column 0: Name + meta -----
                var nameText = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Name" },
                    [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = "Name" }
                };
                // The [!property] initializers bind rather than set. Here the tooltip repeats
                // Name, so a trimmed name can still be read in full.
                nameText.Classes.Add("folder-name");

                var metaText = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "FinishedText" }
                };
                // The archive meta line shows FinishedText and has no warn or danger class
                // bindings, so it keeps the plain muted colour.
                metaText.Classes.Add("folder-meta");

                var nameStack = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        nameText,
                        metaText
                    }
                };
                Grid.SetColumn(nameStack, 0);
                grid.Children.Add(nameStack);

                // ----- Column 1: Archive chips -----
                var archivesControl = new ItemsControl
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding { Path = "Chips" },
                    ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel),
                    ItemTemplate = new FuncDataTemplate<ArchiveChipItem>((_, _) => BuildArchiveChip())
                };

                // The chips wrap in a horizontal WrapPanel inside the 440px column, so extra chips
                // move to a new line and make the row taller.
                Grid.SetColumn(archivesControl, 1);
                grid.Children.Add(archivesControl);

                // ----- Column 2: Open button -----
                var openButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The theme follows the "Btn" resource once the row is in the page's tree, as the
                // relocate strip's buttons get theirs.
                BindResource(openButton, ThemeProperty, "Btn");
                openButton.Classes.Add("sm");

                // Localized through the shared provider; a binding result is bound and any other
                // value is set as plain content.
                var openText = new LocalizeExtension("Uploads_Open").ProvideValue(serviceProvider);
                if (openText is IBinding openTextBinding)
                    openButton.Bind(ContentControl.ContentProperty, openTextBinding);
                else
                    openButton.Content = openText;

                // Same ancestor lookup as ViewModelBinding, so the page's OpenCommand receives the
                // folder item.
                openButton.Bind(Button.CommandProperty, new Avalonia.Data.Binding
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    },
                    Path = "DataContext.OpenCommand"
                });
                openButton.Bind(Button.CommandParameterProperty, new Avalonia.Data.Binding());

                Grid.SetColumn(openButton, 2);
                grid.Children.Add(openButton);

                // The content is bound to the folder item itself, so the RelocateStrip template
                // receives the folder. The strip is shown only while IsRelocating is true.
                var relocateStrip = new ContentControl
                {
                    [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(),
                    [!IsVisibleProperty] = new Avalonia.Data.Binding { Path = "IsRelocating" }
                };
                // "RelocateStrip" lives in the page's own resources, so it is found once the row is in
                // the page's tree.
                BindResource(relocateStrip, ContentControl.ContentTemplateProperty, "RelocateStrip");

                // The row stacks the three-column grid above the relocate strip. The "folder-row"
                // class adds the divider and padding and lets the last-row rule remove the
                // divider.
                var row = new Border
                {
                    Child = new StackPanel
                    {
                        Children =
                        {
                            grid,
                            relocateStrip
                        }
                    }
                };
                row.Classes.Add("folder-row");
                return row;
            }

            /// <summary>
            /// Each call creates a new horizontal WrapPanel for one chips list.
            /// </summary>
            public static Panel BuildItemsPanel()
            {
                return new WrapPanel
                {
                    Orientation = Orientation.Horizontal
                };
            }

            /// <summary>
            /// Builds one chip showing a label and a dimmed value, with a tooltip over the whole
            /// chip. Font and colour come from the "chip" descendant style and the outline from the
            /// "part" style.
            /// </summary>
            public static Control BuildArchiveChip()
            {
                var chip = new Border
                {
                    [!ToolTip.TipProperty] = new Avalonia.Data.Binding { Path = "Tooltip" },
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        Children =
                        {
                            new TextBlock
                            {
                                // Label and value sit 4px apart in one horizontal line; the value
                                // is drawn at 75% opacity to set it apart from the label.
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Label" }
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Avalonia.Data.Binding { Path = "Value" },
                                Opacity = 0.75
                            }
                        }
                    }
                };
                // The "chip" class must be present for the "part" class to have any effect, since
                // that style matches both classes together.
                chip.Classes.Add("chip");
                // The path "!IsComplete" negates the value, so the "part" class is applied only when
                // IsComplete is false.
                chip.BindClass("part", new Avalonia.Data.Binding { Path = "!IsComplete" }, null);
                return chip;
            }
        }
    }
}
