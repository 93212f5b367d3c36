/*
 * Tests the trading rules on their own, with no connection: position sizing by risk and by a
 * smoothed price ratio, and the daily loss lockout and where it starts. It also checks the prop
 * account's floor, daily limit, profit target and consistency checks, the session roll on a new
 * day, and round-trip P&L with fees. Offline builds a manager on account A1 with the contract
 * selected, and Day feeds it account updates to move balance and P&L. The last test books orders
 * on a bare simulator and reads its snapshot.
 */
using App.Controls;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Core;

/// <summary>The rules the trading jobs rest on: sizing, lockout edges, prop breaches, fees and P&amp;L.</summary>
[Collection("core")]
public sealed class TradingRulesTests : IDisposable
{
    readonly string _home = Path.Combine(Path.GetTempPath(), "core-rules-" + Guid.NewGuid().ToString("N"));
    readonly string _oldHome;

    public TradingRulesTests() => _oldHome = CoreCollection.Redirect(_home);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        try { Directory.Delete(_home, true); } catch { }
    }

    /// <summary>An unconnected session on account A1 with ES selected.</summary>
    static TradeManager Offline(Action<AppSettings> edit = null)
    {
        // A loss limit of 0 turns the limit off unless a test sets one.
        var s = new AppSettings { DailyLossLimit = 0 };
        edit?.Invoke(s);
        var tm = new TradeManager(s);
        tm.SetAccountId("A1");
        tm.SetSymbol("ESZ6");
        return tm;
    }

    /// <summary>
    /// The update takes open before realized; the account name contains "Eval", which the prop plan
    /// below matches.
    /// </summary>
    static void Day(TradeManager tm, double balance, double realized, double open) =>
        tm.GetState().Apply(new AccountUpdate("A1", "Eval A1", balance, "USD", open, realized));

    [Fact]
    public async Task Sizing_by_risk_and_the_smoothed_price_ratio()
    {
        await using var tm = Offline(s => { s.RiskSizing = true; s.RatioSmoothing = 50; });
        // Four lots is 500 of risk over a stop of 10 ticks × 12.50.
        Assert.Equal(4, tm.ComputeMaxLots(500, 10));           // 500 / (10 × 12.50)
        // A stop of zero ticks gives no size at all.
        Assert.Null(tm.ComputeMaxLots(500, 0));
        tm.ApplyOrderSettings(stopTicks: 10, riskUsd: 500);
        Assert.Equal(4, tm.GetQuantityLots());
        var es = tm.CurrentInstrument;
        // The ratio needs a last price, and there is none before the tick below.
        Assert.False(tm.ComputeSizingUncached("A1", es, 4000).IsValid);              // no last price yet
        tm.GetState().Apply(new TradeTick("ESZ6", 1, 4400, 1, 1));
        // A last price of 4400 against a reference of 4000 gives 1.1.
        Assert.Equal(1.1, tm.ComputeSizingUncached("A1", es, 4000).Ratio, 9);
        // Against 4400 the raw ratio is 1.0, and smoothing of 50 moves it halfway from the
        // previous 1.1.
        Assert.Equal(1.05, tm.ComputeSizingUncached("A1", es, 4400).Ratio, 9);      // halfway from 1.1 toward 1.0
        // 4190.7 × 1.05 = 4400.235, which rounds to the nearest 0.25 tick, 4400.25.
        Assert.Equal(4400.25, tm.ComputeRoundedPrice(4190.7, new TradeManager.SizingResult(1.05, 1, true, ""), es));
    }

    [Fact]
    public async Task Daily_loss_limit_locks_out_at_the_limit_and_prop_limits_only_once_confirmed()
    {
        await using var tm = Offline(s => s.DailyLossLimit = 500);
        // Realized −300 plus open −199.99 is a loss of 499.99, just short of the 500 limit.
        Day(tm, 50_000, -300, -199.99);
        Assert.False(tm.IsLossLimitBreached());
        // A loss of exactly 500 counts as breached.
        Day(tm, 50_000, -300, -200);
        Assert.True(tm.IsLossLimitBreached());
        Assert.False(tm.CanPlaceOrder(1, 1));
        // Setting the limit back to 0 clears the lockout at once.
        tm.GetSettings().DailyLossLimit = 0;
        Assert.False(tm.IsLossLimitBreached());

        // The floor is 50,000 − 2,000 = 48,000, and the plan applies because the account name
        // contains "Eval".
        var plan = new PropPlan { AccountMatch = "Eval", StartBalance = 50_000, Drawdown = 2000, TrailStopsAt = 0 };
        tm.GetSettings().PropPlans = new() { plan };
        Day(tm, 48_050, 0, 0);                                   // 50 above the floor, buffer 100
        Assert.False(tm.IsLossLimitBreached());
        // The same balance breaches only once the account's prop state is confirmed.
        tm.GetPropRules().StateFor("A1", plan, 50_000).Confirmed = true;
        Assert.True(tm.IsLossLimitBreached());
        Assert.True(tm.CanPlaceOrder(1, 1) == false);
    }

    [Fact]
    public void Prop_status_follows_floor_daily_limit_target_and_consistency()
    {
        var plan = new PropPlan { StartBalance = 50_000, ProfitTarget = 3000, Drawdown = 2000, TrailStopsAt = 50_000, DailyLossLimit = 1000, ConsistencyPct = 50, MinTradingDays = 2 };
        var state = new PropAccountState { PeakEquity = 52_500, PeakEod = 50_000, SessionStartBalance = 51_500 };
        RiskMonitor At(double balance, double open = 0) => new(plan, state, balance, open);

        // The peak of 52,500 less 2,000 is 50,500, at or above the 50,000 where trailing stops, so
        // the floor is locked there.
        Assert.True(At(51_500).DrawdownFloorLocked());           // 52,500 - 2,000 ≥ 50,000
        Assert.Equal(50_000, At(51_500).DrawdownFloor());
        // Equity 50,200 − 200 = 50,000 sits on the floor, so the account has failed.
        Assert.Equal(PropStatus.Failed, At(50_200, -200).Status());
        // Equity 50,500 against a session start of 51,500 is −1,000, the whole daily limit.
        Assert.Equal(PropStatus.Breached, At(50_600, -100).Status()); // -1,000 today
        // 1,000 up is short of the 3,000 target, so the account is still pending.
        Assert.Equal(PropStatus.Pending, At(51_000).Status());
        state.SessionStartBalance = 52_000;
        state.TradedDays.AddRange(new[] { new DateTime(2026, 1, 5), new DateTime(2026, 1, 6) });
        state.DayResults[new DateTime(2026, 1, 5)] = 2500;
        // Profit is 53,100 − 50,000 = 3,100, and the best day of 2,500 is over half of it.
        Assert.Equal(PropStatus.Pending, At(53_100).Status());   // best day 2,500 of 3,100 > 50 %
        state.DayResults[new DateTime(2026, 1, 5)] = 1500;
        // With the best day at 1,500, under half of 3,100, and two traded days, the plan is
        // passed.
        Assert.Equal(PropStatus.Passed, At(53_100).Status());

        plan.DrawdownType = "EOD";
        // End-of-day drawdown uses the end-of-day peak of 50,000, so the floor is 48,000.
        Assert.Equal(48_000, At(51_500).DrawdownFloor());         // EOD high is 50,000, not the intraday peak
    }

    [Fact]
    public void Observe_closes_the_session_on_a_new_day()
    {
        var rules = new PropRules();
        var plan = new PropPlan { StartBalance = 50_000 };
        long day1 = Wire.ToMs(new DateTime(2026, 3, 2, 15, 0, 0)), day2 = Wire.ToMs(new DateTime(2026, 3, 3, 15, 0, 0));
        var s = rules.StateFor("A", plan, 50_000);
        s.SessionDay = new DateTime(2026, 3, 2);
        // The first day's update has balance 50,800 and open 100, so equity reaches 50,900.
        rules.Observe("A", plan, 50_800, 100, day1);
        // The fill marks the first day as traded.
        rules.OnFill("A", day1);
        // An update on a later day closes the first session, so its closing balance becomes the
        // end-of-day peak and the next session's start.
        rules.Observe("A", plan, 50_900, 0, day2);
        Assert.Equal(50_800, s.PeakEod);
        Assert.Equal(50_800, s.SessionStartBalance);
        Assert.Equal(50_900, s.PeakEquity);
        // The first day's result is its close of 50,800 less the 50,000 start.
        Assert.Equal(800, s.DayResults[new DateTime(2026, 3, 2)]);
        Assert.Equal(1, new RiskMonitor(plan, s, 50_900, 0).TradedDays());
    }

    [Fact]
    public void Round_trip_pnl_with_scale_in_flip_and_fees()
    {
        var state = new AccountState();
        // Tick 0.25 worth 12.5 makes 50 per point.
        state.Apply(new SymbolInfo("ESZ6", "ES", "", 0.25, 12.5, "sim"));
        var fees = new global::B.AccountFees();
        // Account P pays 2.1 per side while fees are on, which holds only in simulator mode.
        fees.Set("P", 2.1);
        fees.SetSimulator(true);
        var journal = new TradeJournal(state, fees, () => null);
        // Fills give account, symbol, id, side, quantity, price and time; the first two buys
        // average 101.
        journal.OnFill(new Fill("P", "ESZ6", "1", 1, 1, 100, 1000));
        journal.OnFill(new Fill("P", "ESZ6", "2", 1, 1, 102, 2000));
        // Selling 3 closes the two longs at 103 and opens one short at 103 stamped 3000.
        journal.OnFill(new Fill("P", "ESZ6", "3", -1, 3, 103, 3000));   // closes 2 long, opens 1 short
        // Buying 1 at 104 closes the short for a one-point loss.
        journal.OnFill(new Fill("P", "ESZ6", "4", 1, 1, 104, 4000));
        var trades = state.GetNotifications().ToList();
        Assert.Equal(2, trades.Count);
        // The first trade keeps the first fill's time, not the second buy's.
        Assert.Equal((101.0, 103.0, 2.0, 1, 1000L), (trades[0].Entry, trades[0].Exit, trades[0].Qty, trades[0].Side, trades[0].EntryTs));
        // 2 points × 50 × 2 lots = 200, less 4 sides × 2.1 = 8.4.
        Assert.Equal(2 * 50 * 2 - 4 * 2.1, trades[0].Pnl, 9);          // 200 less four sides of fees
        Assert.Equal(-1 * 50 - 2 * 2.1, trades[1].Pnl, 9);
        Assert.Equal(3000, trades[1].EntryTs);
        fees.SetSimulator(false);
        Assert.Equal(0, fees.For("P", 3));                               // a live bridge's balances are net already
        // Rounds to the nearest 0.25 tick: 100.13 becomes 100.25.
        Assert.Equal(100.25, PriceMath.RoundToTick(100.13, 0.25));
        // A tick of 0 leaves the price as it is.
        Assert.Equal(100.13, PriceMath.RoundToTick(100.13, 0));
    }

    [Fact]
    public void Simulator_books_realized_pnl_and_fees_and_reports_working_exposure()
    {
        using var sim = new SimulatorBackend(7, false);
        // Account P starts at 10,000 and pays 2 per side.
        sim.AddAccount("P", "Paper", 10_000, 2);
        sim.Subscribe("ESZ6", 5, 0, 0, 0, 0);
        sim.Print("ESZ6", 100, 1, 1);                                  // ask 100, bid 99.75
        // The market buy of 2 fills at the ask of 100.
        Assert.True(sim.Place(new PlaceOrder(1, "P", "ESZ6", 1, OrdType.Market, 2)).Ok);
        // A buy limit at 90 stays working below the market.
        Assert.True(sim.Place(new PlaceOrder(2, "P", "ESZ6", 1, OrdType.Limit, 1, 90)).Ok);
        // The position is 2, with the one-lot limit still working.
        Assert.Equal((2.0, 1.0, 0.0), sim.Exposure("P", "ESZ6"));
        sim.Print("ESZ6", 100.5, 1, -1);                               // bid 100.5
        // An order for an account the simulator does not hold is refused.
        Assert.False(sim.Place(new PlaceOrder(3, "X", "ESZ6", -1, OrdType.Market, 2)).Ok);
        // The sell of 2 fills at the bid of 100.5, half a point above the entry.
        sim.Place(new PlaceOrder(4, "P", "ESZ6", -1, OrdType.Market, 2));
        var got = new List<Msg>();
        sim.SendSnapshot(got.Add);
        var account = got.OfType<AccountUpdate>().Single(a => a.Account == "P");
        // 0.5 × 50 × 2 = 50 realized, less 4 sides × 2 = 8 in fees.
        Assert.Equal(10_000 + 0.5 * 50 * 2 - 4 * 2, account.Balance);  // 50 realized, four sides at 2
        // The realized figure is booked net of fees: 50 − 8 = 42.
        Assert.Equal(42, account.RealizedPnl);
        Assert.Equal(0, sim.Exposure("P", "ESZ6").Pos);
    }
}
