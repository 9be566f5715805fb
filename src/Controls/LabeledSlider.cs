/*
 * A reusable slider control that shows a caption with the current value on one row, the slider
 * itself on the next, and three text marks under the left edge, centre and right edge. The outer
 * XAML sets the styled properties, and the constructor builds the child controls once and binds
 * each child to one of those properties. Value is the only property bound both ways, so dragging
 * the inner slider writes back to Value and, through it, to whatever is bound to the control. The
 * value text is the only child not bound; OnPropertyChanged rebuilds it whenever Value or
 * ValuePrefix changes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Valdazo.Controls;

/// <summary>
/// A slider with its caption and current value above it and the marks for the minimum, the middle
/// and the maximum below it.
/// </summary>
public class LabeledSlider : UserControl
{
    public static readonly StyledProperty<string> LabelProperty =
        AvaloniaProperty.Register<LabeledSlider, string>(nameof(Label), "");

    public static readonly StyledProperty<string> ValuePrefixProperty =
        AvaloniaProperty.Register<LabeledSlider, string>(nameof(ValuePrefix), "");

    public static readonly StyledProperty<string> MinLabelProperty =
        AvaloniaProperty.Register<LabeledSlider, string>(nameof(MinLabel), "");

    public static readonly StyledProperty<string> MidLabelProperty =
        AvaloniaProperty.Register<LabeledSlider, string>(nameof(MidLabel), "");

    public static readonly StyledProperty<string> MaxLabelProperty =
        AvaloniaProperty.Register<LabeledSlider, string>(nameof(MaxLabel), "");

    /// <summary>
    /// Registered two-way by default, so a binding like Value="{Binding X}" in XAML carries slider
    /// drags back to X without Mode=TwoWay.
    /// </summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<LabeledSlider, double>(nameof(Value), defaultBindingMode: BindingMode.TwoWay);

    public static readonly StyledProperty<double> MinimumProperty =
        AvaloniaProperty.Register<LabeledSlider, double>(nameof(Minimum));

    /// <summary>
    /// Minimum defaults to 0 and Maximum to 100, so an unconfigured control runs from 0 to 100.
    /// </summary>
    public static readonly StyledProperty<double> MaximumProperty =
        AvaloniaProperty.Register<LabeledSlider, double>(nameof(Maximum), 100);

    public static readonly StyledProperty<double> TickFrequencyProperty =
        AvaloniaProperty.Register<LabeledSlider, double>(nameof(TickFrequency));

    public static readonly StyledProperty<bool> IsSnapToTickEnabledProperty =
        AvaloniaProperty.Register<LabeledSlider, bool>(nameof(IsSnapToTickEnabled));

    /// <summary>
    /// The value text is kept as a field because it is updated by code and not bound.
    /// </summary>
    private readonly TextBlock _valueText;

    public string Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string ValuePrefix { get => GetValue(ValuePrefixProperty); set => SetValue(ValuePrefixProperty, value); }
    public string MinLabel { get => GetValue(MinLabelProperty); set => SetValue(MinLabelProperty, value); }
    public string MidLabel { get => GetValue(MidLabelProperty); set => SetValue(MidLabelProperty, value); }
    public string MaxLabel { get => GetValue(MaxLabelProperty); set => SetValue(MaxLabelProperty, value); }
    public double Value { get => GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Minimum { get => GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
    public double Maximum { get => GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public double TickFrequency { get => GetValue(TickFrequencyProperty); set => SetValue(TickFrequencyProperty, value); }
    public bool IsSnapToTickEnabled { get => GetValue(IsSnapToTickEnabledProperty); set => SetValue(IsSnapToTickEnabledProperty, value); }

    public LabeledSlider()
    {
        // One-way binding, so later changes to Label reach the caption without any code here.
        var caption = new TextBlock { [!TextBlock.TextProperty] = this[!LabelProperty] };
        caption.Classes.Add("lbl");
        _valueText = new TextBlock
        {
            FontSize = 12,
            [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("JetBrainsMono"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("InkBrush"),
        };
        // Column 1 of the "*,Auto" grid below: the value text takes only the width it needs, and
        // the caption fills the rest on the left.
        Grid.SetColumn(_valueText, 1);

        // Only Value uses the two-way (!!) form; range, tick frequency and snapping are one-way,
        // so the inner slider never writes them back.
        var slider = new Slider
        {
            [!!RangeBase.ValueProperty] = this[!!ValueProperty],
            [!RangeBase.MinimumProperty] = this[!MinimumProperty],
            [!RangeBase.MaximumProperty] = this[!MaximumProperty],
            [!Slider.TickFrequencyProperty] = this[!TickFrequencyProperty],
            [!Slider.IsSnapToTickEnabledProperty] = this[!IsSnapToTickEnabledProperty],
        };

        // The three marks sit in equal-width columns; the left and right marks align to their
        // outer edges, so they line up with the slider's ends.
        var min = Mark(MinLabelProperty, HorizontalAlignment.Left, 0);
        var mid = Mark(MidLabelProperty, HorizontalAlignment.Center, 1);
        var max = Mark(MaxLabelProperty, HorizontalAlignment.Right, 2);

        Content = new StackPanel
        {
            Children =
            {
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { caption, _valueText } },
                slider,
                new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), Children = { min, mid, max } },
            },
        };
        // Sets the first text, since nothing else sets it until Value or ValuePrefix changes.
        UpdateValueText();
    }

    /// <summary>
    /// Builds one mark under the slider, bound one-way to the given string property and placed in
    /// the given grid column.
    /// </summary>
    private TextBlock Mark(StyledProperty<string> text, HorizontalAlignment alignment, int column)
    {
        var mark = new TextBlock
        {
            FontSize = 10,
            HorizontalAlignment = alignment,
            [!TextBlock.TextProperty] = this[!text],
            [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("JetBrainsMono"),
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Ink3Brush"),
        };
        Grid.SetColumn(mark, column);
        return mark;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        // The base call comes first so that Avalonia's own handling of the change runs before the
        // text is refreshed.
        base.OnPropertyChanged(change);
        if (change.Property == ValueProperty || change.Property == ValuePrefixProperty)
            UpdateValueText();
    }

    // The value reads as a whole number, e.g. "~150": the bound settings are integers.
    private void UpdateValueText()
    {
        // Guards a property change raised before the constructor has assigned _valueText. The "0"
        // format rounds to a whole number with no group separator: a Value of 72.4 with prefix "~"
        // shows "~72", and 1500 shows "~1500".
        if (_valueText != null)
            _valueText.Text = $"{ValuePrefix}{Value:0}";
    }
}
