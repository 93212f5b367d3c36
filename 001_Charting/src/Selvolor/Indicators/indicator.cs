using System;
using System.Collections.Generic;

namespace Selvolor.Indicators;

// --------------------------------------------------------------------------
// Plot-markup primitives exposed to user scripts.
// --------------------------------------------------------------------------

public sealed record MarkerDef(
    int    Bar,
    double Price,
    MarkerShape Shape,
    string Color,
    string Text
);

// A colored translucent band behind a given bar.
public sealed record BackgroundDef(
    int    Bar,
    string Color,
    double Opacity
);

/// <summary>
/// Collects everything one indicator run draws: plot series, horizontal lines, fills, markers and
/// bar backgrounds, plus pane layout and any error.
/// </summary>
public sealed class IndicatorOutput
{
    // --- filled in by the runtime / indicator ---
    public string Name { get; set; } = "";
    public bool Overlay { get; set; } = true;          // on the price chart vs its own pane
    public double PaneHeight { get; set; } = 100;      // px, if its own pane
    /// <summary>
    /// NaN in PaneMin or PaneMax leaves that bound unset.
    /// </summary>
    public double PaneMin { get; set; } = double.NaN;  // manual y-range override
    public double PaneMax { get; set; } = double.NaN;
    public string? Error { get; set; }                 // if Calculate threw

    public List<PlotSeries> Plots { get; } = new();
    public List<HLineDef> HLines { get; } = new();
    public List<FillDef> Fills { get; } = new();
    public List<MarkerDef> Markers { get; } = new();
    public List<BackgroundDef> Backgrounds { get; } = new();

    /// <summary>
    /// Invariant culture keeps the decimal point fixed. Values of 1000 or more keep two decimals,
    /// smaller ones four: 1234.5678 gives "1234.57", 0.123456 gives "0.1235".
    /// </summary>
    internal static string Fmt(double v) =>
        v.ToString(Math.Abs(v) >= 1000 ? "0.##" : "0.####",
                   System.Globalization.CultureInfo.InvariantCulture);
}
