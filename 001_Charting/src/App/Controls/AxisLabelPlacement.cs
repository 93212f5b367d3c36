using System;
using System.Collections.Generic;
using Avalonia;

namespace App.Controls;

/// <summary>Places labels on the price axis so that they do not overlap.</summary>
public static class AxisLabelPlacement
{
    /// <summary>
    /// The centre y nearest <paramref name="y"/> at which a w by h label at x overlaps none of the
    /// rectangles in <paramref name="used"/>, searching downward first (upward first when
    /// <paramref name="up"/>); the label's rectangle is added to used.
    /// </summary>
    public static double PlaceLabel(List<Rect> used, double x, double y, double w, double h, bool up)
    {
        for (var step = 0; step < 200; step++)
        {
            // 0, +1, -1, +2, -2 … label heights away (mirrored when up).
            var k = (step + 1) / 2 * (step % 2 == 1 ? 1 : -1) * (up ? -1 : 1);
            var rect = new Rect(x, y + k * h - h / 2, w, h);
            if (!used.Exists(r => r.Intersects(rect)))
            {
                used.Add(rect);
                return rect.Y + h / 2;
            }
        }
        used.Add(new Rect(x, y - h / 2, w, h));
        return y;
    }
}
