/*
 * Tests FlowBridgeStrategy against the platform's Core singleton. Symbols and accounts are added
 * on one shared simulator connection, and a Client starts a strategy on a free loopback port with
 * a token and limits of 2. It then connects, says Hello, waits for Welcome and keeps every message
 * received. Since Core.Instance is shared by all tests, each test uses its own symbol and account
 * names.
 */
using System.Net;
using System.Net.Sockets;
using Flow.Bridge;
using Flow.Protocol;
using Program.Tests.Protocol;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace FlowBridge.Tests;

/// <summary>The strategy runs on the platform stand-in; a terminal-side client talks to it over 127.0.0.1.</summary>
public class FlowBridgeTests
{
    static readonly Connection Sim = NewConnection();

    static Connection NewConnection()
    {
        var c = new Connection("sim", "Simulator", "stand-in");
        Core.Instance.Connections.Add(c);
        return c;
    }

    static Symbol NewSymbol(string name, double px)
    {
        // name[..^2] drops the last two characters, so ESZ6 gets ES.
        var s = new Symbol(name, name[..^2], Sim) { TickSize = 0.25, TickCost = 12.5 };
        Core.Instance.AddSymbol(s);
        // A trade one minute back gives the symbol a last price before any client connects.
        s.PushLast(px, 1, AggressorFlag.NotSet, DateTime.UtcNow.AddMinutes(-1));
        return s;
    }

    static void NewAccount(string id) => Core.Instance.AddAccount(new Account(id, id, Sim, 50_000));

    /// <summary>A terminal-side client of the strategy's BridgeHost; disposing it stops the strategy.</summary>
    sealed class Client : IAsyncDisposable
    {
        /// <summary>
        /// The reader task adds messages from another thread, so every access locks the list.
        /// </summary>
        readonly List<Msg> _seen = new();
        public LineConnection Conn;
        public FlowBridgeStrategy Strategy;

        public static async Task<Client> Start()
        {
            var s = new FlowBridgeStrategy { Port = Loopback.FreePort(), Token = "test-token", MaxOrderQty = 2, MaxPositionQty = 2 };
            s.Run();
            var c = new Client { Strategy = s, Conn = await LineConnection.ConnectAsync("127.0.0.1", s.Port, CancellationToken.None) };
            // The handler is attached before the reader starts, so no early message is missed.
            c.Conn.Received += m => { lock (c._seen) c._seen.Add(m); };
            _ = c.Conn.RunReaderAsync();
            c.Conn.Send(new Hello("test-token", "test"));
            c.Wait<Welcome>();
            return c;
        }

        /// <summary>
        /// Polls for up to 5 s and returns the first matching message. Messages are never removed,
        /// so a later Wait can return one an earlier call already returned.
        /// </summary>
        public T Wait<T>(Func<T, bool> match = null) where T : Msg
        {
            for (var until = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < until; Thread.Sleep(10))
                lock (_seen)
                    if (_seen.OfType<T>().FirstOrDefault(m => match?.Invoke(m) ?? true) is { } hit) return hit;
            throw new TimeoutException(typeof(T).Name);
        }

        /// <summary>
        /// The connection is closed first, then the strategy is stopped.
        /// </summary>
        public async ValueTask DisposeAsync() { await Conn.DisposeAsync(); Strategy.Stop(); }
    }

    [Fact]
    public async Task Subscribe_sends_history_then_live_trades()
    {
        var sym = NewSymbol("ESZ6", 5000);
        sym.PushLast(5000.25, 3, AggressorFlag.Buy, DateTime.UtcNow.AddSeconds(-30));
        await using var c = await Client.Start();
        c.Conn.Send(new Subscribe("ESZ6", HistoryMinutes: 60, BarDays: 1));
        Assert.Equal(0.25, c.Wait<SymbolInfo>(i => i.Sym == "ESZ6").TickSize);
        var h = c.Wait<TradeHistory>(m => m.Sym == "ESZ6");
        // Both trades are expected: the seed at 5000, with no aggressor, maps to side 0, and the
        // buy at 5000.25 maps to 1. The later sell maps to -1.
        Assert.Equal(new[] { 5000, 5000.25 }, h.Px);
        Assert.Equal(new[] { 0, 1 }, h.Side);
        Assert.Equal(5000.25, c.Wait<BarHistory>(m => m.Sym == "ESZ6").C[^1]);
        sym.PushLast(5001.5, 2, AggressorFlag.Sell, DateTime.UtcNow);
        var t = c.Wait<TradeTick>(m => m.Sym == "ESZ6");
        Assert.Equal((5001.5, 2, -1), (t.Px, t.Qty, t.Side));
    }

    [Fact]
    public async Task Market_order_fills_at_the_price_and_the_position_comes_back()
    {
        NewSymbol("NQZ6", 20000);
        NewAccount("T2");
        await using var c = await Client.Start();
        // Request 1: a market order of quantity 2 on side 1, which fills at the last price and
        // leaves position +2.
        c.Conn.Send(new PlaceOrder(1, "T2", "NQZ6", 1, OrdType.Market, 2));
        var r = c.Wait<CommandResult>(m => m.ReqId == 1);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(20000, c.Wait<Fill>(m => m.Account == "T2").Px);
        var p = c.Wait<PositionUpdate>(m => m.Account == "T2");
        Assert.Equal(("NQZ6", 2, 20000), (p.Sym, p.Qty, p.AvgPx));
        Assert.Equal(OrdStatus.Filled, c.Wait<OrderUpdate>(m => m.OrderId == r.OrderId && m.Status == OrdStatus.Filled).Status);
    }

    [Theory]
    [InlineData("")]
    [InlineData("change-me")]
    public async Task Blank_or_default_token_refuses_to_start(string token)
    {
        // An empty token or the default one must keep the strategy from running, so nothing
        // listens on the port.
        var s = new FlowBridgeStrategy { Port = Loopback.FreePort(), Token = token };
        s.Run();
        Assert.False(s.IsRunning);
        using var tcp = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => tcp.ConnectAsync(IPAddress.Loopback, s.Port));
    }

    [Fact]
    public async Task Orders_past_the_limits_are_refused_counting_working_orders()
    {
        NewSymbol("YMZ6", 45000);
        NewAccount("T4");
        await using var c = await Client.Start();
        // A buy limit for 2 at 44000 sits below the last price of 45000 and stays working.
        c.Conn.Send(new PlaceOrder(1, "T4", "YMZ6", 1, OrdType.Limit, 2, Price: 44000));
        Assert.True(c.Wait<CommandResult>(m => m.ReqId == 1).Ok);
        c.Conn.Send(new PlaceOrder(2, "T4", "YMZ6", 1, OrdType.Market, 1));
        // A market buy of 1 on top of the 2 working gives +3, past MaxPositionQty 2.
        Assert.Contains("would allow position +3", c.Wait<CommandResult>(m => m.ReqId == 2).Message);
        c.Conn.Send(new PlaceOrder(3, "T4", "YMZ6", -1, OrdType.Market, 3));
        // A sell of 3 is past MaxOrderQty 2.
        Assert.Contains("max order qty", c.Wait<CommandResult>(m => m.ReqId == 3).Message);
        // The limit never fills and both other orders are refused, so T4 has no position.
        Assert.DoesNotContain(Core.Instance.Positions, p => p.Account.Id == "T4");
    }
}
