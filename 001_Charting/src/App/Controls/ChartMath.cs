using System;
using App.Resources;

namespace App.Controls;

public sealed class ChartMath
{
    public static double InterpolateEased(double value, double min, double max, double from, double to)
    {
        // An empty or inverted range returns the start value instead of dividing by zero.
        if (max <= min)
            return from;

        // The square root eases the result, so a value a quarter of the way through the range maps
        // halfway from 'from' to 'to'.
        var t = Math.Sqrt(Math.Clamp((value - min) / (max - min), 0.0, 1.0));
        return from + t * (to - from);
    }

    private static string FormatVolume(double value)
    {
        if (value >= 1000000)
            return StringTable.VolumePrefix() + (value / 1000000).ToString(StringTable.NumFmtShort()) + StringTable.UnitM();
        if (value >= 1000)
            return StringTable.VolumePrefix() + (value / 1000).ToString(StringTable.NumFmt2()) + StringTable.UnitKSmall();
        return StringTable.VolumePrefix() + value.ToString(StringTable.NumFmt2());
    }
}
