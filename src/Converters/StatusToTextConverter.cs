using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.Converters;

/// <summary>
/// Преобразует <see cref="FileRowStatus"/> в локализованный текст колонки «Статус».
/// Двухзначный <see cref="IMultiValueConverter"/>: значения (<see cref="FileRowStatus"/>, <see cref="UiText"/>)
/// — биндинг видит и смену статуса строки, и смену языка.
/// </summary>
public sealed class StatusToTextConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values is [FileRowStatus status, UiText text])
        {
            return text[KeyFor(status)];
        }
        return AvaloniaProperty.UnsetValue;
    }

    /// <summary>
    /// SavedDbOnly maps to the FileStatus_CsvOnly key; an unknown status falls back to the Queued
    /// text instead of throwing.
    /// </summary>
    private static string KeyFor(FileRowStatus status) => status switch
    {
        FileRowStatus.Queued => "FileStatus_Queued",
        FileRowStatus.Uploading => "FileStatus_Uploading",
        FileRowStatus.Pending => "FileStatus_Pending",
        FileRowStatus.Processing => "FileStatus_Processing",
        FileRowStatus.Saved => "FileStatus_Saved",
        FileRowStatus.Failed => "FileStatus_Failed",
        FileRowStatus.Cancelled => "FileStatus_Cancelled",
        FileRowStatus.SavedDbOnly => "FileStatus_CsvOnly",
        _ => "FileStatus_Queued"
    };
}
