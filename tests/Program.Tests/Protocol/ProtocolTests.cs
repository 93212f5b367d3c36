/*
 * Tests BridgeHost against TestBackend, a fixed backend that has one account A1, resolves only
 * ESZ6 and accepts every command. The checks cover the handshake order (a Welcome carrying the
 * risk limits, then the account snapshot), subscribing and ordering, the refusal and dropping of a
 * client with a wrong token or protocol, the rules in RiskGuard.Check, and a LineConnection round
 * trip of an OrderUpdate over a real loopback socket.
 */
using System.Net;
using System.Net.Sockets;
using Flow.Protocol;
using Xunit;

namespace Program.Tests.Protocol;

/// <summary>Test helper: the smallest backend that a BridgeHost can serve.</summary>
sealed class TestBackend : IBridgeBackend
{
    public Welcome BuildWelcome() => new(1, "test", new[] { new AccountRef("A1", "Acct", "sim") }, 0, 0);
    /// <summary>
    /// The only snapshot message is this 50,000 balance, which the first test expects right after
    /// Welcome.
    /// </summary>
    public void SendSnapshot(Action<Msg> send) => send(new AccountUpdate("A1", "Acct", 50_000, "USD", 0, 0));
    /// <summary>
    /// Any query other than ESZ6 returns null.
    /// </summary>
    public SymbolInfo Subscribe(string query, int depthLevels, int historyMinutes, int barDays, int dailyBars, int levelHours, string connection = null, int htfDays = 0)
        => query == "ESZ6" ? new SymbolInfo("ESZ6", "ES", "E-mini", 0.25, 12.5, "sim") : null;
    public void Unsubscribe(string sym) { }
    /// <summary>
    /// All zeros, so risk checks always see a flat account with no working orders.
    /// </summary>
    public (double Pos, double BuyWork, double SellWork) Exposure(string account, string sym) => (0, 0, 0);
    /// <summary>
    /// Every command succeeds, and Place echoes the request id with order id O1.
    /// </summary>
    public CommandResult Place(PlaceOrder p) => new(p.ReqId, true, "ok", "O1");
    public CommandResult Modify(ModifyOrder m) => new(m.ReqId, true, "ok");
    public CommandResult Cancel(CancelOrder c) => new(c.ReqId, true, "ok");
    public CommandResult CancelAll(CancelAll c) => new(c.ReqId, true, "ok");
    public CommandResult Flatten(Flatten f) => new(f.ReqId, true, "ok");
}

public class ProtocolTests
{
    static async Task<BridgeHost> StartHost()
    {
        // The last argument is a callback that ignores what it is given.
        var host = new BridgeHost(new TestBackend(), Loopback.FreePort(), "secret", _ => { });
        // The limits are set before Start, and Welcome reports them to the client.
        host.Risk.MaxOrderQty = 2; host.Risk.MaxPositionQty = 3;
        host.Start();
        await Task.Yield();
        return host;
    }

    [Fact]
    public async Task Hello_with_the_token_gets_welcome_then_snapshot_and_serves_commands()
    {
        var host = await StartHost();
        await using var _h = host;
        await using var c = await Client.Open(host.Port);
        c.Conn.Send(new Hello("secret", "test"));
        var w = c.Next<Welcome>();
        Assert.Equal(2, w.MaxOrderQty);
        Assert.Equal(3, w.MaxPositionQty);
        Assert.Equal(50_000, c.Next<AccountUpdate>().Balance);
        c.Conn.Send(new Subscribe("ESZ6"));
        Assert.Equal(0.25, c.Next<SymbolInfo>().TickSize);
        c.Conn.Send(new PlaceOrder(7, "A1", "ESZ6", 1, OrdType.Market, 1));
        var r = c.Next<CommandResult>();
        // The result carries the ReqId that was sent (7), so a client can match results to
        // requests.
        Assert.True(r.Ok); Assert.Equal(7, r.ReqId);
    }

    [Theory]
    [InlineData("wrong", 1)]
    [InlineData("secret", 2)]
    public async Task Wrong_token_or_protocol_is_refused(string token, int protocol)
    {
        var host = await StartHost();
        await using var _h = host;
        await using var c = await Client.Open(host.Port);
        c.Conn.Send(new Hello(token, "test", protocol));
        // Waits up to 5 seconds for the host to close the connection. WhenAny returns whichever
        // task finishes first.
        var done = await Task.WhenAny(c.Closed.Task, Task.Delay(5000));
        Assert.Same(c.Closed.Task, done);
        Assert.Empty(c.Inbox.Where(m => m is Welcome));
        // A refused client is not counted as connected.
        Assert.Equal(0, host.ClientCount);
    }

    [Fact]
    public void RiskGuard_refuses_past_the_limits_and_lets_reducing_orders_through()
    {
        var g = new RiskGuard { MaxOrderQty = 2, MaxPositionQty = 2 };
        // Check returns null to accept an order and a reason text to refuse it. Here the quantity
        // 3 is over MaxOrderQty 2.
        Assert.Contains("max order qty", g.Check(new PlaceOrder(1, "A", "ES", 1, OrdType.Market, 3), 0, 0, 0));
        // Buying 1 more with 1 held and 1 more working could reach 3, which is over MaxPositionQty
        // 2.
        Assert.Contains("would allow position", g.Check(new PlaceOrder(1, "A", "ES", 1, OrdType.Market, 1), 1, 1, 0));
        // A sell of 2 is accepted even though the first number, 3, is already over the limit,
        // because the order reduces rather than grows the position.
        Assert.Null(g.Check(new PlaceOrder(1, "A", "ES", -1, OrdType.Market, 2), 3, 0, 1));
        Assert.Contains("trigger", g.Check(new PlaceOrder(1, "A", "ES", 1, OrdType.Stop, 1), 0, 0, 0));
        Assert.Contains("limit price", g.Check(new PlaceOrder(1, "A", "ES", 1, OrdType.Limit, 1), 0, 0, 0));
        // A NaN quantity fails the whole-number check.
        Assert.Contains("whole", g.Check(new PlaceOrder(1, "A", "ES", 1, OrdType.Market, double.NaN), 0, 0, 0));
    }

    [Fact]
    public async Task Line_round_trip_keeps_NaN_and_enum_fields()
    {
        // Port 0 lets the operating system choose a free port, which is read back from
        // LocalEndpoint.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        // Accept is started before connecting so the incoming connection has something to take it.
        var accept = l.AcceptTcpClientAsync();
        await using var a = await LineConnection.ConnectAsync("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port, CancellationToken.None);
        await using var b = new LineConnection(await accept);
        var got = new TaskCompletionSource<Msg>();
        // The handler is attached before the reader starts so the first message is not missed.
        // TrySetResult ignores any later message.
        b.Received += m => got.TrySetResult(m);
        _ = b.RunReaderAsync();
        a.Send(new OrderUpdate("O1", "A1", "ESZ6", -1, OrdType.StopLimit, OrdStatus.PartiallyFilled, 2, 1, 5000.25, 5001, double.NaN, 42));
        var o = Assert.IsType<OrderUpdate>(await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(OrdType.StopLimit, o.Type);
        Assert.Equal(OrdStatus.PartiallyFilled, o.Status);
        Assert.True(double.IsNaN(o.AvgFill));
        // A partially filled order still counts as live.
        Assert.True(o.IsLive);
        l.Stop();
    }
}
