/*
 * Lays out weighted items as a squarified treemap inside a rectangle. Arrange drops items whose
 * weight is not positive, sorts the rest largest first, and scales each weight to an area. It
 * fills one strip at a time along the shorter side of the space left, uses WorstShape to pick how
 * many items join the strip, then shrinks the bounds past it. Results are yielded lazily as the
 * caller enumerates.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VibeVac.Windows;

internal readonly record struct TileRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Shrinks each dimension by twice the gap, clamped at zero so a large gap never gives a
    /// negative size.
    /// </summary>
    public TileRect Inset(double space) =>
        new(
            X + space,
            Y + space,
            Math.Max(0, Width - space * 2),
            Math.Max(0, Height - space * 2)
        );
}

internal static class TreemapLayout
{
    public static IEnumerable<(T Value, TileRect Rect)> Arrange<T>(IEnumerable<T> values, Func<T, long> weight, TileRect bounds)
    {
        var sorted = values.Select(v => (v, w: weight(v))).Where(t => t.w > 0).OrderByDescending(t => t.w).ToArray();
        var sum = sorted.Sum(t => (double)t.w);
        if (sum == 0 || bounds.Width <= 0 || bounds.Height <= 0) yield break;
        // Turns weight into area; weights 6 and 2 in a 4×2 box give ratio 1.
        var ratio = bounds.Width * bounds.Height / sum;

        int index = 0;
        while (index < sorted.Length && bounds.Width > 0 && bounds.Height > 0)
        {
            // A vertical strip is a column at the left edge whose tiles stack downward.
            bool vertical = bounds.Width >= bounds.Height;
            double span = vertical ? bounds.Height : bounds.Width;
            var first = sorted[index].w * ratio;
            double row = first;
            int end = index + 1;
            double worst = WorstShape(row, first, first, span);
            // Grows the row while its worst aspect ratio does not get worse: with span 2, area 6
            // alone scores 1.5 and adding 2 scores 8, so 6 gets its own 3×2 column.
            while (end < sorted.Length)
            {
                var next = sorted[end].w * ratio;
                var with = WorstShape(row + next, first, next, span);
                if (with > worst) break;
                row += next;
                worst = with;
                end++;
            }

            double thickness = row / span;
            double remainingSpan = span;
            double offset = 0;
            for (int i = index; i < end; i++)
            {
                // The last tile takes the leftover span so rounding leaves no gap.
                double extent = i == end - 1 ? remainingSpan : sorted[i].w * ratio / thickness;
                var rect = vertical
                    ? new TileRect(bounds.X, bounds.Y + offset, thickness, extent)
                    : new TileRect(bounds.X + offset, bounds.Y, extent, thickness);
                yield return (sorted[i].v, rect);
                offset += extent;
                remainingSpan -= extent;
            }
            bounds = vertical
                ? new TileRect(bounds.X + thickness, bounds.Y, bounds.Width - thickness, bounds.Height)
                : new TileRect(bounds.X, bounds.Y + thickness, bounds.Width, bounds.Height - thickness);
            index = end;
        }
    }

    /// <summary>
    /// Scores how far the row's largest and smallest tiles are from square when the row's area is
    /// spread along span; largest is the row's first item because the list is sorted descending.
    /// </summary>
    private static double WorstShape(double area, double largest, double smallest, double span)
    {
        double aspect = area * area / (span * span);
        return Math.Max(largest / aspect, aspect / smallest);
    }
}
