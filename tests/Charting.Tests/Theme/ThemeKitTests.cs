using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests;

public class ThemeKitTests
{
    static ThemeColors Colours(string line, string accent) => new()
    {
        Background = "#101014", Panel = "#1A1A22", Line = line, Grid = "#2A2A33", Text = "#F0F0F5",
        Dim = "#8A8A99", Faint = "#55555F", Buy = "#2E9BFF", Sell = "#FF4D6A", Accent = accent,
        Profit = "#2ECC71", Loss = "#E74C3C", Warn = "#F5A623",
    };

    static DrawingGroup Record(System.Action<DrawingContext> draw)
    {
        var group = new DrawingGroup();
        using (var dc = group.Open()) draw(dc);
        return group;
    }

    static GeometryDrawing Frame(DrawingGroup g) => g.Children.OfType<GeometryDrawing>().First();

    /// <summary>Draws a price tag and returns the colour at its corner and just inside its left edge.</summary>
    static (Color Corner, Color Inside) TagPixels()
    {
        using var bmp = new RenderTargetBitmap(new PixelSize(120, 60));
        Rect r;
        using (var dc = bmp.CreateDrawingContext())
            r = CurrencyFormat.Pill(dc, "1.25", new Point(10, 20), Charting.Theme.Accent, Charting.Theme.Text);
        return (PixelAt(bmp, (int)(r.X + 1), (int)(r.Y + 1)), PixelAt(bmp, (int)(r.X + 2), (int)r.Center.Y));
    }

    /// <summary>The colour of one pixel of a rendered bitmap.</summary>
    internal static Color PixelAt(RenderTargetBitmap bmp, int x, int y)
    {
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            bmp.CopyPixels(new PixelRect(x, y, 1, 1), buffer, 4, 4);
            var bgra = new byte[4];
            Marshal.Copy(buffer, bgra, 0, 4);
            return Color.FromArgb(bgra[3], bgra[2], bgra[1], bgra[0]);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    [AvaloniaFact]
    public void SwitchingStyleAndColoursChangesWhatTheKitDrawsWith()
    {
        string defaultStyle = Charting.Theme.UiStyle;
        try
        {
            Charting.Theme.Apply(Colours("#336699", "#7C5CFF"));
            Charting.Theme.Apply(defaultStyle);
            var card = Frame(Record(dc => ChartRenderer.DrawCard(dc, new Rect(0, 0, 200, 100))));
            Assert.Equal(Color.Parse("#336699"), ((ISolidColorBrush)card.Pen!.Brush!).Color);
            // The default style rounds the tag, so its very corner stays (almost) empty.
            var (corner, inside) = TagPixels();
            Assert.True(corner.A < 128);
            Assert.Equal(Color.Parse("#7C5CFF"), inside);

            // "lL" is the square style's key (App.Resources.StringTable.lL()).
            Charting.Theme.Configure("lL");
            Charting.Theme.Apply(Colours("#994422", "#20B070"));
            card = Frame(Record(dc => ChartRenderer.DrawCard(dc, new Rect(0, 0, 200, 100))));
            Assert.Equal(Color.Parse("#994422"), ((ISolidColorBrush)card.Pen!.Brush!).Color);
            (corner, inside) = TagPixels();
            Assert.Equal(255, corner.A);
            Assert.Equal(Color.Parse("#20B070"), inside);
        }
        finally
        {
            Charting.Theme.Configure(defaultStyle);
        }
    }

    [AvaloniaFact]
    public void LineChartScaleKeepsAMarginOnlyOnTheSidesTheCallerLeavesFree()
    {
        // Bounds 264 x 208 give a plot of 200 x 200 starting at y 4.
        var bounds = new Rect(0, 0, 264, 208);
        var series = new[] { new ChartRenderer.ChartSeries(new double[] { 0, 50, 100 }, Brushes.Red) };
        (System.Func<double, double> Y, System.Func<int, double> X) auto = default, fixedMin = default;
        Record(dc => auto = ChartRenderer.DrawLineChart(dc, bounds, series));
        Record(dc => fixedMin = ChartRenderer.DrawLineChart(dc, bounds, series, min: 0));

        // Auto range 0..100 widens by 6 % each side to -6..106.
        Assert.Equal(204 - 6.0 / 112 * 200, auto.Y(0), 6);
        Assert.Equal(4 + 6.0 / 112 * 200, auto.Y(100), 6);
        // A fixed minimum sits on the plot bottom; only the top keeps its margin.
        Assert.Equal(204, fixedMin.Y(0), 6);
        Assert.Equal(100, auto.X(1), 6);
    }

    [Fact]
    public void SignedAndCompactNumbersFormatAsTheChartsShowThem()
    {
        Assert.Equal("+2.00", ChartRenderer.FormatSignedValue(2));
        Assert.Equal("\u22121.50", ChartRenderer.FormatSignedValue(-1.5));
        Assert.Equal("\u2014", ChartRenderer.FormatSignedValue(double.NaN));
        // From 10000 up amounts are shown in thousands.
        Assert.Equal("25", CurrencyFormat.Compact(25000));
        Assert.Equal("9999", CurrencyFormat.Compact(9999));
        // Money puts the sign before the currency symbol; only P&L marks gains with a plus.
        Assert.Equal(CurrencyFormat.FormatPnl(-3.5), CurrencyFormat.Money(-3.5));
        Assert.NotEqual(CurrencyFormat.FormatPnl(3.5), CurrencyFormat.Money(3.5));
        Assert.EndsWith("3.5", CurrencyFormat.Money(3.5));
    }
}
