using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Valdazo.Services;

namespace Valdazo.Converters;

/// <summary>
/// Двухзначный <see cref="IMultiValueConverter"/>: значения (аргумент формата, <see cref="UiText"/>) →
/// строка по ключу-параметру с подстановкой аргумента <c>{0}</c>. Позволяет через <c>IMultiBinding</c>
/// делать <c>StringFormat</c>-подобные привязки, помнящие язык, вместо жёстких русских
/// <c>StringFormat=</c>. Возвращает пустую строку, пока аргумент пуст или ещё не разрешился
/// (<c>Avalonia.UnsetValueType</c>).
/// </summary>
public sealed class LocalizedFormatConverter : IMultiValueConverter
{
    public static LocalizedFormatConverter Instance { get; } = new();

    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // The argument must be non-null, resolved and not an empty string, otherwise an empty
        // string is returned instead of a template with a blank gap.
        if (parameter is not string key || values is not [{ } arg, UiText text] ||
            arg is null or UnsetValueType or string { Length: 0 })
        {
            return "";
        }

        // The parameter is the resource key; the argument fills the {0} placeholder of the
        // localized template.
        return text.Format(key, arg);
    }
}
