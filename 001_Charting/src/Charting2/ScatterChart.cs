using System;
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
    // The pane calls this handler after each view change, so the scatter redraws along with the
    // chart view.
    b.AddViewChangedHandler(new Action(this.InvalidateVisual));
}

    private static double Nice(double v)
    {
        // Written as !(v>0) so that NaN also returns 1.
        if(!(v>0))return 1;
        double mag=Math.Pow(10,Math.Floor(Math.Log10(v)));
        double n=v/mag;
        return (n<1.5?1:n<3?2:n<7?5:10)*mag;
    }
}
