using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;

namespace Valdazo.Controls;

/// <summary>
/// Leading-elision text that replaces <see cref="TextTrimming.CharacterEllipsis"/>
/// (which only trims the end) for genuinely long values - an RTSP stream URL, say,
/// where the tail is the interesting part and the host the noise.
///
/// The trim is a BINARY SEARCH over how many leading text elements to drop, each
/// candidate (the "…" plus the kept tail) measured by the caller-supplied measurer.
/// </summary>
public static class LeadingEllipsis
{
    public const string Symbol = "…";

    /// <summary>
    /// The value elided at <paramref name="text"/>'s LEADING edge so that it fits
    /// <paramref name="maxWidth"/>; the whole value, untouched, when it already fits.
    /// <paramref name="measure"/> is the rendered width of its first argument;
    /// <see cref="Symbol"/> answering more than the budget yields the empty string.
    /// The width is assumed monotonic in the tail length, so the fit is reached by search.
    /// </summary>
    public static string Fit(string text, double maxWidth, Func<string, double> measure)
    {
        // Checked first so a value that already fits is returned untouched, with no ellipsis and
        // no element parsing.
        if (measure(text) <= maxWidth)
        {
            return text;
        }

        // If even the bare ellipsis overflows, no candidate can fit, so the search below would
        // only settle on a too-wide result.
        if (measure(Symbol) > maxWidth)
        {
            return string.Empty;
        }

        // Cuts fall only at text-element starts, so a surrogate pair or a base letter with its
        // combining marks is never split.
        int[] elementStarts = System.Globalization.StringInfo.ParseCombiningCharacters(text);

        // The kept tail after `dropped` whole text elements.
        string Tail(int dropped) =>
            dropped < elementStarts.Length
                ? Symbol + text[elementStarts[dropped]..]
                : Symbol;

        // Dropping zero elements is already known not to fit, so the search starts at one;
        // dropping all of them leaves only the ellipsis, which the check above proved fits, so hi
        // always fits.
        int lo = 1, hi = elementStarts.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            // A fit shrinks the drop count from above; a miss moves lo past mid. The loop ends on
            // the smallest drop that fits, keeping the longest tail. For ten elements it needs
            // about four measurements.
            if (measure(Tail(mid)) <= maxWidth)
            {
                hi = mid;
            }
            else
            {
                lo = mid + 1;
            }
        }

        return Tail(lo);
    }
}

/// <summary>
/// A <see cref="TextBlock"/> that lays out its text elided at the leading edge
/// (the bound value still holds the full string). The width budget is the block's own
/// constraint; on an unconstrained measure pass the text passes through whole.
/// </summary>
public sealed class LeadingEllipsisTextBlock : TextBlock
{
    static LeadingEllipsisTextBlock()
    {
        // A trailing ellipsis on top of the leading "…" would show two of them. Always None.
        TextTrimmingProperty.OverrideMetadata<LeadingEllipsisTextBlock>(
            new StyledPropertyMetadata<TextTrimming>(coerce: (_, _) => TextTrimming.None));

        // Single line: the laid-out first line is then also the string the eye reads.
        TextWrappingProperty.OverrideMetadata<LeadingEllipsisTextBlock>(
            new StyledPropertyMetadata<TextWrapping>(coerce: (_, _) => TextWrapping.NoWrap));
    }

    /// <summary>The untemplated control's style stays TextBlock's.</summary>
    protected override Type StyleKeyOverride => typeof(TextBlock);

    protected override TextLayout CreateTextLayout(string? text)
    {
        // Zero or infinite width means there is no real budget, so the text is laid out whole.
        double width = this.GetMaxSizeFromConstraint().Width;
        if (string.IsNullOrEmpty(text) || width <= 0 || double.IsPositiveInfinity(width))
        {
            return base.CreateTextLayout(text);
        }

        return base.CreateTextLayout(LeadingEllipsis.Fit(text, width, MeasureWidth));
    }

    /// <summary>
    /// <paramref name="text"/>'s width, trailing whitespace included, from the block's
    /// own layout builder, so a value that fits here fits there.
    /// </summary>
    private double MeasureWidth(string text)
    {
        using TextLayout layout = base.CreateTextLayout(text);
        // Trailing whitespace is counted so a tail ending in spaces is not judged narrower than it
        // renders.
        return layout.WidthIncludingTrailingWhitespace;
    }
}
