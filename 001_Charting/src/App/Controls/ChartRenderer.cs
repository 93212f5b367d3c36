/*
 * Draws session volume profiles and session high/low lines onto a price chart from a time-ordered
 * trade tape, which can be preceded by back-filled per-minute volume. `Sessions` splits the data
 * into the current regular session, the previous regular session and the overnight session in New
 * York time. `Trades` streams each session's volume, taking back-filled minutes first and then the
 * tape after them. `DrawSessionProfiles` builds or reuses a cached profile per session and hands a
 * shared `PlotContext` by reference to `DrawProfile` and `DrawLevelLine`. `DrawSessionLevels`
 * reuses the same session split for full-width high/low lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using App.Resources;
using Charting;
using Flow.Terminal;
using Flow.Protocol;
using Flow.Terminal.Controls;
// A level label's price is written with the decimals of its instrument's tick size.
using PriceFormat = Charting.Instrument;
// The cached and drawn volume profiles.
using ProfileData = Flow.Core.MarketProfile.VolumeProfile;

namespace App.Controls;

/// <summary>
/// Bounds is the pixel rectangle a drawn profile covers, and StartTick/EndTick are the session's
/// Unix-millisecond span.
/// </summary>
public sealed record ChartViewport(VpKind Kind, string Label, Rect Bounds, long StartTick, long EndTick);

public sealed class ChartRenderer
{
    /// <summary>Gaussian smoothing with a kernel reaching three sigmas on either side.</summary>
    private static double[] GaussianSmooth(double[] values, double sigma)
    {
        // The kernel covers at least one bin on each side. For sigma 1 the radius is 3, giving 7
        // weights exp(-k²/2).
        var radius = Math.Max(1, (int)Math.Ceiling(sigma * 3d));
        var kernel = new double[2 * radius + 1];
        for (var k = -radius; k <= radius; k++)
        {
            kernel[k + radius] = Math.Exp(-0.5 * k * k / (sigma * sigma));
        }

        var smoothed = new double[values.Length];
        for (var i = 0; i < values.Length; i++)
        {
            var weightedSum = 0d;
            var weightTotal = 0d;
            for (var k = -radius; k <= radius; k++)
            {
                var index = i + k;
                if (index < 0 || index >= values.Length) continue;
                weightedSum += values[index] * kernel[k + radius];
                weightTotal += kernel[k + radius];
            }
            // Dividing by the weights actually used renormalises near the edges. At i = 0 only k =
            // 0..3 contribute, so edge bins are not pulled toward zero.
            smoothed[i] = weightTotal > 0d ? weightedSum / weightTotal : 0d;
        }
        return smoothed;
    }

    /// <summary>
    /// Keyed by symbol plus session kind. An entry is rebuilt when the session start, the count of
    /// tape trades in the session, or the number of back-fill rows changes.
    /// </summary>
    private readonly Dictionary<string, (ProfileData Profile, DateTime Time, long Volume, int Tf)> _vpCache = new();

    /// <summary>
    /// These are static readonly, so the light or dark choice is read once, when the type is first
    /// used.
    /// </summary>
    private static readonly Color PrimaryColor = Color.Parse(Theme.IsLight() ? StringTable.PrimaryLight() : StringTable.PrimaryDark());
    private static readonly Color SecondaryColor = Color.Parse(Theme.IsLight() ? StringTable.SecondaryLight() : StringTable.SecondaryDark());
    private static readonly Color TertiaryColor = Color.Parse(Theme.IsLight() ? StringTable.TertiaryLight() : StringTable.TertiaryDark());
    private static readonly IBrush PrimaryBrush = new SolidColorBrush(PrimaryColor, 1d);
    private static readonly IBrush SecondaryBrush = new SolidColorBrush(SecondaryColor, 1d);
    private static readonly IBrush NeutralBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.NeutralLight() : StringTable.NeutralDark()), 1d);
    private static readonly IBrush LabelBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.LabelLight() : StringTable.LabelDark()), 1d);
    private static readonly IBrush GridBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.GridLight() : StringTable.GridDark()), 1d);
    private static readonly IBrush AxisBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.AxisLight() : StringTable.AxisDark()), 1d);
    private static readonly IBrush FixedBrush = new SolidColorBrush(Color.Parse(StringTable.FixedColor()), 1d);
    private static readonly IBrush SubtleBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.SubtleLight() : StringTable.NeutralDark()), 1d);
    private static readonly IBrush UpBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.UpLight() : StringTable.UpDark()), 1d);
    private static readonly IBrush DownBrush = new SolidColorBrush(Color.Parse(Theme.IsLight() ? StringTable.DownLight() : StringTable.DownDark()), 1d);

    private static void DrawLevelLine(double price, IBrush brush, double[]? dash, double thickness, string label, bool showLabel, ref PlotContext plot)
    {
        // Rounding and adding 0.5 puts the line on a pixel centre so a 1px line stays sharp. Lines
        // whose price falls outside the plot vertically are skipped entirely.
        var y = Math.Round(plot.ValueToPixel(price)) + 0.5;
        if (y < plot.PlotArea.Top || y > plot.PlotArea.Bottom) return;

        plot.Canvas.DrawLine(
            Theme.Pen(brush, thickness, dash == null ? null : new DashStyle(dash, 0d)),
            new Point(plot.LineStart, y), new Point(plot.LineEnd, y));

        // `showLabel` is tested first. `DrawSessionLevels` passes false with no Settings set on
        // its context, so this order keeps Settings from being read there.
        if (!showLabel || !plot.Settings.VpLabels) return;

        var prefix = plot.UseRelative ? StringTable.RelativeLevelPrefix() : plot.Prefix + StringTable.LevelLabelSeparator();
        var text = Theme.FormatText(prefix + label + StringTable.LevelLabelSeparator() + OverlayPainter.FormatPrice(plot.Style, price), 8.5, brush, false);
        // The label is right-aligned 2px inside the line end. The shared exclusion list is given
        // to `PlaceLabelRow` so labels of profiles drawn earlier in the same pass are taken into
        // account.
        var textX = plot.LineEnd - text.Width - 2d;
        var centerY = y - text.Height / 2d - 1d;
        var textY = plot.Exclusions != null
            ? OverlayPainter.PlaceLabelRow(plot.Exclusions, textX, centerY, text.Width, text.Height, false)
            : centerY;
        plot.Canvas.FillRectangle(
            Theme.Brush(Color.Parse(StringTable.LevelLabelBackground()), 0.6),
            new Rect(textX - 1d, textY - text.Height / 2d, text.Width + 2d, text.Height), 0f);
        plot.Canvas.DrawText(text, new Point(textX, textY - text.Height / 2d));
    }

    /// <summary>
    /// The session profiles of the tape (the previous regular session, the overnight session and the
    /// current regular session, 9:30 to 16:00 New York time), each as its volume by price from the
    /// session's first x, with the point of control and the value area as level lines. Every profile
    /// drawn is added to <paramref name="viewports"/>.
    /// </summary>
    public void DrawSessionProfiles(DrawingContext canvas, AppSettings settings, PriceFormat instrument, List<TradeTick> ticks, Func<long, double> timeToX, Func<double, double> priceToY, Rect plotArea, List<ChartViewport> viewports)
    {
        MinuteLevels? backfill = instrument.GetLevels();
        var exclusions = new List<Rect>();
        foreach (var (kind, from, to) in Sessions(ticks, backfill))
        {
            // Each kind has its own setting. Any kind other than PrevRth and Ovn (the current
            // regular session) uses VpRth.
            if (!(kind == VpKind.PrevRth ? settings.VpPrevRth : kind == VpKind.Ovn ? settings.VpOvn : settings.VpRth)) continue;
            string key = instrument.Spec.Sym + kind;
            DateTime start = DateTimeOffset.FromUnixTimeMilliseconds(from).UtcDateTime;
            // `count` only counts tape trades and `rows` only back-fill rows. Together with the
            // session start they form the cache's staleness check.
            int count = CountBetween(ticks, from, to), rows = backfill?.Ts.Length ?? 0;
            if (!_vpCache.TryGetValue(key, out var cached) || cached.Time != start || cached.Volume != count || cached.Tf != rows)
            {
                // A non-positive tick size falls back to 0.25 as the profile's bin size.
                var built = new ProfileData(instrument.Spec.TickSize > 0 ? instrument.Spec.TickSize : 0.25);
                foreach (var (price, size, atAsk) in Trades(ticks, backfill, from, to)) built.Add(price, size, atAsk);
                _vpCache[key] = cached = (built, start, count, rows);
            }
            ProfileData profile = cached.Profile;
            double left = timeToX(from), right = timeToX(to);
            // A session with no volume, or lying wholly left or right of the plot, is neither
            // drawn nor added to the viewports.
            if (profile.Count == 0 || right < plotArea.Left || left > plotArea.Right) continue;
            // Width example: a session 300px wide with VpWidthPct 40 gives bars up to 120px wide.
            // A session narrower than 20px is treated as 20px. LineEnd reaches the plot's right
            // edge only for the previous session with VpExtendPrev set.
            var plot = new PlotContext
            {
                Series = profile, Canvas = canvas, ValueToPixel = priceToY, PlotArea = plotArea, Settings = settings, Style = instrument, Exclusions = exclusions,
                Prefix = kind == VpKind.PrevRth ? StringTable.VpPrevRthLabel() : kind == VpKind.Ovn ? StringTable.VpOvnLabel() : StringTable.VpRthLabel(),
                LineStart = left, Width = Math.Max(20d, right - left) * Math.Clamp(settings.VpWidthPct, 1, 100) / 100,
                LineEnd = kind == VpKind.PrevRth && settings.VpExtendPrev ? plotArea.Right : Math.Max(right, left + 20d),
            };
            Color color = kind == VpKind.PrevRth ? TertiaryColor : kind == VpKind.Ovn ? SecondaryColor : PrimaryColor;
            DrawProfile(color, ref plot);
            // The levels are used as ascending by price, so `[^1].High` gives the top edge and
            // `[0].Low` the bottom edge.
            viewports.Add(new ChartViewport(kind, kind.ToString(), new Rect(new Point(left, priceToY(profile.Levels[^1].High)), new Point(Math.Max(right, left + plot.Width), priceToY(profile.Levels[0].Low))), from, to));
        }
    }

    /// <summary>
    /// The trades from <paramref name="from"/> up to <paramref name="to"/>: the volume at price of
    /// each back-filled minute (bought at the ask, sold at the bid), then the tape after the
    /// back-fill's last minute.
    /// </summary>
    private static IEnumerable<(double Price, double Size, bool AtAsk)> Trades(List<TradeTick> ticks, MinuteLevels? backfill, long from, long to)
    {
        long tapeFrom = from;
        if (backfill != null && backfill.Ts.Length > 0)
        {
            // Back-fill rows are taken from the first one at or after `from` and before `to`. Each
            // row yields two entries: ask volume flagged true, then bid volume flagged false.
            for (int i = LowerBound(backfill.Ts.Length, i => backfill.Ts[i], from); i < backfill.Ts.Length && backfill.Ts[i] < to; i++)
            {
                yield return (backfill.Px[i], backfill.Ask[i], true);
                yield return (backfill.Px[i], backfill.Bid[i], false);
            }
            // The tape resumes one minute after the last back-fill row so no minute is counted
            // twice. A last row at 10:05:00 makes the tape start at 10:06:00 unless `from` is
            // later.
            tapeFrom = Math.Max(from, backfill.Ts[^1] + 60_000);
        }
        // The iterator is lazy, so every enumeration repeats the binary searches. Both Ts arrays
        // must be in ascending order for `LowerBound` to be valid.
        for (int i = LowerBound(ticks.Count, i => ticks[i].Ts, tapeFrom); i < ticks.Count && ticks[i].Ts < to; i++)
            yield return (ticks[i].Px, ticks[i].Qty, ticks[i].Side > 0);
    }

    /// <summary>
    /// The sessions of the tape in New York time: the current regular session (9:30 to 16:00) once
    /// it has opened, the previous regular session (the last earlier day with trades in it) and the
    /// overnight session between them. After the close the trades belong to the next day's
    /// overnight session.
    /// </summary>
    private static List<(VpKind Kind, long From, long To)> Sessions(List<TradeTick> ticks, MinuteLevels? backfill)
    {
        var sessions = new List<(VpKind Kind, long From, long To)>();
        bool filled = backfill != null && backfill.Ts.Length > 0;
        if (ticks.Count == 0 && !filled) return sessions;
        // `first` and `last` span both sources. 59_999 stretches the last back-fill row to the end
        // of its minute.
        long first = Math.Min(ticks.Count > 0 ? ticks[0].Ts : long.MaxValue, filled ? backfill!.Ts[0] : long.MaxValue);
        long last = Math.Max(ticks.Count > 0 ? ticks[^1].Ts : long.MinValue, filled ? backfill!.Ts[^1] + 59_999 : long.MinValue);
        DateTime day = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(last), App.Views.PriceChart.NewYorkTime).Date;
        // If the newest data is at or after 16:00, the sessions are built for the next day.
        // Example: a last trade Tuesday 18:00 makes the day Wednesday; its 9:30 open is still
        // ahead, so no regular session is added. The overnight session then runs from Tuesday's
        // close to that trade.
        if (last >= SessionTime(day, 16)) day = day.AddDays(1);
        long open = SessionTime(day, 9.5), previousClose = long.MinValue;
        // The end is exclusive, and `last + 1` keeps the newest trade inside while the session is
        // still running.
        if (last >= open) sessions.Add((VpKind.Rth, open, Math.Min(SessionTime(day, 16), last + 1)));
        // The previous regular session is the last earlier day with trades between its open and close.
        for (DateTime before = day.AddDays(-1); before > day.AddDays(-8) && previousClose == long.MinValue; before = before.AddDays(-1))
            if (Trades(ticks, backfill, SessionTime(before, 9.5), SessionTime(before, 16)).Any())
            {
                previousClose = SessionTime(before, 16);
                sessions.Add((VpKind.PrevRth, SessionTime(before, 9.5), previousClose));
            }
        // Without a previous regular session, the overnight session starts at the first data
        // point. The list order is Rth, PrevRth, then Ovn, though not every kind is always
        // present.
        sessions.Add((VpKind.Ovn, previousClose == long.MinValue ? first : previousClose, Math.Min(open, last + 1)));
        return sessions;
    }

    /// <summary>
    /// The session levels across the plot: the previous regular session's high and low (SessPd),
    /// the overnight high and low (SessOn) and the initial balance, the first IbMinutes of the
    /// regular session (SessIb), each in its colour.
    /// </summary>
    public void DrawSessionLevels(DrawingContext canvas, ChartStyle style, PriceFormat instrument, List<TradeTick> ticks, Func<double, double> priceToY, Rect plotArea)
    {
        var plot = new PlotContext { Canvas = canvas, ValueToPixel = priceToY, PlotArea = plotArea, LineStart = plotArea.Left, LineEnd = plotArea.Right };
        MinuteLevels? backfill = instrument.GetLevels();
        foreach (var (kind, from, sessionEnd) in Sessions(ticks, backfill))
        {
            if (!(kind == VpKind.PrevRth ? style.SessPd : kind == VpKind.Ovn ? style.SessOn : style.SessIb)) continue;
            // Only the regular session is cut to the initial balance. With IbMinutes 60 it covers
            // 9:30 to 10:30, or less if the session ends sooner.
            long to = kind == VpKind.Rth ? Math.Min(sessionEnd, from + style.IbMinutes * 60_000L) : sessionEnd;
            // Entries with zero size, such as an empty ask or bid side of a back-filled minute, do
            // not count toward the high or low.
            var prices = Trades(ticks, backfill, from, to).Where(t => t.Size > 0).Select(t => t.Price).ToList();
            if (prices.Count == 0) continue;
            string colour = kind == VpKind.PrevRth ? style.PdColor : kind == VpKind.Ovn ? style.OnColor : style.IbColor;
            // An unparseable colour setting falls back to the theme colour for that session kind.
            IBrush brush = new SolidColorBrush(Color.TryParse(colour, out Color parsed) ? parsed : kind == VpKind.PrevRth ? TertiaryColor : kind == VpKind.Ovn ? SecondaryColor : PrimaryColor, 1d);
            double[]? dash = kind == VpKind.Ovn ? new double[] { 4, 3 } : null;
            DrawLevelLine(prices.Max(), brush, dash, 1, StringTable.E(), false, ref plot);
            DrawLevelLine(prices.Min(), brush, dash, 1, StringTable.E(), false, ref plot);
        }
    }

    /// <summary>The bands of one profile, smoothed over VpSmoothTicks, brighter inside the value area, then its level lines.</summary>
    private static void DrawProfile(Color color, ref PlotContext plot)
    {
        ProfileData profile = plot.Series;
        var levels = profile.Levels;
        double low = levels[0].Low, step = profile.BinSize;
        // Levels are placed into bins by rounding their offset from the lowest level. With low 100
        // and step 0.25, a level at 100.75 goes to index 3. Prices with no level keep zero volume.
        var volume = new double[(int)Math.Round((levels[^1].Low - low) / step) + 1];
        foreach (var level in levels) volume[(int)Math.Round((level.Low - low) / step)] += level.Volume;
        // VpSmoothTicks is used as sigma measured in bins.
        double[] shape = plot.Settings.VpSmoothTicks > 0 ? GaussianSmooth(volume, plot.Settings.VpSmoothTicks) : volume;
        double most = shape.Max();
        var valueArea = profile.ValueArea(Math.Clamp(plot.Settings.ProfileValueArea, 1, 100) / 100)!.Value;
        // When every bin is zero, no bars are drawn, which avoids dividing by `most`.
        for (int i = 0; i < shape.Length && most > 0; i++)
        {
            // The top edge is the pixel of the bin's upper price. Bar length is proportional to
            // `shape[i] / most`: with Width 120, a bin of 50 against a maximum of 200 is 30px
            // long.
            double price = low + i * step, top = plot.ValueToPixel(price + step), bottom = plot.ValueToPixel(price);
            // Half a bin of tolerance below the value-area low keeps the bin at that low inside
            // the value area despite rounding.
            bool inside = price >= valueArea.Low - step / 2 && price < valueArea.High;
            plot.Canvas.FillRectangle(Theme.Brush(color, inside ? 0.45 : 0.2), new Rect(plot.LineStart, top, plot.Width * shape[i] / most, Math.Max(1d, bottom - top - 0.5)));
        }
        var brush = new SolidColorBrush(color, 1d);
        // The point of control uses the fixed colour and a thicker 1.5px line. The value-area
        // bounds use the session colour with 4-on-3-off dashes.
        DrawLevelLine(profile.PointOfControl!.Value.Price, FixedBrush, null, 1.5, StringTable.VpPocLabel(), true, ref plot);
        DrawLevelLine(valueArea.High, brush, new double[] { 4, 3 }, 1, StringTable.VpHighLabel(), true, ref plot);
        DrawLevelLine(valueArea.Low, brush, new double[] { 4, 3 }, 1, StringTable.VpLowLabel(), true, ref plot);
    }

    /// <summary>
    /// Builds the wall-clock time `hours` after midnight of `day` (9.5 is 9:30) with the New York
    /// offset in force at that moment, so daylight saving is followed.
    /// </summary>
    private static long SessionTime(DateTime day, double hours) =>
        new DateTimeOffset(day.AddHours(hours), App.Views.PriceChart.NewYorkTime.GetUtcOffset(day.AddHours(hours))).ToUnixTimeMilliseconds();

    /// <summary>The number of trades from <paramref name="from"/> up to <paramref name="to"/>; the tape is in time order.</summary>
    private static int CountBetween(List<TradeTick> ticks, long from, long to) =>
        LowerBound(ticks.Count, i => ticks[i].Ts, to) - LowerBound(ticks.Count, i => ticks[i].Ts, from);

    /// <summary>The first of <paramref name="count"/> times in order that is not before <paramref name="time"/>.</summary>
    private static int LowerBound(int count, Func<int, long> timeAt, long time)
    {
        // This is a binary search over [lo, hi). For times [10, 20, 20, 30] and time 20 it returns
        // 1, and it returns `count` when every time is earlier.
        int lo = 0, hi = count;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (timeAt(mid) < time) lo = mid + 1; else hi = mid;
        }
        return lo;
    }

    /// <summary>
    /// The struct is passed by ref so the drawing helpers share one instance without copying it.
    /// Session profiles fill Series, Settings, Style, Exclusions, Prefix and Width. Session levels
    /// set only the canvas, mapping, plot area and line span, leaving the other fields at their
    /// defaults.
    /// </summary>
    private struct PlotContext
    {
        public int Row;
        public ProfileData Series;
        public long Timestamp;
        public double Origin;
        public double Step;
        public double Spacing;
        public DrawingContext Canvas;
        public double LineStart;
        public double LabelSpace;
        public bool IsCompact;
        public bool IsReversed;
        public double Gap;
        public double Width;
        public double Margin;
        public double Spread;
        public double Baseline;
        public double Extent;
        public Func<double, double> ValueToPixel;
        public Rect PlotArea;
        public double LineEnd;
        public AppSettings Settings;
        public bool UseRelative;
        public string Prefix;
        public PriceFormat Style;
        public List<Rect>? Exclusions;
    }
}
