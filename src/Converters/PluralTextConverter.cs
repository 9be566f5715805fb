using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valdazo.Services;

namespace Valdazo.Converters;

/// <summary>
/// Двухзначный <see cref="IMultiValueConverter"/>: значения (<c>int count</c>, <see cref="UiText"/>) →
/// строка по базовому ключу-параметру с плюрализацией через <c>UiText.Plural</c>.
/// Позволяет делать биндинги, помнящие язык и число, вместо громоздких <c>&lt;Run&gt;</c>-склеек.
/// </summary>
public sealed class PluralTextConverter : IMultiValueConverter
{
    public static PluralTextConverter Instance { get; } = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A count of any other type, such as long or a boxed string, is rejected and yields an
        // empty string.
        if (parameter is not string key ||
            values is not [int count, UiText text])
        {
            return "";
        }

        // The count is passed as a named argument called count, which the plural templates for the
        // key must reference.
        return text.Plural(key, ("count", count));
    }
}
