/*
 * Plots each trade of the current instrument as a translucent dot of price against time. The time
 * axis uses the chart pane's bar width, scroll offset and bar duration, and the chart redraws
 * whenever the pane's view changes. Ticks are copied under the state lock, and only those whose x
 * falls inside the plot are used for the price range and the dots.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Flow.Protocol;
using App.Controls;
using App.Views;
using Charting;

namespace Charting2;
public sealed class ScatterChart : SafeRenderControl
{
    private const double HeaderHeight=28,LeftMargin=70,TopMargin=20;
    private readonly TradeManager trades;
    private readonly ChartPane pane;
public ScatterChart(TradeManager a, ChartPane b)
{
    trades=a;
    pane=b;
    base.ClipToBounds=true;
    b.AddViewChangedHandler(new Action(this.InvalidateVisual));
}

    /// <summary>
    /// The trades of the current instrument as dots of price over time, sized by quantity and
    /// coloured by side; time follows the chart pane's bar width and scroll, so both show the same
    /// span.
    /// </summary>
    protected override void DrawContent(Avalonia.Media.DrawingContext context)
    {
        Rect bounds=Bounds;
        context.FillRectangle(Charting.Theme.Display,new Rect(bounds.Size));
        var instrument=trades.CurrentInstrument;
        if(instrument==null)return;
        List<TradeTick> ticks;
        // Copying under SyncRoot lets the drawing work on a fixed list while the tick store keeps
        // changing.
        lock(trades.GetState().SyncRoot)ticks=instrument.GetTicks().ToList();
        context.DrawText(Charting.Theme.FormatText(instrument.GetInfo().Sym,12,Charting.Theme.Text,true),new Point(8,7));
        Rect plot=new Rect(LeftMargin,HeaderHeight+TopMargin,Math.Max(0,bounds.Width-LeftMargin-8),Math.Max(0,bounds.Height-HeaderHeight-TopMargin*2));
        if(ticks.Count==0||plot.Width<=0||plot.Height<=0)return;
        double barWidth=pane.GetBarWidth(),offset=pane.GetBarOffset();
        long barMs=Math.Max(1,pane.GetBarDuration());
        // Rounds the last tick's time down to the start of its bar. For example, 125300 ms with
        // 60000 ms bars gives 120000.
        long newest=ticks[^1].Ts-ticks[^1].Ts%barMs;
        // The newest bar's centre sits half a bar in from the right edge, and each bar duration
        // further back moves one bar width left. The pane's offset shifts everything right.
        double X(long ts)=>plot.Right-barWidth/2-((double)(newest-ts)/barMs-offset)*barWidth;
        var visible=ticks.Where(t=>X(t.Ts)>=plot.Left&&X(t.Ts)<=plot.Right).ToList();
        if(visible.Count==0)return;
        double low=visible.Min(t=>t.Px),high=visible.Max(t=>t.Px);
        double step=Nice((high-low)/5);
        // The range is widened to whole steps, so a flat tape still gets one step of height.
        low=Math.Floor(low/step)*step;high=Math.Max(low+step,Math.Ceiling(high/step)*step);
        double Y(double px)=>plot.Bottom-(px-low)/(high-low)*plot.Height;
        // Adding half a step to the limit keeps the top line despite rounding drift in the
        // repeated additions.
        for(double p=low;p<=high+step/2;p+=step)
        {
            double y=Math.Round(Y(p))+.5;
            context.DrawLine(Charting.Theme.GridPen,new Point(plot.Left,y),new Point(plot.Right,y));
            var label=Charting.Theme.FormatText(p.ToString(App.Resources.StringTable.QV()),10,Charting.Theme.Dim);
            context.DrawText(label,new Point(LeftMargin-6-label.Width,y-label.Height/2));
        }
        double big=Math.Max(1,trades.GetSettings().BigTradeSize);
        using(context.PushClip(plot))
        {
            foreach(var t in visible)
            {
                // The radius grows with the square root of the quantity, from 2 px up to 12 px
                // once the quantity reaches the big trade size. A quarter of that size gives 7 px.
                double r=2+10*Math.Min(1,Math.Sqrt(t.Qty/big));
                // The sign of Side picks the colour, and a zero side uses the text colour.
                var color=t.Side>0?Charting.Theme.BuyColor:t.Side<0?Charting.Theme.SellColor:Charting.Theme.TextColor;
                context.DrawEllipse(Charting.Theme.Alpha(color,.55),null,new Point(X(t.Ts),Y(t.Px)),r,r);
            }
        }
    }

    /// <summary>
    /// Rounds a step to 1, 2, 5 or 10 times a power of ten, returning 1 for zero, negative or NaN
    /// input.
    /// </summary>
    private static double Nice(double v)
    {
        if(!(v>0))return 1;
        double mag=Math.Pow(10,Math.Floor(Math.Log10(v)));
        double n=v/mag;
        return (n<1.5?1:n<3?2:n<7?5:10)*mag;
    }
}
