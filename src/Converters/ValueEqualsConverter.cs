using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Valdazo.Converters;

/// <summary>
/// Equality converter for binding a set of radio-like buttons to a single source property.
/// Converts a value to bool by comparing against a string parameter (ignoring case); on
/// <see cref="ConvertBack"/>, only a checked button propagates a write—unchecked buttons
/// return <c>BindingOperations.DoNothing</c> so inactive buttons never clobber the source value.
/// <para>
/// Example usage in XAML:
/// <c>&lt;RadioButton IsChecked="{Binding Format, Converter={x:Static conv:ValueEqualsConverter.Instance}, ConverterParameter=SRT}"/&gt;</c>
/// </para>
/// </summary>
public sealed class ValueEqualsConverter : IValueConverter
{
    /// <summary>Singleton instance. Use <c>conv:ValueEqualsConverter.Instance</c> in XAML.</summary>
    public static ValueEqualsConverter Instance { get; } = new();

    /// <inheritdoc />
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Matching goes through ToString with case ignored, so an enum value Srt checks the button
        // whose parameter is SRT.
        return value is not null && parameter is string p && string.Equals(value.ToString(), p, StringComparison.OrdinalIgnoreCase);
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Ignore false bindings (the button isn't checked). Only propagate true for the checked button.
        if (value is not bool b || !b || parameter is not string p)
            return BindingOperations.DoNothing;

        // Unwraps nullable targets so a property typed as a nullable enum still parses the
        // parameter into the enum.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        if (type.IsEnum)
            return Enum.Parse(type, p, ignoreCase: true);
        if (type == typeof(bool))
            return bool.Parse(p);
        // Any other target type receives the parameter string unchanged.
        return p;
    }
}
