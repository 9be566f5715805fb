using System.Globalization;

namespace Valdazo.Services.Export;

// RFC 4180 helpers shared by the CSV export formats. Escape quotes a value only when it
// holds the delimiter, a double quote or a newline, so plain fields stay plain.
internal static class CsvWriting
{
    /// <summary>
    /// A lone CR does not trigger quoting, so such a value is written unquoted.
    /// </summary>
    public static string Escape(string value, char delimiter = ',') =>
        value.Contains(delimiter) || value.Contains('"') || value.Contains('\n')
            ? '"' + value.Replace("\"", "\"\"") + '"'
            : value;

    // Take up to maxLength characters, then step back to the last space so the cut
    // never lands mid-word. No whitespace inside the window means one unbroken token,
    // which is cut at the limit as-is; a description that already fits is returned
    // unchanged with no mutation.
    public static string TruncateAtWord(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            return value;

        var window = value[..maxLength];
        var lastSpace = window.LastIndexOf(' ');

        // For example "red apple tree" with maxLength 9 gives "red"; a space at index 0 does not
        // count, so the window is returned as is.
        return lastSpace > 0
            ? window[..lastSpace].TrimEnd()
            : window;
    }

    // Strips an editorial title's leading label, up to and including the first ": ";
    // titles without one, and non-editorial titles, return unchanged.
    public static string StripEditorialPrefix(string title, bool isEditorial)
    {
        if (!isEditorial || string.IsNullOrEmpty(title))
            return title;

        var separator = title.IndexOf(": ", StringComparison.Ordinal);

        return separator < 0
            ? title
            : title[(separator + 2)..];
    }

    /// <summary>
    /// A date that fails to parse is passed through unchanged instead of being dropped.
    /// </summary>
    public static string FormatDate(string? shootingDate) =>
        string.IsNullOrWhiteSpace(shootingDate)
            ? ""
            : DateTime.TryParse(
                shootingDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : shootingDate;

    // Drops existing underscores and replaces each run of characters other than letters,
    // digits, '.' and '-' with a single underscore.
    public static string NormalizeStockFilename(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
            return fileName;

        var sb = new System.Text.StringBuilder(fileName.Length);
        // Tracks runs so that "a  b!c" becomes "a_b_c" rather than doubling the underscores.
        var prevWasRewritten = false;

        foreach (char c in fileName)
        {
            // Skipped characters do not reset the run, so "a _ b" gives "a_b".
            if (c == '_')
                continue;

            bool kept = char.IsLetterOrDigit(c)
                || c == '.'
                || c == '-';

            if (kept)
            {
                sb.Append(c);
                prevWasRewritten = false;
            }
            else if (!prevWasRewritten)
            {
                sb.Append('_');
                prevWasRewritten = true;
            }
        }

        return sb.ToString();
    }
}
