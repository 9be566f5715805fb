/*
 * Formats a byte count with one decimal in binary units using the given culture's number format,
 * stopping at TB.
 */
using System.Globalization;

namespace Valdazo.Services;

/// <summary>
/// Human-readable byte sizes: stays in B below 1 KB, then steps KB → MB → GB → TB.
/// </summary>
public static class ByteSizeFormatter
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB"];
    private const int Step = 1024;

    public static string Format(long bytes, CultureInfo language)
    {
        if (bytes < Step)
        {
            return string.Format(language, "{0} B", bytes);
        }

        double value = bytes / (double)Step;
        int unitIndex = 0;
        double shown = Round(value);

        // Rounding is redone after each division so a value that rounds up to 1024 moves up a
        // unit: 1,048,575 bytes is 1023.999 KB, rounds to 1024.0, and is shown as 1.0 MB.
        while (shown >= Step && unitIndex < Units.Length - 1)
        {
            value /= Step;
            unitIndex++;
            shown = Round(value);
        }

        return string.Format(language, "{0:0.0} {1}", shown, Units[unitIndex]);
    }

    private static double Round(double value) => Math.Round(value, 1, MidpointRounding.AwayFromZero);
}
