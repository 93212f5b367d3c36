using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using ATAS.DataFeedsCore;
using ATAS.Indicators;
using Flow.Protocol;

namespace LorbeRio.Tests;

/// <summary>Test helper: one NQZ6 one-minute chart on the platform stand-in, with 30 minutes of prints from 21000 up.</summary>
sealed class Platform
{
    public readonly TradingManager Trading;
    public readonly Chart Chart;
    public readonly DateTime Start = new DateTime(DateTime.UtcNow.Ticks - DateTime.UtcNow.Ticks % TimeSpan.TicksPerMinute, DateTimeKind.Utc).AddMinutes(-30);

    public Platform(int step = 1)
    {
        var sec = new Security { Code = "NQZ6", Instrument = "NQ", Exchange = "CME", TickSize = 0.25m, TickCost = 5m };
        Trading = new TradingManager(sec, new Portfolio { AccountID = "SIM1", Balance = 50_000, Currency = "USD" });
        Chart = new Chart(new InstrumentInfo { Instrument = "NQZ6", Exchange = "CME", TickSize = 0.25m }, TimeSpan.FromMinutes(1), Trading);
        for (int i = 0; i < 30; i++)
            Chart.NewTrade(Start.AddMinutes(i), 21000 + i * step, 1, TradeDirection.Buy);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }
}

/// <summary>Test helper: a protocol client on 127.0.0.1.</summary>
sealed class Client : IAsyncDisposable
{
    public readonly BlockingCollection<Msg> Inbox = new();
    public readonly TaskCompletionSource<string> Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public LineConnection Conn;

    public static async Task<Client> Open(int port)
    {
        var c = new Client { Conn = await LineConnection.ConnectAsync("127.0.0.1", port, CancellationToken.None) };
        c.Conn.Received += m => c.Inbox.Add(m);
        c.Conn.Closed += r => c.Closed.TrySetResult(r);
        _ = c.Conn.RunReaderAsync();
        return c;
    }

    public T Next<T>(Func<T, bool> match = null) where T : Msg
    {
        while (Inbox.TryTake(out var m, TimeSpan.FromSeconds(5)))
            if (m is T t && (match == null || match(t))) return t;
        throw new TimeoutException(typeof(T).Name);
    }

    public ValueTask DisposeAsync() => Conn.DisposeAsync();
}
