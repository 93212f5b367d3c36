/*
 * Drives whole trading sessions through TradeManager, against the built-in simulator or over a
 * bridge on a loopback port. Each test redirects the config home to its own temp folder before a
 * manager exists, records every manager and bridge it starts, and DisposeAsync closes them,
 * restores the variable and deletes the folder. Because the variable is process-wide, the
 * collection runs its tests one at a time. The tests place orders and move the price with
 * simulator prints, then poll with Until until positions, orders or balances reach the values
 * worked out from tick size and tick value.
 */
using System.Net;
using System.Net.Sockets;
using App.Controls;
using Flow.Core;
using Flow.Protocol;
using Flow.Terminal;
using Xunit;

namespace Charting.Tests.Core;

/// <summary>
/// The core's tests change XDG_CONFIG_HOME (where ApplicationData, and so every file the session
/// saves, lives on Linux), so they run alone and put the old value back.
/// </summary>
[CollectionDefinition("core", DisableParallelization = true)]
public sealed class CoreCollection
{
    /// <summary>
    /// Returns the old value so the caller can put it back when it is done.
    /// </summary>
    public static string Redirect(string home)
    {
        // GetFolderPath gives "" for a folder that does not exist.
        Directory.CreateDirectory(home);
        var old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        return old;
    }
}

