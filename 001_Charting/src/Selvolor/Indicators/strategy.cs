/*
 * Base for scripted trading strategies. The sealed Calculate stores the bars and calls Initialize,
 * while OnBar and OnTick are hooks for the caller. Protected members read position and account
 * figures from the owned Broker and send orders through it. The Live fields track the forming bar:
 * StartLiveBar seeds all four with one price, and UpdateLiveBar then extends high and low and
 * moves the close.
 */
using System;

namespace Selvolor.Indicators;

public abstract class Strategy : Indicator
{
    internal double LiveO;
    internal double LiveH;
    internal double LiveL;
    internal double LiveC;

    public abstract void OnBar(int i);

    public sealed override void Calculate(Bars bars)
    {
        // Bars is set before Initialize so that Initialize can already read it.
        this.Bars = bars;
        Initialize(bars);
    }

    public virtual void Initialize(Bars bars)
    {
    }

    public virtual void OnTick(Tick t)
    {
    }

    internal void StartLiveBar(double px)
    {
        LiveO = LiveH = LiveL = LiveC = px;
    }

    internal void UpdateLiveBar(double px)
    {
        // Starting at 100 and then updating with 102 and 99 gives high 102, low 99 and close 99.
        LiveH = Math.Max(LiveH, px);
        LiveL = Math.Min(LiveL, px);
        LiveC = px;
    }

    protected int Position => Broker.PositionSize();
    protected bool IsFlat => Broker.PositionSize() == 0;
    protected bool IsLong => Broker.PositionSize() > 0;
    protected bool IsShort => Broker.PositionSize() < 0;
    protected double AvgPrice => Broker.AveragePrice();
    protected double OpenPnl => Broker.OpenProfit();
    protected double ClosedPnl => Broker.ClosedProfit();
    protected double Equity => Broker.EquityValue();
    protected int CurrentBar => Broker.BarIndex();
    protected long Now => Broker.Timestamp();
    protected double LastPrice => Broker.LastTradePrice();
    protected int TradeCount => Broker.Trades().Count;

    /// <summary>
    /// Returns -1 when flat. Otherwise it counts bars since entry, so entry at bar 12 read at bar
    /// 15 gives 3.
    /// </summary>
    protected int BarsSinceEntry =>
        Broker.PositionSize() != 0 ? Broker.BarIndex() - Broker.EntryBar() : -1;

    protected double LiveOpen => LiveO;
    protected double LiveHigh => LiveH;
    protected double LiveLow => LiveL;
    protected double LiveClose => LiveC;

    /// <summary>
    /// The sign of the quantity carries direction, so EnterShort(3) and EnterShort(-3) both send
    /// -3.
    /// </summary>
    protected void EnterLong(int qty = 1, string tag = "long") => Broker.Enter(Math.Abs(qty), tag);

    protected void EnterShort(int qty = 1, string tag = "short") => Broker.Enter(-Math.Abs(qty), tag);

    protected void Flatten(string tag = "flatten")
    {
        Broker.FlattenAll(tag);
    }

    protected void CancelOrders()
    {
        Broker.CancelAll(false);
    }

    protected void SetStopLoss(int ticks)
    {
        // Negative tick counts clamp to 0, and UpdateBrackets then re-applies brackets with the
        // new distance.
        Broker.SetStopTicks(Math.Max(0, ticks));
        Broker.UpdateBrackets();
    }

    protected void SetProfitTarget(int ticks)
    {
        Broker.SetTargetTicks(Math.Max(0, ticks));
        Broker.UpdateBrackets();
    }

    protected Bars Bars { get; private set; } = new Bars();

    /// <summary>The simulated account the script trades in; the runner feeds it prices.</summary>
    internal Broker Broker { get; } = new Broker();
}
