using System;
using System.Globalization;

namespace Charting;

/// <summary>The format run: one number written with a culture's separators.</summary>
public static class NumberFormatter
{
    /// <summary>
    /// Writes value (invariant notation) with the given decimals, grouped as the culture groups it
    /// and right-aligned to width; an unknown culture name falls back to the invariant culture.
    /// </summary>
    public static void Run(string value, int decimals, int width, string culture)
    {
        CultureInfo target;
        try { target = CultureInfo.GetCultureInfo(culture); }
        catch (CultureNotFoundException) { target = CultureInfo.InvariantCulture; }
        double number = double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        Console.WriteLine(number.ToString("N" + Math.Clamp(decimals, 0, 15), target).PadLeft(width));
    }
}
