/*
 * Shows a "Length / Limit" text that redraws whenever either styled property changes, e.g. Length
 * 42 and Limit 100 read "42 / 100".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Valdazo.Views.Controls;

public partial class LengthCounter : UserControl
{
    public static readonly StyledProperty<int> LengthProperty =
        AvaloniaProperty.Register<LengthCounter, int>("Length");

    public static readonly StyledProperty<int> LimitProperty =
        AvaloniaProperty.Register<LengthCounter, int>("Limit");

    public int Length
    {
        get => GetValue(LengthProperty);
        set => SetValue(LengthProperty, value);
    }

    public int Limit
    {
        get => GetValue(LimitProperty);
        set => SetValue(LimitProperty, value);
    }

    public LengthCounter()
    {
        InitializeComponent(true);
        // Property changes raised before InitializeComponent have nothing to write into, so this
        // call catches the text up once the control is loaded.
        UpdateText();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == LengthProperty || e.Property == LimitProperty)
            UpdateText();
    }

    private void UpdateText()
    {
        // Display stays null until InitializeComponent has run, so updates before then are skipped
        // rather than throwing.
        if (Display != null)
            Display.Text = $"{Length} / {Limit}";
    }
}
