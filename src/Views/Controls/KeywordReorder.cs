using System;
using System.Collections.Generic;
using Avalonia;

namespace Valdazo.Views.Controls;

/// <summary>
/// Pure slot-and-row geometry for the keyword tag list reorder. The list is a wrapping
/// WrapPanel of chips in source order, so a dragged chip can land in several candidate
/// slots at once — at the gap between two wrap rows a point is equally close to both.
/// A per-chip nearest-centre test then oscillates between those slots as the cursor's
/// sub-pixel position changes, swapping the dragged chip back and forth in a single
/// gesture. Instead: slots are bucketed into rows by the chips' own bounds — which the
/// layout never varies — resolved to a row against the chips' hit boxes, then resolved
/// to a slot within that row, which always gives exactly one answer. Kept free of Avalonia
/// visuals so the whole rule is exercised directly rather than approximated end to end.
/// </summary>
internal static class KeywordReorder
{
    /// <summary>
    /// The projected source index for a drop into <paramref name="slot"/>, or
    /// <see langword="null"/> when that gap brackets the dragged chip and a move there
    /// would not change the order. A gap index names what sits <b>before</b> the chip, so
    /// the two slots straddling the dragged chip are no-ops; slots after it shift down one.
    /// <paramref name="count"/> is the chip count, including the dragged one.
    /// </summary>
    public static int? ResolveMoveTarget(int slot, int draggedIndex, int count)
    {
        // The gap before the dragged chip and the gap after it both leave it where it is.
        if (slot == draggedIndex || slot == draggedIndex + 1)
            return null;
        // Removing the dragged chip first shifts later positions down one: with 5 chips and chip 1
        // dragged, slot 4 lands at index 3, slot 0 stays 0.
        return slot > draggedIndex ? slot - 1 : slot;
    }

    /// <summary>
    /// The reorder gap (0..<paramref name="bounds"/>.Count) nearest the cursor: rows are
    /// resolved first, then slots within the chosen row. <paramref name="bounds"/> is the
    /// on-screen rect of every chip in source order, the dragged chip included.
    /// </summary>
    public static int ComputeInsertionSlot(IReadOnlyList<Rect> bounds, Point cursor)
    {
        // With no chips the only gap is 0.
        if (bounds.Count == 0)
            return 0;

        // Vertical distance from the cursor to a chip row's hit box: zero while the
        // cursor is level with the row, the gap to whichever edge is nearer otherwise.
        static double RowDistance(Rect b, Point c) =>
            c.Y >= b.Top && c.Y <= b.Bottom ? 0
            : c.Y < b.Top ? b.Top - c.Y
            : c.Y - b.Bottom;

        // Whether two chips overlap vertically, i.e. sit on the same wrap row.
        static bool SameRow(Rect b, Rect anchor) =>
            b.Bottom > anchor.Top && b.Top < anchor.Bottom;

        // Strict less-than keeps the first chip at the best distance, so equal distances at a wrap
        // gap always resolve to the earlier row.
        int nearest = 0;
        double best = double.PositiveInfinity;
        for (int i = 0; i < bounds.Count; i++)
        {
            double d = RowDistance(bounds[i], cursor);
            if (d < best)
            {
                best = d;
                nearest = i;
                if (d == 0)
                    break; // cursor is over this exact row; nothing nearer exists
            }
        }

        // Span the row the nearest chip belongs to, so the slot horizontal position is
        // resolved against never mixes chips from two different wrap rows.
        Rect anchor = bounds[nearest];
        // The bounds are in source order and a wrap row is contiguous, so walking out from the
        // nearest chip until the vertical overlap ends spans exactly its row.
        int lo = nearest, hi = nearest;
        for (int i = nearest - 1; i >= 0 && SameRow(bounds[i], anchor); i--)
            lo = i;
        for (int i = nearest + 1; i < bounds.Count && SameRow(bounds[i], anchor); i++)
            hi = i;

        // The first chip whose horizontal centre lies right of the cursor takes the gap before it;
        // a cursor at x 30 over a chip spanning 20 to 60 gives that chip's index.
        for (int i = lo; i <= hi; i++)
        {
            double midX = bounds[i].Left + bounds[i].Width / 2;
            if (cursor.X < midX)
                return i;
        }
        // Past every centre in the row, the gap follows the row's last chip, which may be the gap
        // before the next row's first chip.
        return hi + 1;
    }
}
