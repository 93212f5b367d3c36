/*
 * Carries Msg values over one TCP connection as newline-terminated encoded lines. Send queues into
 * a bounded channel that one background writer drains in batches, and RunReaderAsync starts a loop
 * that decodes each incoming line and raises Received. Either loop ends the connection through
 * Close on failure or end of stream; Close runs once, cancels the shared token, closes the socket
 * and raises Closed. Handlers should be attached before RunReaderAsync is called.
 */
using System.Net.Sockets;
using System.Threading.Channels;

namespace Flow.Protocol;

/// <summary>Newline-delimited messages over a TCP stream (background reader → event, channel-buffered writer).</summary>
public sealed class LineConnection : IAsyncDisposable
{
    private readonly TcpClient _tcp;
    private readonly Stream _stream;
    private readonly Channel<Msg> _out;
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _writer;
    /// <summary>
    /// 0 while open and 1 once Close has run; swapped atomically so Close's work happens only once.
    /// </summary>
    private int _closed;

    /// <summary>Market-data lines dropped because the outgoing channel was full (i.e. the writer couldn't keep up).</summary>
    public long DroppedMarketData;

    public LineConnection(TcpClient tcp)
    {
        _tcp = tcp;
        _tcp.NoDelay = true;
        _stream = tcp.GetStream();
        // In Wait mode, TryWrite returns false when all 20,000 slots are full instead of
        // discarding anything, so Send decides what to drop.
        _out = Channel.CreateBounded<Msg>(new BoundedChannelOptions(20_000) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        _writer = Task.Run(WriteLoop);
    }

    public static async Task<LineConnection> ConnectAsync(string host, int port, CancellationToken ct)
    {
        var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        return new LineConnection(tcp);
    }

    public event Action<Msg>? Received;
    public event Action<string>? Closed;

    public bool IsOpen => Volatile.Read(ref _closed) == 0;

    /// <summary>Start the read loop. (Not in the ctor — firing events before handlers attach would be lost.)</summary>
    public Task RunReaderAsync() => Task.Run(ReadLoop);

    public void Send(Msg m)
    {
        if (!IsOpen)
        {
            return;
        }

        if (!_out.Writer.TryWrite(m))
        {
            // Channel full → the writer is slow. Trades, quotes and book snapshots are market data:
            // dropping one is harmless because the next supersedes it. Everything else is never dropped.
            if (m is TradeTick or QuoteTick or BookSnapshot)
            {
                Interlocked.Increment(ref DroppedMarketData);
            }
            else
            {
                // Waits for space in the background so Send never blocks; Close's cancellation
                // ends the pending write.
                _ = _out.Writer.WriteAsync(m, _cts.Token).AsTask();
            }
        }
    }

    private async Task WriteLoop()
    {
        var buf = new System.Text.StringBuilder(4096);
        try
        {
            var reader = _out.Reader;
            while (await reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                buf.Clear();
                // The limit is checked before each append, so one write and flush can cover many
                // lines and may exceed 64,000 characters by one message.
                while (buf.Length < 64_000 && reader.TryRead(out var m))
                {
                    buf.Append(Wire.Encode(m)).Append('\n');
                }

                var bytes = System.Text.Encoding.UTF8.GetBytes(buf.ToString());
                await _stream.WriteAsync(bytes, _cts.Token).ConfigureAwait(false);
                await _stream.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Close("write: " + e.Message);
        }
    }

    private async Task ReadLoop()
    {
        try
        {
            // leaveOpen keeps disposing this reader from closing the stream the writer uses.
            using var sr = new StreamReader(_stream, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);
            while (!_cts.IsCancellationRequested)
            {
                var line = await sr.ReadLineAsync(_cts.Token).ConfigureAwait(false);
                if (line == null)
                {
                    Close("peer closed");
                    return;
                }

                var m = Wire.Decode(line);
                if (m != null)
                {
                    Received?.Invoke(m);
                }
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Close("read: " + e.Message);
        }
    }

    public void Close(string reason)
    {
        // Only the first caller proceeds; the loops reacting to the cancellation return here.
        if (Interlocked.Exchange(ref _closed, 1) != 0)
        {
            return;
        }

        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        try
        {
            _tcp.Close();
        }
        catch
        {
        }

        Closed?.Invoke(reason);
    }

    public async ValueTask DisposeAsync()
    {
        this.Close("disposed");
        try
        {
            // Lets the write loop stop before the token source is disposed.
            await _writer.ConfigureAwait(false);
        }
        catch
        {
        }

        _cts.Dispose();
    }
}
