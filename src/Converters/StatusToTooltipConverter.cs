using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.Converters;

/// <summary>
/// Преобразует статус строки, причину и <see cref="UiText"/> в пояснение для ячейки «Статус».
/// Возвращает <c>null</c>, когда у статуса нет пояснения, — тогда тултип не показывается.
/// Трёхзначный <see cref="IMultiValueConverter"/>: значения (<see cref="FileRowStatus"/>, причина, <see cref="UiText"/>)
/// — биндинг видит и смену статуса строки, и смену языка.
/// </summary>
public sealed class StatusToTooltipConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The reason may be absent or non-string; it is passed on as null in that case while the
        // status and UiText must still match.
        if (values is not [FileRowStatus status, var reasonRaw, UiText text])
        {
            return null;
        }

        // The resolver decides which status and reason pairs have a tooltip; a null key means none
        // is shown.
        string? key = StatusTooltipResolver.ResolveKey(status, reasonRaw as string);
        return key is not null ? text[key] : null;
    }
}
