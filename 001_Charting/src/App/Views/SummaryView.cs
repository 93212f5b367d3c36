using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using App.Controls;
using Charting;

namespace App.Views;

/// <summary>
/// The options page's wave view: the underlying's recent path of <see cref="Window"/> bars is matched
/// against every earlier stretch of its history, and what followed the closest matches is drawn
/// forward from the last price — all of them fanned out (spaghetti) or only the best one, coloured
/// by direction or not, over a background tinted by where they lead on average, with the fit
/// statistics in a line below.
/// </summary>
public sealed class SummaryView : SafeRenderControl
{
    private const int Window = 20, Horizon = 10, Matches = 8;
    private readonly TradeManager manager;
    private string underlying;
    private bool spaghetti = true, palette = true, background = true, stats = true;

    public SummaryView(TradeManager manager)
    {
        this.manager = manager;
        underlying = manager.GetSettings().LastUnderlying;
        ClipToBounds = true;
    }

    public void SetUnderlying(string value) { underlying = value; InvalidateVisual(); }
    public void SetSpaghetti(bool value) { spaghetti = value; InvalidateVisual(); }
    public void SetPalette(bool value) { palette = value; InvalidateVisual(); }
    public void SetWaveBackground(bool value) { background = value; InvalidateVisual(); }
    public void SetPanelStats(bool value) { stats = value; InvalidateVisual(); }
    /// <summary>Redraws from fresh bars.</summary>
    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// The earlier stretches whose bar-to-bar moves correlate best with the last <see cref="Window"/>
    /// moves, best first, each with its correlation and the closes of the <see cref="Horizon"/> bars
    /// after it as multiples of its last close.
    /// </summary>
    public static List<(double R, double[] Path)> Match(IReadOnlyList<double> closes)
    {
        var result = new List<(double, double[])>();
        int n = closes.Count;
        if (n < 2 * Window + Horizon + 1) return result;
        double[] Moves(int end) => Enumerable.Range(end - Window + 1, Window).Select(i => Math.Log(closes[i] / closes[i - 1])).ToArray();
        var now = Moves(n - 1);
        for (int end = Window; end + Horizon < n - Window; end++)
        {
            var r = Correlation(now, Moves(end));
            if (double.IsNaN(r) || r <= 0) continue;
            result.Add((r, Enumerable.Range(1, Horizon).Select(h => closes[end + h] / closes[end]).ToArray()));
        }
        return result.OrderByDescending(m => m.Item1).Take(Matches).ToList();
    }

    private static double Correlation(double[] x, double[] y)
    {
        double mx = x.Average(), my = y.Average(), sxy = 0, sxx = 0, syy = 0;
        for (int i = 0; i < x.Length; i++) { sxy += (x[i] - mx) * (y[i] - my); sxx += (x[i] - mx) * (x[i] - mx); syy += (y[i] - my) * (y[i] - my); }
        return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : double.NaN;
    }

    protected override void DrawContent(DrawingContext ctx)
    {
        var bounds = new Rect(Bounds.Size);
        ctx.FillRectangle(Charting.Theme.Bg, bounds);
        var settings = manager.GetSettings();
        var closes = manager.GetActivePlan().GetBars(underlying, settings.WaveAggSec.ToString(CultureInfo.InvariantCulture), settings.WaveDays)
            .Select(b => b.Close).Where(c => c > 0).ToList();
        ctx.DrawText(Charting.Theme.FormatText(underlying, 12, Charting.Theme.Text, true), new Point(10, 6));
        var matches = Match(closes);
        if (matches.Count == 0) return;
        var shown = spaghetti ? matches : matches.Take(1).ToList();
        double last = closes[^1];
        var history = closes.Skip(closes.Count - Window).ToList();
        var paths = shown.Select(m => m.Path.Select(f => f * last).ToArray()).ToList();
        double hi = Math.Max(history.Max(), paths.Max(p => p.Max())), lo = Math.Min(history.Min(), paths.Min(p => p.Min()));
        if (hi - lo < 1e-12) { hi += 1; lo -= 1; }
        var plot = new Rect(10, 30, Math.Max(10, bounds.Width - 80), Math.Max(10, bounds.Height - (stats ? 60 : 40)));
        double X(int node) => plot.X + (double)node / (Window + Horizon - 1) * plot.Width;
        double Y(double price) => plot.Bottom - (price - lo) / (hi - lo) * plot.Height;
        double mean = paths.Average(p => p[^1]);
        if (background)
            ctx.FillRectangle(Charting.Theme.WithOpacity(mean >= last ? Charting.Theme.Up : Charting.Theme.Down, 0.06), new Rect(X(Window - 1), plot.Y, plot.Right - X(Window - 1), plot.Height));
        for (int k = 0; k < 5; k++)
        {
            double v = lo + (hi - lo) * k / 4;
            ctx.DrawLine(Charting.Theme.GridPen, new Point(plot.X, Y(v)), new Point(plot.Right, Y(v)));
            ctx.DrawText(Charting.Theme.FormatText(v.ToString("0.##", CultureInfo.InvariantCulture), 9.5, Charting.Theme.Dim, false), new Point(plot.Right + 6, Y(v) - 7));
        }
        Polyline(ctx, history.Select((p, i) => new Point(X(i), Y(p))), Charting.Theme.CreatePen(Charting.Theme.Text, 1.6, null));
        foreach (var path in paths)
        {
            var brush = !palette ? Charting.Theme.Accent : path[^1] >= last ? Charting.Theme.Up : Charting.Theme.Down;
            Polyline(ctx, new[] { new Point(X(Window - 1), Y(last)) }.Concat(path.Select((p, h) => new Point(X(Window + h), Y(p)))), Charting.Theme.CreatePen(brush, spaghetti ? 1 : 1.8, null));
        }
        if (!stats) return;
        // Best fit, the average forecast's move per bar, and the share of matches whose move beats one standard deviation of them all.
        var moves = paths.Select(p => p[^1] / last - 1).ToList();
        double sd = Math.Sqrt(moves.Average(m => m * m) - Math.Pow(moves.Average(), 2));
        var line = "R² " + (matches[0].R * matches[0].R).ToString("0.00", CultureInfo.InvariantCulture)
            + "   Δ " + ((mean - last) / Horizon).ToString("0.##", CultureInfo.InvariantCulture)
            + "   σ " + (moves.Count(m => Math.Abs(m - moves.Average()) > sd) * 100.0 / moves.Count).ToString("0", CultureInfo.InvariantCulture) + "%";
        ctx.DrawText(Charting.Theme.FormatText(line, 10.5, Charting.Theme.Dim, false), new Point(plot.X, plot.Bottom + 10));
    }

    private static void Polyline(DrawingContext ctx, IEnumerable<Point> points, IPen pen)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            bool first = true;
            foreach (var p in points) { if (first) g.BeginFigure(p, false); else g.LineTo(p); first = false; }
            if (!first) g.EndFigure(false);
        }
        ctx.DrawGeometry(null, pen, geometry);
    }
}
