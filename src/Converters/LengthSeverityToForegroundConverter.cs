using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Valdazo.Models;

namespace Valdazo.Converters;

/// <summary>
/// Maps a <see cref="LengthSeverity"/> to the status-line foreground: amber
/// for <c>Warning</c>, red for <c>Exceeded</c>, muted for <c>Ok</c> so an
/// in-budget file reads as informational rather than alarming.
/// </summary>
public sealed class LengthSeverityToForegroundConverter : IValueConverter
{
    /// <summary>
    /// Only the default arm of ForegroundFor uses this colour, so any severity value besides
    /// Warning and Exceeded also reads as muted rather than alarming.
    /// </summary>
    private static readonly Color OkForeground = Color.Parse("#6B6F7A");
    private static readonly Color WarningForeground = Color.Parse("#B45309");
    private static readonly Color ExceededForeground = Color.Parse("#DC2626");

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-severity value yields UnsetValue, so the target property falls back to its
        // own default instead of receiving a brush.
        if (value is not LengthSeverity severity)
            return AvaloniaProperty.UnsetValue;
        // A new brush is built on every conversion; the colours themselves are shared statics.
        return new SolidColorBrush(ForegroundFor(severity));
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static Color ForegroundFor(LengthSeverity s) => s switch
    {
        LengthSeverity.Warning => WarningForeground,
        LengthSeverity.Exceeded => ExceededForeground,
        _ => OkForeground,
    };
}
