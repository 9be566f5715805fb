/*
 * Maps a file row status to a foreground brush, building a new SolidColorBrush from a fixed hex
 * color on every call. Any value that is not a FileRowStatus yields UnsetValue, so the binding
 * gets no value from this converter.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Valdazo.Models;

namespace Valdazo.Converters;

public sealed class StatusToForegroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is FileRowStatus status)
        {
            return new SolidColorBrush(ForegroundFor(status));
        }
        return AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// One-way converter: converting a brush back to a status is not supported and throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Unlike the background mapping, an unlisted status falls back to Gray instead of Transparent,
    /// so its text still draws.
    /// </summary>
    private static Color ForegroundFor(FileRowStatus s) => s switch
    {
        FileRowStatus.Saved        => Color.Parse("#16A34A"),
        FileRowStatus.SavedDbOnly  => Color.Parse("#D97706"),
        FileRowStatus.Processing   => Color.Parse("#1E4FD8"),
        FileRowStatus.Uploading    => Color.Parse("#0891B2"),
        FileRowStatus.Pending      => Color.Parse("#64748B"),
        FileRowStatus.Queued       => Color.Parse("#6B6F7A"),
        FileRowStatus.Failed       => Color.Parse("#DC2626"),
        FileRowStatus.Cancelled    => Color.Parse("#B45309"),
        _                          => Colors.Gray
    };
}
