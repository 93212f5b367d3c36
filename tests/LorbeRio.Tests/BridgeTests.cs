/*
 * Checks that a SelvolorBridge indicator on a Platform chart serves a protocol client the chart's
 * data and routes its orders to the chart's TradingManager. xUnit builds a new instance for each
 * test, so every test gets a fresh Platform with its 30 one-minute bars and its own bridge, which
 * Dispose takes off the chart again. Connect does the shared handshake: token, Welcome, a
 * Subscribe to NQZ6, then the symbol info and bar history, which it stores in _bars. The tests
 * then push prints, quotes, depth and orders through the chart or the client and read the matching
 * messages back.
 */
using ATAS.Indicators;
using Flow.Protocol;
using Program.Tests.Protocol;
using Xunit;

namespace LorbeRio.Tests;

public class BridgeTests : IDisposable
{
    readonly Platform _p = new();
    /// <summary>
    /// The token must match the one Connect sends in Hello.
    /// </summary>
    readonly SelvolorBridge _bridge = new() { Port = Loopback.FreePort(), Token = "secret" };
    /// <summary>
    /// Set only as a side effect of Connect and null before it.
    /// </summary>
    BarHistory _bars;

    public BridgeTests() => _p.Chart.Add(_bridge);

    public void Dispose() => _p.Chart.Remove(_bridge);

    async Task<Client> Connect()
    {
        var c = await Client.Open(_bridge.Port);
        c.Conn.Send(new Hello("secret", "test"));
        // SIM1 is the Portfolio account that Platform gives the TradingManager.
        Assert.Contains(c.Next<Welcome>().Accounts, a => a.Id == "SIM1");
        c.Conn.Send(new Subscribe("NQZ6", BarDays: 1));
        // The bridge sends the bars from a task, so they may come before the symbol's info.
        SymbolInfo info = null;
        // The predicate runs on each message in turn, and ??= keeps the first SymbolInfo and the
        // first BarHistory. The non-short-circuit & makes both assignments run on every message.
        // With && a BarHistory arriving while info is still null would be skipped and never
        // caught.
        c.Next<Msg>(m => (info ??= m as SymbolInfo) != null & (_bars ??= m as BarHistory) != null);
        // 0.25 is the tick size Platform gives NQZ6.
        Assert.Equal(0.25, info.TickSize);
        return c;
    }

    [Fact]
    public async Task A_client_gets_the_bars_trades_and_quotes_the_indicator_was_fed()
    {
        await using var c = await Connect();
        var bars = _bars;
        Assert.Equal(30, bars.C.Length);
        // With the default step of 1, the 30th bar closes at 21000 + 29 = 21029.
        Assert.Equal(21029, bars.C[^1]);

        _p.Chart.NewTrade(DateTime.UtcNow, 21030.25m, 3, TradeDirection.Sell);
        var t = c.Next<TradeTick>();
        // A Sell print comes back with side -1.
        Assert.Equal((21030.25, 3.0, -1), (t.Px, t.Qty, t.Side));

        _p.Chart.BestBidAsk(MarketDataType.Bid, 21030m, 5);
        _p.Chart.BestBidAsk(MarketDataType.Ask, 21030.25m, 7);
        var q = c.Next<QuoteTick>();
        Assert.Equal((21030.0, 5.0, 21030.25, 7.0), (q.Bid, q.BidQty, q.Ask, q.AskQty));

        _p.Chart.DepthChanged(MarketDataType.Bid, 21029.75m, 11);
        // Earlier snapshots may not hold the new level yet, so the predicate waits for the first
        // one that has 21029.75 on the bid side.
        Assert.Equal(11, c.Next<BookSnapshot>(b => b.Bids.Any(l => l.Px == 21029.75)).Bids.First(l => l.Px == 21029.75).Qty);
    }

    [Fact]
    public async Task A_market_order_reaches_the_trading_manager_and_the_fill_and_position_come_back()
    {
        await using var c = await Connect();
        // Request 1 is a market buy (side 1) of 2 contracts on SIM1.
        c.Conn.Send(new PlaceOrder(1, "SIM1", "NQZ6", 1, OrdType.Market, 2));
        var fill = c.Next<Fill>();
        // The fill is priced at 21029, the last print on the chart.
        Assert.Equal((2.0, 21029.0, 1), (fill.Qty, fill.Px, fill.Side));
        // Updates that still show a flat position are skipped.
        Assert.Equal(2, c.Next<PositionUpdate>(p => p.Qty != 0).Qty);
        Assert.True(c.Next<CommandResult>().Ok);
        Assert.Equal(2m, _p.Trading.Position.Volume);

        // the risk guard counts the position the backend reports: a third contract is refused
        c.Conn.Send(new PlaceOrder(2, "SIM1", "NQZ6", 1, OrdType.Market, 1));
        // Filtering on ReqId 2 picks this order's result out of any other messages.
        Assert.False(c.Next<CommandResult>(r => r.ReqId == 2).Ok);
    }

    [Fact]
    public async Task A_brackets_children_are_placed_when_the_parent_fills()
    {
        await using var c = await Connect();
        // A buy limit at 21000 with a stop 8 ticks away and a target 16 ticks away. At a 0.25 tick
        // these give 21000 - 2 = 20998 and 21000 + 4 = 21004.
        c.Conn.Send(new PlaceOrder(1, "SIM1", "NQZ6", 1, OrdType.Limit, 1, Price: 21000, StopTicks: 8, TargetTicks: 16));
        Assert.True(c.Next<CommandResult>().Ok);
        // Only the parent is on the book, because the children wait for its fill.
        Assert.Single(_p.Trading.Orders);

        // A sell print at the limit price fills the buy parent.
        _p.Chart.NewTrade(DateTime.UtcNow, 21000m, 1, TradeDirection.Sell);
        var stop = c.Next<OrderUpdate>(o => o.Type == OrdType.Stop);
        // Side < 0 tells the sell target apart from the buy parent, which is also a limit order.
        var target = c.Next<OrderUpdate>(o => o.Type == OrdType.Limit && o.Side < 0);
        Assert.Equal((-1, 1.0, 20998.0), (stop.Side, stop.Qty, stop.TriggerPrice));
        Assert.Equal((1.0, 21004.0), (target.Qty, target.Price));

        // the two children are one-cancels-other: the target's fill cancels the stop
        _p.Chart.NewTrade(DateTime.UtcNow, 21004m, 1, TradeDirection.Buy);
        // The buy print at 21004 fills the sell target, which brings the position back to flat.
        Assert.Equal(0m, _p.Trading.Position.Volume);
        Assert.Equal(OrdStatus.Cancelled, c.Next<OrderUpdate>(o => o.OrderId == stop.OrderId && o.Status != OrdStatus.Working).Status);
    }
}
