using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Valdazo.Markup;
using Valdazo.ViewModels.Upload;
using Valdazo.Views.Controls;
using System;

namespace Valdazo.Views.Upload
{
    public partial class UploadsView : UserControl
    {
        /// <summary>
        /// Builds the whole view in code rather than loading markup: local styles first, then the
        /// page tree inside a vertical scroll viewer, then an empty name scope for this control.
        /// </summary>
        private void BuildLayout()
        {
            Styles.Add(new Style(x => x.OfType<Border>().Class("folder-row"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, FindStaticResource("LineBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11)),
                }
            });
            // Drops the bottom rule on the last folder row so it does not double up with the
            // card's own border. NthLastChild(0, 1) matches only the final ContentPresenter the
            // ItemsControl generates, so the match moves when rows are added or removed.
            Styles.Add(new Style(x => x.OfType<ItemsControl>().Class("folder-rows")
                .Descendant().OfType<ContentPresenter>().NthLastChild(0, 1)
                .Descendant().OfType<Border>().Class("folder-row"))
            {
                Setters =
                {
                    new Setter(Border.BorderThicknessProperty, new Thickness(0)),
                }
            });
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
            // The "warn" and "danger" styles are added after the base "folder-meta" style and only
            // override the foreground, so a row's meta text keeps the size, margin and trimming of
            // the base style.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-meta").Class("warn"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("WarnBrush")),
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("folder-meta").Class("danger"))
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, FindStaticResource("DangerBrush")),
                }
            });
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
            // A "part" chip keeps the accent border and ink from the "chip" style but gets a fully
            // transparent background, a 1px border and padding one unit tighter on each side, 5,3
            // against 6,4.
            Styles.Add(new Style(x => x.OfType<Border>().Class("chip").Class("part"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Decorator.PaddingProperty, new Thickness(5, 3, 5, 3)),
                }
            });
            // Text inside any chip gets the small mono accent look; this selector matches
            // descendants, so it also reaches text nested deeper in a chip's content.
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

            // Registered before the tree is built, so templates created below can look up
            // "RelocateStrip" among this control's resources.
            Resources.Add("RelocateStrip", CreateRelocateStripTemplate());

            // Horizontal scrolling is disabled so children are measured to the view's width; that
            // is what lets the trimming and wrapping styles above take effect instead of the page
            // growing sideways.
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                AllowAutoHide = true,
            };
            Content = scrollViewer;

            var root = new StackPanel { Spacing = 16 };
            scrollViewer.Content = root;
            // Page margin comes from a resource so it follows the application's spacing rather
            // than a fixed value here.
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
            Localize(title, TextBlock.TextProperty, "Uploads_Title");
            SetResource(title, TextBlock.ForegroundProperty, "InkBrush");

            var subtitle = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            header.Children.Add(subtitle);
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
            // context reports HasWarn.
            attention.Bind(Visual.IsVisibleProperty, new Binding("HasWarn"));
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
            // "on-tint" marks the badge as sitting on the warning-tinted background of the
            // attention panel.
            countBadge.Classes.Add("on-tint");
            countBadge.Bind(CountBadge.CountProperty, new Binding("Count"));
            countBadge.Bind(CountBadge.ToneProperty, new Binding("CountTone"));

            var attentionHint = new TextBlock();
            attentionHeader.Children.Add(attentionHint);
            attentionHint.Classes.Add("block-hint");
            SetResource(attentionHint, TextBlock.ForegroundProperty, "Ink2Brush");
            Localize(attentionHint, TextBlock.TextProperty, "Uploads_AttentionHint");

            var folderCard = new Border();
            attentionContent.Children.Add(folderCard);
            folderCard.Classes.Add("card");

            var folderRows = new ItemsControl();
            folderCard.Child = folderRows;
            folderRows.Classes.Add("folder-rows");
            // Makes this ItemsControl a shared-size scope so grid columns with a shared size group
            // inside each folder row line up across all rows.
            Grid.SetIsSharedSizeScope(folderRows, true);
            folderRows.Bind(ItemsControl.ItemsSourceProperty, new Binding("Folders"));
            // Each folder row is built by CreateFolderRow; the data template ignores its arguments
            // and takes the row's data from the inherited data context.
            folderRows.ItemTemplate = new FuncDataTemplate<UploadFolderRowItem>((_, _) => CreateFolderRow());

            // Archive block
            var archive = new StackPanel
            {
                Spacing = 10,
                Margin = new Thickness(0, 8, 0, 0),
            };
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
            // The year selector and the month list share the HasArchive binding, while the empty
            // message at the next step uses its negation, so exactly one of the two states shows.
            yearSegment.Bind(Visual.IsVisibleProperty, new Binding("HasArchive"));

            var years = new ItemsControl();
            yearSegment.Child = years;
            // The year selector is fed from ArchivedMonths, while the month list below is fed from
            // Files; the items are templated as YearItem and ArchiveMonthItem respectively.
            years.Bind(ItemsControl.ItemsSourceProperty, new Binding("ArchivedMonths"));
            years.ItemsPanel = new FuncTemplate<Panel?>(CreateArchiveYearsPanel);
            years.ItemTemplate = new FuncDataTemplate<YearItem>((_, _) => CreateArchiveYear());

            var archiveEmpty = new TextBlock
            {
                FontSize = 12,
                Margin = new Thickness(2, 0, 2, 0),
            };
            archive.Children.Add(archiveEmpty);
            Localize(archiveEmpty, TextBlock.TextProperty, "Uploads_ArchiveEmpty");
            SetResource(archiveEmpty, TextBlock.ForegroundProperty, "Ink3Brush");
            // The leading "!" in the path negates the bound value, so this message shows only
            // while HasArchive is false.
            archiveEmpty.Bind(Visual.IsVisibleProperty, new Binding("!HasArchive"));

            var months = new ItemsControl();
            archive.Children.Add(months);
            months.Bind(ItemsControl.ItemsSourceProperty, new Binding("Files"));
            months.Bind(Visual.IsVisibleProperty, new Binding("HasArchive"));
            months.ItemsPanel = new FuncTemplate<Panel?>(CreateArchiveMonthsPanel);
            months.ItemTemplate = new FuncDataTemplate<ArchiveMonthItem>((_, _) => CreateArchiveMonth());

            // Gives this control its own name scope and completes it at once, so nothing can be
            // registered in it afterwards.
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// Looks the key up in this control's resource chain first and falls back to the
        /// application resources; the result is null when neither has it, and the setter then
        /// receives null.
        /// </summary>
        private object? FindStaticResource(string key) =>
            this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

        /// <summary>
        /// Assigns the value once instead of binding it, so later changes to the resource, such as
        /// a theme switch, do not reach the target.
        /// </summary>
        private void SetResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.SetValue(property, FindStaticResource(key));

        /// <summary>
        /// Runs the markup extension by hand, because no XAML loader supplies it here. A binding
        /// result is attached so the text follows changes; any other result is assigned once.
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
        /// Minimal service provider for ProvideValue: it answers only requests for a type it
        /// implements, IServiceProvider or IProvideValueTarget, and returns null for every other
        /// service.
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

            public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        }
    }
}
