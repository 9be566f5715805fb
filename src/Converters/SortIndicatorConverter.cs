using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Valdazo.ViewModels.Queue;

namespace Valdazo.Converters;

/// <summary>
/// Преобразует парный вход (<see cref="SortColumn"/>, направление по убыванию) в геометрию стрелки
/// сортировки для заголовка таблицы: <c>null</c>, когда сортировка идёт не по этой колонке, иначе
/// <c>IconChevronUp</c> (по возрастанию) / <c>IconChevronDown</c> (по убыванию). Целевая колонка — <c>ConverterParameter</c>.
/// </summary>
public sealed class SortIndicatorConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The first value is the active sort column and the second the descending flag; a missing
        // or unresolved value hides the arrow.
        if (values.Count < 2
            || values[0] is not SortColumn sort
            || values[1] is not bool desc)
        {
            return null;
        }

        // Для колонки None и для колонки, по которой не сортируют, индикатор не нужен.
        if (parameter is not string target
            || !Enum.TryParse(target, ignoreCase: true, out SortColumn column)
            || column == SortColumn.None
            || sort != column)
        {
            return null;
        }

        string key = desc ? "IconChevronDown" : "IconChevronUp";
        // The arrow geometry comes from application resources; a missing resource, a resource that
        // is not a StreamGeometry, or no running application gives null and no arrow.
        return Application.Current?.Resources.TryGetResource(key, null, out var resource) == true
            ? resource as StreamGeometry
            : null;
    }
}
