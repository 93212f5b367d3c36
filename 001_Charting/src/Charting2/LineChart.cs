using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using App.Controls;
using Charting;
using B.Charts;

namespace Charting2;
public sealed class LineChart:SafeRenderControl
{
    /// <summary>
    /// NaN means no zoom has been set yet; wheel zoom and drag panning do nothing until a value is
    /// assigned.
    /// </summary>
    private double visibleBars  = double.NaN;
    private double scrollOffset  = 0;

    private (string Sym, int Sec, int Tf, int Idx, int Al, long Et, double Px) cacheKey;
    private DateTime cacheTime = DateTime.MinValue;
    private const double PanelWidth = 200;
    private const double AxisWidth = 64;
    private const double Left = 20;
    private const double Bottom = 52;
    private B.Charts.Candle candle  = null!;
    private int tickCount = 6;
    private Point? hoverPoint;
    private Point? dragStart;
    private double dragStartOffset;
    private string? statusText;
    private string? hoverText;
    private readonly TradeManager trades;
private static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;

private void ClearCacheKey()
{
  cacheKey = default; InvalidateVisual();
}

    public void ResetView() { visibleBars = double.NaN; scrollOffset = 0; cacheKey = default; InvalidateVisual(); }

    private static void StepLine(DrawingContext dc,int from,int to,Func<int,double> xAt,Func<double,double> yAt,double[] values,IPen pen)
    {
        // A price change draws a horizontal run at the old level, then a vertical jump, so the
        // line steps. NaN values break the figure and the next valid value starts a new one.
        var g=new StreamGeometry();bool started=false;double prev=double.NaN;using(var c=g.Open())for(int i=from;i<=to;i++){if(double.IsNaN(values[i])){started=false;continue;}double x=xAt(i);double y=yAt(values[i]);if(!started){c.BeginFigure(new(x,y),false);started=true;}else{if(Math.Abs(values[i]-prev)>1e-12)c.LineTo(new(x,yAt(prev)));c.LineTo(new(x,y));}prev=values[i];}dc.DrawGeometry(null,pen,g);
    }
    private static void Line(DrawingContext dc,int from,int to,Func<int,double> xAt,Func<double,double> yAt,double[] values,IPen pen)
    {
        var g=new StreamGeometry();bool started=false;using(var c=g.Open())for(int i=from;i<=to;i++){if(double.IsNaN(values[i])){started=false;continue;}var p=new Point(xAt(i),yAt(values[i]));if(!started){c.BeginFigure(p,false);started=true;}else c.LineTo(p);}dc.DrawGeometry(null,pen,g);
    }
    /// <summary>
    /// Rounds up to 1, 2, 5 or 10 times a power of ten, so 0.042 gives 0.05 and 340 gives 500.
    /// Zero, negative and NaN input give 1.
    /// </summary>
    private static double Nice(double v) { if(v<=0||double.IsNaN(v))return 1; double mag=Math.Pow(10,Math.Floor(Math.Log10(v)));double n=v/mag;return (n<1.5?1:n<3?2:n<7?5:10)*mag; }
    private static string CompactInt(long v) => Nice(v).ToString("n0", Invariant);
    private void Schedule()=>Dispatcher.UIThread.Post(ClearCacheKey);
        /// <summary>
        /// Each notch scales the visible bar count by 0.85 to zoom in or 1.18 to zoom out. The two
        /// factors are not exact inverses, so zooming in and then out does not return to the same
        /// count.
        /// </summary>
        protected override void OnPointerWheelChanged(PointerWheelEventArgs e) { if (double.IsNaN(visibleBars)) return; visibleBars *= e.Delta.Y > 0 ? .85 : 1.18; e.Handled = true; InvalidateVisual(); }
    protected override void OnPointerPressed(PointerPressedEventArgs e) { if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return; dragStart = e.GetPosition(this); dragStartOffset = scrollOffset; e.Pointer.Capture(this); if (e.ClickCount == 2) ResetView(); }
    protected override void OnPointerReleased(PointerReleasedEventArgs e) { dragStart = null; e.Pointer.Capture(null); }
    /// <summary>
    /// Drag converts pixels to bars using the width left after the 200 px panel and a 24 px margin.
    /// Six bars of padding are included, and the bar width has a floor of 0.5 px so narrow views do
    /// not jump.
    /// </summary>
    protected override void OnPointerMoved(PointerEventArgs e) { var c = e.GetPosition(this); hoverPoint = c; if (dragStart is var a && a.HasValue && !double.IsNaN(visibleBars) && Bounds.Width > 260) { var wX = (Bounds.Width - 200 - 24) / (visibleBars + 6); scrollOffset = dragStartOffset + (c.X - a.Value.X) / Math.Max(.5, wX); } InvalidateVisual(); }
    protected override void OnPointerExited(PointerEventArgs e) { hoverPoint = null; InvalidateVisual(); }
}
