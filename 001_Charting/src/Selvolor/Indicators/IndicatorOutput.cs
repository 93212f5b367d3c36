namespace Selvolor.Indicators
{
    /// <summary>Values per bar (NaN = gap).</summary>
    public sealed record PlotSeries(string Title, double[] Values, string Color,
        string[]? Colors, double Width, PlotStyle Style);

    /// <summary>Full-width horizontal reference line.</summary>
    public sealed record HLineDef(double Value, string Color, string? Label, bool Dashed);

    /// <summary>Shaded band between Upper and Lower per bar.</summary>
    public sealed record FillDef(double[] Upper, double[] Lower, string Color, double Opacity);
}