/// <summary>The trading jobs through TradeManager, in simulator mode unless said; files go to a temp folder.</summary>
[Collection("core")]
public sealed class TradingJobsTests : IAsyncLifetime
{
    const string Sym = "ESZ6";
    const double Tick = 0.25;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder.
    /// </summary>
    readonly string _home = Path.Combine(Path.GetTempPath(), "core-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every manager and bridge started is recorded so DisposeAsync can shut it down even when a
    /// test fails partway.
    /// </summary>
    readonly List<TradeManager> _open = new();
    readonly List<(BridgeHost, SimulatorBackend)> _bridges = new();

    readonly string _oldHome;

    /// <summary>
    /// The variable is set before any manager is built, so every file a session writes lands in the
    /// temp folder.
    /// </summary>
    public TradingJobsTests() => _oldHome = CoreCollection.Redirect(_home);

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // Managers close before the bridges they talk to, and the variable is restored only after
        // both are gone.
        foreach (var tm in _open) await tm.DisposeAsync();
        foreach (var (host, backend) in _bridges) { await host.DisposeAsync(); backend.Dispose(); }
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldHome);
        // A failed delete does not fail the test.
        try { Directory.Delete(_home, true); } catch { }
    }

    static AppSettings Settings(Action<AppSettings> edit = null)
    {
        // A loss limit of 0 turns the limit off, and the watchlist and last symbol make the
        // session open on the test contract.
        var s = new AppSettings { Watchlist = new() { Sym }, LastSymbol = Sym, DailyLossLimit = 0, HistoryMinutes = 30, BarDays = 1, DailyBars = 10 };
        edit?.Invoke(s);
        return s;
    }

    /// <summary>The session log's last lines, shown when a wait times out.</summary>
    static Func<string> Dump;
    /// <summary>
    /// Polls every 20 ms; past the deadline the test fails with the condition's name and the latest
    /// log lines.
    /// </summary>
    static async Task Until(Func<bool> condition, string what, int ms = 8000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > end) Assert.Fail("timed out: " + what + " | " + Dump?.Invoke());
            await Task.Delay(20);
        }
    }

    async Task<TradeManager> Start(AppSettings settings = null)
    {
        var tm = new TradeManager(settings ?? Settings());
        _open.Add(tm);
        // The lock keeps the record list still while it is read away from the session's own
        // threads.
        Dump = () => { lock (tm.GetState().SyncRoot) return string.Join(" / ", tm.GetState().GetRecords().TakeLast(5).Select(r => r.GetText())); };
        await tm.LoadAsync();
        tm.SetSymbol(tm.GetSettings().LastSymbol);
        // Start returns only with a link, a real account and a last price, since most tests read
        // the price straight away.
        await Until(() => tm.IsConnected() && tm.GetAccountId() != AccountState.Disconnected && Last(tm) > 0, "connected with a price");
        return tm;
    }

    /// <summary>A bridge (token "secret") serving a simulator that moves only when a test prints, and a terminal started on it in remote mode.</summary>
    async Task<(TradeManager, SimulatorBackend, BridgeHost)> StartRemote(string token)
    {
        // The same free-port trick as elsewhere: port 0 is bound, its number read, and the
        // listener stopped.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var backend = new SimulatorBackend(1, false);
        // The handler given to the host discards what it receives.
        var host = new BridgeHost(backend, port, "secret", _ => { });
        _bridges.Add((host, backend));
        // The backend is attached to the host before the host starts listening.
        backend.Attach(host);
        host.Start();
        // With the simulator off, the manager connects to the bridge on this port using the token
        // under test.
        var tm = new TradeManager(Settings(s => { s.UseSimulator = false; s.BridgeHost = "127.0.0.1"; s.BridgePort = port; s.Token = token; }));
        _open.Add(tm);
        await tm.StartAsync();
        return (tm, backend, host);
    }

    /// <summary>
    /// Zero while there is no instrument or no price, which the waits treat as not ready.
    /// </summary>
    static double Last(TradeManager tm) { lock (tm.GetState().SyncRoot) return tm.CurrentInstrument?.GetLastPrice() ?? 0; }
    static double Pos(TradeManager tm) => tm.GetState().GetNetQuantity(tm.GetAccountId(), Sym);
    static PositionUpdate Position(TradeManager tm) { lock (tm.GetState().SyncRoot) return tm.GetState().GetPositions().GetValueOrDefault((tm.GetAccountId(), Sym)); }
    static List<OrderUpdate> Live(TradeManager tm) => tm.GetState().GetLiveOrders(tm.GetAccountId(), Sym).ToList();
    static AccountUpdate Account(TradeManager tm) { lock (tm.GetState().SyncRoot) return tm.GetState().GetAccounts().GetValueOrDefault(tm.GetAccountId()); }
    /// <summary>
    /// Prints one lot at the price on the session's simulator, on side 1 unless told otherwise.
    /// </summary>
    static void Print(TradeManager tm, double px, int side = 1) => tm.GetSimulator().Print(Sym, px, 1, side);

    [Fact]
    public async Task Connect_receives_the_symbols_data()
    {
        var tm = await Start();
        Assert.True(tm.HasSimulator());
        var ins = tm.CurrentInstrument;
        // Waits for each feed: a quote, a book with bids, trades on the tape and more than 30
        // one-minute bars.
        await Until(() => { lock (tm.GetState().SyncRoot) return ins.GetQuote() != null && ins.GetBook()?.Bids.Length > 0 && ins.GetTicks().Count > 0 && ins.GetSeries().GetBars(60_000).Count > 30; }, "quote, book, tape, bars");
        Assert.Equal(Tick, ins.GetInfo().TickSize);
        // 12.5 per 0.25 tick is 50 per point, the factor the P&L checks below use.
        Assert.Equal(12.5, ins.GetInfo().TickValue);
        lock (tm.GetState().SyncRoot) Assert.True(ins.GetQuote().Ask > ins.GetQuote().Bid);
    }

    [Fact]
    public async Task Market_order_fills_and_the_position_carries_its_pnl()
    {
        // On the remote helper's bridge only the test's prints move the price, so the mark stays where it puts it.
        var (tm, backend, _) = await StartRemote("secret");
        tm.SetSymbol(Sym);
        await Until(() => tm.GetAccountId() != AccountState.Disconnected && Last(tm) > 0, "connected with a price");
        tm.SetQuantityLots(2);
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 2, "long 2");
        double avg = Position(tm).AvgPx;
        // A print 4 ticks above the average: 4 × 12.5 × 2 lots = 100 of open P&L.
        backend.Print(Sym, avg + 4 * Tick, 1, 1);
        // The account's update follows the position's over the socket, so both are waited for.
        await Until(() => Position(tm).OpenPnl == 4 * 12.5 * 2 && Account(tm).OpenPnl == 100, "open P&L of 4 ticks on 2 lots");
    }

    [Fact]
    public async Task Limit_and_stop_orders_fill_when_price_reaches_them()
    {
        var tm = await Start();
        double px = Last(tm);
        tm.SubmitMarketableOrder(1, px - 40 * Tick);                        // below the ask: a buy limit
        await Until(() => Live(tm).Any(o => o.Type == OrdType.Limit), "working limit");
        Assert.Equal(0, Pos(tm));
        // A print on side -1 at the limit price fills the working buy limit.
        Print(tm, px - 40 * Tick, -1);
        await Until(() => Pos(tm) == 1, "limit filled");
        // The limit fills at its own price, not at the print's.
        Assert.Equal(px - 40 * Tick, Position(tm).AvgPx);

        tm.SubmitMarketableOrder(-1, px - 80 * Tick);                       // at or below the bid: a sell stop
        await Until(() => Live(tm).Any(o => o.Type == OrdType.Stop && o.TriggerPrice == px - 80 * Tick), "working stop");
        // Printing at the trigger fires the stop and closes the long.
        Print(tm, px - 80 * Tick, -1);
        await Until(() => Pos(tm) == 0, "stop filled");
    }

    [Fact]
    public async Task Entry_with_a_bracket_gets_target_and_stop_and_one_cancels_the_other()
    {
        var tm = await Start(Settings(s => { s.BracketEnabled = true; s.BracketStopTicks = 8; s.BracketTargetTicks = 16; }));
        tm.SubmitMarketOrder(1);
        // The entry fill brings two working orders, the stop and the target.
        await Until(() => Live(tm).Count == 2, "bracket placed");
        double avg = Position(tm).AvgPx;
        var live = Live(tm);
        // Stop 8 ticks (2 points) under the fill and target 16 ticks (4 points) over it, both
        // selling.
        Assert.Contains(live, o => o.Type == OrdType.Stop && o.Side == -1 && o.TriggerPrice == avg - 8 * Tick);
        Assert.Contains(live, o => o.Type == OrdType.Limit && o.Side == -1 && o.Price == avg + 16 * Tick);
        // A print at the target fills it; the stop must then be cancelled and not left working.
        Print(tm, avg + 16 * Tick);
        await Until(() => Pos(tm) == 0 && Live(tm).Count == 0, "target filled, stop cancelled");
    }

    [Fact]
    public async Task Protective_stop_is_modified_in_place_and_cancel_all_and_flatten_clear_the_symbol()
    {
        var tm = await Start();
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 1, "long");
        double avg = Position(tm).AvgPx;
        tm.ProtectPosition(Sym, avg - 30 * Tick);
        await Until(() => Live(tm).Count == 1, "stop placed");
        string id = Live(tm)[0].OrderId;
        // Calling again with a new price changes the existing stop; the unchanged order id below
        // proves no new order was made.
        tm.ProtectPosition(Sym, avg - 20 * Tick);
        await Until(() => Live(tm).Single().TriggerPrice == avg - 20 * Tick, "stop moved");
        Assert.Equal(id, Live(tm).Single().OrderId);

        // A buy below the market works as a limit, so two orders are now live.
        tm.SubmitMarketableOrder(1, avg - 60 * Tick);
        await Until(() => Live(tm).Count == 2, "two working");
        // Cancelling removes the orders but leaves the long, which flattening then closes.
        tm.CancelSymbolOrders();
        await Until(() => Live(tm).Count == 0, "all cancelled");
        Assert.Equal(1, Pos(tm));
        tm.FlattenPosition();
        await Until(() => Pos(tm) == 0, "flat");
    }

    [Fact]
    public async Task Loss_limit_flattens_once_and_locks_out_new_orders()
    {
        var tm = await Start(Settings(s => { s.DailyLossLimit = 100; s.AutoFlattenOnLossLimit = true; }));
        tm.SetQuantityLots(2);
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 2, "long 2");
        // 10 ticks × 12.5 × 2 lots is an open loss of 250, past the limit of 100.
        Print(tm, Position(tm).AvgPx - 10 * Tick, -1);  // -250 open
        await Until(() => Pos(tm) == 0, "flattened by the loss limit");
        Assert.True(tm.IsLossLimitBreached());
        Assert.False(tm.CanPlaceOrder(1, 1));
        tm.SubmitMarketOrder(1);
        // The pause gives any order that got through time to show up as a position.
        await Task.Delay(300);
        Assert.Equal(0, Pos(tm));
    }

    [Fact]
    public async Task Prop_rules_evaluate_the_account_and_their_state_survives_a_restart()
    {
        // The floor follows the end-of-day peak less 2,000, and trailing stops at 50,000.
        var plan = new PropPlan { Name = "Eval", AccountMatch = "SIM", DrawdownType = "EOD", StartBalance = 50_000, Drawdown = 2000, TrailStopsAt = 50_000 };
        var tm = await Start(Settings(s => s.PropPlans = new() { plan }));
        var risk = tm.EvaluateRisk();
        Assert.Equal(50_000, risk.GetBalance());
        // The account's state is edited directly: an end-of-day peak of 51,000, already confirmed.
        var state = tm.GetPropRules().StateFor(tm.GetAccountId(), plan, 50_000);
        state.PeakEod = 51_000;
        state.Confirmed = true;
        // Saved into the redirected folder so a later manager can read it back.
        tm.SaveState();
        // The floor is 51,000 − 2,000 = 49,000, and a balance of 50,000 leaves 1,000 of room.
        Assert.Equal(1000, tm.EvaluateRisk().GetDrawdownRoom());
        await tm.DisposeAsync();
        _open.Remove(tm);

        // The new manager is never started; building it is enough to read back the saved prop
        // state.
        var again = new TradeManager(Settings(s => s.PropPlans = new() { plan }));
        _open.Add(again);
        // The saved state is keyed by the simulator's default account id.
        Assert.True(again.GetPropRules().Accounts[SimulatorBackend.DefaultAccount].Confirmed);
        Assert.Equal(51_000, again.GetPropRules().Accounts[SimulatorBackend.DefaultAccount].PeakEod);
    }

    [Fact]
    public async Task Break_even_then_trailing_move_the_stop()
    {
        var tm = await Start(Settings(s =>
        {
            // Break-even arms at 4 ticks of profit and leaves 1 tick locked in; trailing arms at
            // 12 ticks and keeps 4 behind, moving in 1-tick steps.
            s.BeEnabled = true; s.BeTriggerTicks = 4; s.BeOffsetTicks = 1;
            s.TrailEnabled = true; s.TrailTriggerTicks = 12; s.TrailDistanceTicks = 4; s.TrailStepTicks = 1;
        }));
        // Only the test's prints move the price; each print is a state change that runs the checks
        // again, so the waits need no delay past the one-second gate between stop moves.
        var walk = (Timer)typeof(SimulatorBackend).GetField("_timer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(tm.GetSimulator());
        // Dispose with a wait handle signals once any running callback has finished, and returns
        // false when the timer is already disposed, leaving nothing to wait for.
        using (var stopped = new ManualResetEvent(false)) if (walk.Dispose(stopped)) stopped.WaitOne();
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 1, "long");
        double avg = Position(tm).AvgPx;
        tm.ProtectPosition(Sym, avg - 10 * Tick);
        await Until(() => Live(tm).Count == 1, "stop");
        // Each poll prints 5 ticks up, past the 4-tick trigger, so the stop should move to entry
        // plus the 1-tick offset.
        await Until(() => { Print(tm, avg + 5 * Tick); return Live(tm).Single().TriggerPrice == avg + Tick; }, "stop at break-even plus one tick");
        // At 14 ticks up, past the 12-tick trigger, trailing 4 ticks behind puts the stop at entry
        // plus 10 ticks.
        await Until(() => { Print(tm, avg + 14 * Tick); return Live(tm).Single().TriggerPrice == avg + 10 * Tick; }, "stop trailing four ticks behind");
    }

    [Fact]
    public async Task Paper_account_opens_with_its_balance_and_charges_its_fees()
    {
        var tm = await Start();
        // Opening the paper account also selects it, as the next line checks.
        var paper = tm.OpenPaperAccount("Paper", 25_000, 2.5, 0, true);
        Assert.Equal(paper.Id, tm.GetAccountId());
        await Until(() => Account(tm)?.Balance == 25_000, "paper balance");
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 1, "long");
        double buy = Position(tm).AvgPx;
        // Moves the price 4 ticks above the buy before the position is sold.
        Print(tm, buy + 4 * Tick, -1);
        tm.SubmitMarketOrder(-1);
        await Until(() => Pos(tm) == 0, "flat");
        Fill sell;
        // The exit price comes from the account's last fill, since a market sell fills wherever
        // the book stands.
        lock (tm.GetState().SyncRoot) sell = tm.GetState().GetFills().Last(f => f.Account == paper.Id);
        // 50 per point of price gain, less two sides of fees at 2.5 each.
        await Until(() => Account(tm).Balance == 25_000 + (sell.Px - buy) * 50 - 2 * 2.5, "balance after the round trip and fees");
        Assert.True(tm.GetTradeJournal().IsPaperAccount(paper.Id));
    }

    [Fact]
    public async Task Closed_trade_is_queued_and_its_entry_appended_to_the_journal()
    {
        var tm = await Start();
        tm.SubmitMarketOrder(1);
        await Until(() => Pos(tm) == 1, "long");
        Print(tm, Position(tm).AvgPx + 8 * Tick, -1);
        tm.SubmitMarketOrder(-1);
        // Closing the long queues exactly one closed-trade notification.
        await Until(() => { lock (tm.GetState().SyncRoot) return tm.GetState().GetNotifications().Count == 1; }, "closed trade");
        Notification trade;
        lock (tm.GetState().SyncRoot) trade = tm.GetState().GetNotifications().Dequeue();
        Assert.Equal(Sym, trade.GetSymbol());
        // The P&L is the point move times 50, with no fee taken on this account.
        Assert.Equal((trade.Exit - trade.Entry) * 50, trade.Pnl);
        var entry = new JournalEntry { Account = trade.Account, Sym = trade.Sym, Side = "Long", Qty = trade.GetQuantity(), Entry = trade.Entry, Exit = trade.Exit, Pnl = trade.Pnl };
        tm.GetJournal().Append(entry);
        Assert.Same(entry, tm.GetJournal().GetEntries().Single());
        // The journal file lies under the redirected home folder.
        Assert.StartsWith(Path.Combine(_home, ""), tm.GetJournal().GetFilePath());
        // A fresh store on the same folder reads the entry back, so Append wrote it to disk.
        Assert.Equal(trade.Pnl, new JournalStore(tm.GetJournal().GetFolderPath()).GetEntries().Single().Pnl);
    }

    [Theory]
    [InlineData("secret", true)]
    [InlineData("wrong", false)]
    public async Task Remote_mode_connects_to_a_bridge_with_its_token_only(string token, bool accepted)
    {
        var (tm, _, host) = await StartRemote(token);
        // A rejected token ends with the link reported as crashed, so the wait ends either way.
        await Until(() => tm.IsConnected() || tm.GetOrders().GetLinkStatus() == LinkStatus.Crashed, "handshake answered");
        Assert.False(tm.HasSimulator());
        Assert.Equal(accepted, tm.IsConnected());
        // The host counts a client only once its handshake has been accepted.
        Assert.Equal(accepted ? 1 : 0, host.ClientCount);
    }

    [Fact]
    public async Task Live_trades_after_the_back_fill_add_to_its_forming_bar()
    {
        // The bridge's last back-filled minute is the one that is forming: the test needs it to stay current.
        while (DateTime.UtcNow.Second > 40) await Task.Delay(500);
        var (tm, backend, _) = await StartRemote("secret");
        tm.SetSymbol(Sym);
        // Floors the current time to the start of its minute, the timestamp of the forming bar.
        long minute = Wire.NowMs() / 60_000 * 60_000;
        Bar Forming() { lock (tm.GetState().SyncRoot) return tm.CurrentInstrument?.GetSeries().GetBars(60_000).LastOrDefault(); }
        await Until(() => Forming()?.Ts == minute, "the back-filled forming bar");
        var before = Forming();
        // The two prints land 4 ticks above the bar's close, so a changed close shows they were
        // added.
        double volume = before.Volume, px = before.Close + 4 * Tick;
        backend.Print(Sym, px, 7, 1);
        backend.Print(Sym, px, 7, 1);
        // Two prints of 7 must raise the forming bar's volume by exactly 14.
        await Until(() => Forming().Volume == volume + 14, "the live trades in the forming bar");
        Assert.Equal(minute, Forming().Ts);
        Assert.Equal(px, Forming().Close);
    }
}
