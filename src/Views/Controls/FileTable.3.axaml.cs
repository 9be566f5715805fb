using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using Valdazo.Services;

namespace Valdazo.Views.Controls;

/// <summary>
/// File grid with per-row custom rendering. Each row shows selection,
/// thumbnail, name and title, length checks, duration, size and status,
/// and forwards press, attach and detach events to the row handlers.
/// </summary>
public partial class FileTable : UserControl
{
    public FileTable()
    {
        InitializeComponent();
    }

    private object? Res(string key) => this.FindResource(key);

    private static Binding Localized(string path) =>
        new Binding(path) { Source = LocalizationService.Instance };

    /// <summary>
    /// Builds one row; its data context supplies the bound values.
    /// </summary>
    private Control BuildRow()
    {
        // The fully transparent background (alpha 0) still counts for hit testing, so presses on
        // empty space within the row reach the row handler. A null background would let them fall
        // through.
        var row = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Height = 44,
            Padding = new Thickness(12, 0, 12, 0),
        };
        row.Classes.Add("row");
        row.SetValue(Border.BorderBrushProperty, Res("LineBrush"));
        // Bubble catches presses that start on child cells. Presses a child marks handled, such as
        // a check box click, do not arrive here because handledEventsToo is not set.
        row.AddHandler(PointerPressedEvent, OnRowPointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // Attach and detach are wired once per built row, so every row instance built here carries
        // its own subscriptions.
        row.AttachedToVisualTree += OnRowAttached;
        row.DetachedFromVisualTree += OnRowDetached;

        // Column indexes used below depend on this order: 0 check, 1 thumbnail, 2 names (star
        // width), 3 and 4 length badges, 5 duration, 6 size, 7 status. Column 8 is left empty as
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

        var thumbPanel = new Panel();
        thumbFrame.Child = thumbPanel;

        var topStop = new GradientStop { Offset = 0 };
        topStop.SetValue(GradientStop.ColorProperty, Res("VideoPlaceholderTopColor"));
        var bottomStop = new GradientStop { Offset = 1 };
        bottomStop.SetValue(GradientStop.ColorProperty, Res("VideoPlaceholderBottomColor"));
        // Relative points run the gradient diagonally from the top-left corner to the bottom-right
        // corner, whatever the frame size.
        var placeholderBrush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        placeholderBrush.GradientStops.Add(topStop);
        placeholderBrush.GradientStops.Add(bottomStop);
        // Children stack in insertion order: the gradient, then the play glyph, then the image on
        // top. A loaded thumbnail therefore covers the glyph.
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
        // The image is hidden while Thumbnail is null, so the placeholder and glyph show through
        // instead.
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

        var title = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.SetValue(TextBlock.ForegroundProperty, Res("Ink2Brush"));
        names.Children.Add(title);

        // Length checks
        grid.Children.Add(BuildLengthBadge(3, "TitleSeverity", "TitleLengthText", "TitleLength", "TitleMaxLength"));
        grid.Children.Add(BuildLengthBadge(4, "DescriptionSeverity", "DescriptionLengthText", "DescriptionLength", "DescriptionMaxLength"));

        // Duration and size
        grid.Children.Add(BuildMonoCell(5, new Binding("DurationText") { FallbackValue = "—", TargetNullValue = "—" }));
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
        status.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = (IValueConverter?)Res("StatusToBackground"),
        });
        // The StatusToTooltip converter receives values in binding order: Status, ErrorMessage,
        // language.
        var statusTip = new MultiBinding { Converter = (IMultiValueConverter?)Res("StatusToTooltip") };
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
    /// converter receives severity, length, max length and language, in that order.
    /// </summary>
    private Border BuildLengthBadge(int column, string severityPath, string textPath, string lengthPath, string maxLengthPath)
    {
        var badge = new Border
        {
            Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, column);
        badge.SetValue(Border.CornerRadiusProperty, Res("RadiusXs"));
        badge.Bind(Border.BackgroundProperty, new Binding(severityPath)
        {
            Converter = (IValueConverter?)Res("LengthSeverityToBackground"),
        });

        var tip = new MultiBinding { Converter = (IMultiValueConverter?)Res("LengthSeverityToTooltip") };
        tip.Bindings.Add(new Binding(severityPath));
        tip.Bindings.Add(new Binding(lengthPath));
        tip.Bindings.Add(new Binding(maxLengthPath));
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
    /// Builds a centred, monospaced, secondary-ink text cell in the given column.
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
