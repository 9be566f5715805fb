/*
 * Maps a file row status to a background brush, building a new SolidColorBrush from a fixed hex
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

public sealed class StatusToBackgroundConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is FileRowStatus status)
        {
            return new SolidColorBrush(BackgroundFor(status));
        }
        return AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// One-way converter: converting a brush back to a status is not supported and throws.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// SavedDbOnly and Cancelled share the same hex value, so those rows cannot be told apart by
    /// background alone; an unlisted status gets Transparent.
    /// </summary>
    private static Color BackgroundFor(FileRowStatus s) => s switch
    {
        FileRowStatus.Saved        => Color.Parse("#F0FDF4"),
        FileRowStatus.SavedDbOnly  => Color.Parse("#FFFBEB"),
        FileRowStatus.Processing   => Color.Parse("#EEF2FB"),
        FileRowStatus.Uploading    => Color.Parse("#ECFEFF"),
        FileRowStatus.Pending      => Color.Parse("#F1F5F9"),
        FileRowStatus.Queued       => Color.Parse("#F5F4F1"),
        FileRowStatus.Failed       => Color.Parse("#FEF2F2"),
        FileRowStatus.Cancelled    => Color.Parse("#FFFBEB"),
        _                          => Colors.Transparent
    };
}
