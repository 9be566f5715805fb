/*
 * Turns a two-value binding input, an editorial summary and the current UiText table, into the
 * localized string for that summary. Because UiText is one of the values, the binding re-evaluates
 * when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valdazo.Services;
using Valdazo.ViewModels.Upload;

namespace Valdazo.Converters;

/// <summary>
/// Преобразует (<see cref="EditorialSummary"/>, <see cref="UiText"/>) в локализованный текст.
/// </summary>
public sealed class EditorialSummaryToTextConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Matches only exactly two values of these types in this order; anything else, including
        // an unresolved binding, yields UnsetValue.
        if (values is [EditorialSummary summary, UiText text])
        {
            return text[KeyFor(summary)];
        }
        return AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// An enum value outside the four named cases throws rather than falling back to some default
    /// key.
    /// </summary>
    private static string KeyFor(EditorialSummary summary) => summary switch
    {
        EditorialSummary.PhotosAndVideos => "Stocks_EditorialPhotosAndVideos",
        EditorialSummary.PhotosOnly => "Stocks_EditorialPhotosOnly",
        EditorialSummary.VideosOnly => "Stocks_EditorialVideosOnly",
        EditorialSummary.None => "Stocks_EditorialNotAccepted",
        _ => throw new ArgumentOutOfRangeException(nameof(summary), summary, null)
    };
}
