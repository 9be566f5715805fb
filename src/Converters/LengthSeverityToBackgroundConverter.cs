using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Valdazo.Models;

namespace Valdazo.Converters;

/// <summary>
/// Maps a <see cref="LengthSeverity"/> to the row highlight: a muted amber
/// tint for <c>Warning</c>, a muted red tint for <c>Exceeded</c>, and fully
/// transparent for <c>Ok</c> so an in-budget file gets no extra chrome.
/// </summary>
public sealed class LengthSeverityToBackgroundConverter : IValueConverter
{
    /// <summary>
    /// Transparent rather than a null brush, so the binding always receives a concrete brush.
    /// </summary>
    private static readonly Color OkBackground = Colors.Transparent;
    private static readonly Color WarningBackground = Color.Parse("#FEF3C7");
    private static readonly Color ExceededBackground = Color.Parse("#FEF2F2");

    /// <summary>
    /// Mirrors the foreground converter: null or non-severity input returns UnsetValue.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not LengthSeverity severity)
            return AvaloniaProperty.UnsetValue;
        return new SolidColorBrush(BackgroundFor(severity));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Color BackgroundFor(LengthSeverity s) => s switch
    {
        LengthSeverity.Warning => WarningBackground,
        LengthSeverity.Exceeded => ExceededBackground,
        _ => OkBackground,
    };
}
