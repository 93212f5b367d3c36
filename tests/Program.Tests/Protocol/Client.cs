using System.Collections.Concurrent;
using Flow.Protocol;

namespace Program.Tests.Protocol;

/// <summary>Test helper, shared with the bridge tests: a protocol client on 127.0.0.1.</summary>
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
        // The bridges send account and position updates every half second, so the wait has one deadline.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (Inbox.TryTake(out var m, TimeSpan.FromTicks(Math.Max(0, (until - DateTime.UtcNow).Ticks))))
            if (m is T t && (match == null || match(t))) return t;
        throw new TimeoutException(typeof(T).Name);
    }

    public ValueTask DisposeAsync() => Conn.DisposeAsync();
}
