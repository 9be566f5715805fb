using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Valdazo.Models;
using Valdazo.Services;

namespace Valdazo.Converters;

/// <summary>
/// Renders the hover explainer for a line-length violation. Returns null when the cue is
/// quiet (no violation), so the tooltip has nothing to show. When the longest line is above
/// the hard cap, the tooltip points at that cap instead. Multi-bound because the tooltip
/// spans the severity (to pick the text), both counts, and the UiText used for formatting.
/// </summary>
public sealed class LengthSeverityToTooltipConverter : IMultiValueConverter
{
    private const int HardCapMax = 200;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Values arrive in binding order: severity, longest line, over count, UiText. Anything
        // shorter, longer or mistyped gives no tooltip.
        if (values is not { Count: 4 }
            || values[0] is not LengthSeverity severity
            || values[3] is not UiText t)
            return null;
        if (severity == LengthSeverity.Ok)
            return null;

        // A missing or non-int count becomes 0 rather than failing the conversion.
        var longest = values[1] as int? ?? 0;
        var over = values[2] as int? ?? 0;

        // The hard-cap check runs before the severity text, so a line of 250 shows the cap of 200
        // even under Warning.
        if (longest > HardCapMax)
            return t.Format("FileTable_LengthTip_HardCap", HardCapMax);

        var key = severity == LengthSeverity.Warning ? "FileTable_LengthTipWarning" : "FileTable_LengthTipExceeded";
        // Any severity other than Ok and Warning takes the Exceeded text.
        return t.Plural(key, ("count", over));
    }
}
