/*
 * Carries messages over one TCP socket as UTF-8 text, one encoded message per line. Outgoing
 * messages go through a bounded queue that a background writer drains in batches, so callers never
 * wait on the socket. A separate reader, started with RunReaderAsync, decodes each line and raises
 * Received. Any read or write error, end of stream or disposal goes through Close, which cancels
 * both loops, closes the socket and raises Closed once.
 */
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

namespace Flow.Protocol;

/// <summary>
/// Newline-framed, bidirectional message session over TCP, independent and symmetric:
/// both peers may send at any time.
/// Threading contract: Received/Closed fire on a reader thread — receivers
/// must marshal themselves; Send is thread-safe and non-blocking.
/// </summary>
public sealed class LineConnection : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly System.IO.Stream _stream;
    /// <summary>
    /// With Wait mode, TryWrite returns false once 20000 messages are queued, and Send relies on
    /// that to decide what to drop.
    /// </summary>
    private readonly Channel<Msg> _out = Channel.CreateBounded<Msg>(
        new BoundedChannelOptions(20000) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _writer;
    private int _closed;

    public bool IsOpen => Volatile.Read(ref _closed) == 0;
    public event Action<Msg>? Received;
    public event Action<string>? Closed;
    /// <summary>
    /// Counts market-data messages discarded because the queue was full, incremented atomically.
    /// </summary>
    public long DroppedMarketData;

    public LineConnection(TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
        // Only the writer starts here; handlers should be attached before RunReaderAsync so no
        // early line is missed.
        _writer = Task.Run(WriteLoop);
    }

    public static async Task<LineConnection> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        return new LineConnection(tcp);
    }

    public Task RunReaderAsync() => Task.Run(ReadLoop);

    public void Send(Msg m)
    {
        if (!IsOpen) return;
        // On a full queue, trades, quotes and book snapshots are dropped; any other message is
        // handed to WriteAsync without awaiting it, which waits for room or ends when the
        // connection is cancelled.
        if (!_out.Writer.TryWrite(m))
        {
            if (m is TradeTick or QuoteTick or BookSnapshot) // market data is dropped rather than blocking the caller
            {
                Interlocked.Increment(ref DroppedMarketData);
                return;
            }
            _ = _out.Writer.WriteAsync(m, _cts.Token).AsTask();
        }
    }

    private async Task WriteLoop()
    {
        var buf = new StringBuilder(4096);
        try
        {
            while (await _out.Reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                buf.Clear();
                // The size check runs before each append, so a batch can pass 64,000 characters by
                // one message; for example, 63,990 characters plus a 500-character snapshot gives
                // 64,490, and then the batch is written and flushed.
                while (buf.Length < 64_000 && _out.Reader.TryRead(out var m))
                    buf.Append(Wire.Encode(m)).Append('\n');
                var bytes = Encoding.UTF8.GetBytes(buf.ToString());
                await _stream.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
                await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Close("write: " + e.Message); }
    }

    private async Task ReadLoop()
    {
        try
        {
            using var sr = new StreamReader(_stream, Encoding.UTF8, false, 65536, leaveOpen: true);
            while (!_cts.IsCancellationRequested)
            {
                var line = await sr.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                // A null line means the peer ended the stream.
                if (line is null) { Close("peer closed"); return; }
                // Lines that decode to null are skipped without closing the connection.
                var m = Wire.Decode(line);
                if (m is not null) Received?.Invoke(m);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Close("read: " + e.Message); }
    }

    public void Close(string reason)
    {
        // Only the first caller gets past the exchange, so teardown runs and Closed fires exactly
        // once, even when both loops fail together.
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        try { _cts.Cancel(); } catch { }
        try { _tcp.Close(); } catch { }
        Closed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        Close("disposed");
        // Waiting for the writer means it has stopped using the token source before that source is
        // disposed.
        try { await _writer.ConfigureAwait(false); } catch { }
        _cts.Dispose();
    }
}
