/*
 * Renders a comma-separated option string as a row of buttons in PART_Panel and keeps
 * SelectedValue in step with them. Changing Options or Labels discards and rebuilds every button,
 * while changing SelectedValue only moves the seg-active class. A click writes the button's Tag to
 * SelectedValue, and the property-change handler then re-marks the active button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;

namespace Valdazo.Controls;

/// <summary>
/// A row of segmented buttons, one per comma-separated option; clicking a button
/// makes its option the <see cref="SelectedValue"/>.
/// </summary>
public partial class SegmentedPicker : UserControl
{
    public static readonly StyledProperty<string> OptionsProperty =
        AvaloniaProperty.Register<SegmentedPicker, string>(
            nameof(Options),
            defaultValue: "");

    public string Options
    {
        get => GetValue(OptionsProperty);
        set => SetValue(OptionsProperty, value);
    }

    /// <summary>
    /// TwoWay by default, so a click's selection flows back to the bound source without the binding
    /// having to ask for it.
    /// </summary>
    public static readonly StyledProperty<string> SelectedValueProperty =
        AvaloniaProperty.Register<SegmentedPicker, string>(
            nameof(SelectedValue),
            defaultValue: "",
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public string SelectedValue
    {
        get => GetValue(SelectedValueProperty);
        set => SetValue(SelectedValueProperty, value);
    }

    public static readonly StyledProperty<string> LabelsProperty =
        AvaloniaProperty.Register<SegmentedPicker, string>(
            nameof(Labels),
            defaultValue: "");

    /// <summary>
    /// Optional comma-separated display labels. Used as button text when their count matches Options.
    /// </summary>
    public string Labels
    {
        get => GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public SegmentedPicker()
    {
        InitializeComponent();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == OptionsProperty || change.Property == LabelsProperty)
        {
            RebuildButtons();
        }
        else if (change.Property == SelectedValueProperty)
        {
            UpdateActiveButton();
        }
    }

    private void RebuildButtons()
    {
        PART_Panel.Children.Clear();

        // Empty entries and surrounding spaces are dropped, so "a, ,b" gives the two options a and
        // b. An empty Options gives no buttons at all.
        string[] optionValues = Options.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string[] labelTexts = Labels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Labels are all-or-nothing: if the counts differ, every button shows its option value
        // instead. For example, Options "lo,hi" with Labels "Low" gives buttons reading lo and hi.
        bool hasLabels = labelTexts.Length == optionValues.Length;

        for (int i = 0; i < optionValues.Length; i++)
        {
            string optionValue = optionValues[i];
            var button = new Button
            {
                Content = hasLabels ? labelTexts[i] : optionValue,
                Tag = optionValue
            };
            button.Classes.Add("seg");
            // A rebuild marks the active button itself, since UpdateActiveButton only runs when
            // SelectedValue changes.
            if (optionValue == SelectedValue)
            {
                button.Classes.Add("seg-active");
            }
            button.Click += OnOptionClick;
            PART_Panel.Children.Add(button);
        }
    }

    private void UpdateActiveButton()
    {
        foreach (Button b in PART_Panel.Children.OfType<Button>())
        {
            b.Classes.Remove("seg-active");
            // Matching is an exact, case-sensitive comparison against the Tag string. A
            // SelectedValue that matches no option leaves no button active.
            if (b.Tag?.ToString() == SelectedValue)
            {
                b.Classes.Add("seg-active");
            }
        }
    }

    private void OnOptionClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            // Setting SelectedValue raises OnPropertyChanged, which updates the active class.
            // Clicking the already selected button sets an equal value and raises no change.
            SelectedValue = button.Tag?.ToString() ?? "";
        }
    }
}
