using App.Resources;

namespace Charting;

/// <summary>
/// Translates stdio JSON-RPC (Claude Desktop / Claude Code shape) into
/// the same JSON-RPC schema our McpServer expects over TCP.
///
/// Reads the discovery file written by a running instance, then opens TCP
/// and relays — Claude doesn't have to know about ports.
/// </summary>
public static class StdioRelay
{
    private static System.Net.Sockets.TcpClient? _tcp;
    private static StreamReader? _tcpRead;
    private static StreamWriter? _tcpWrite;

    public static System.Text.Json.Nodes.JsonObject CreateToolResult(string message, bool isError) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["content"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject
            {
                ["type"] = "text",
                ["text"] = message,
            }),
            ["isError"] = isError,
        };

    public static void RunStdioLoop() => RunStdioLoop(Console.OpenStandardInput(), Console.OpenStandardOutput());

    public static void RunStdioLoop(Stream input, Stream output)
    {
        var utf8 = new System.Text.UTF8Encoding(false);
        // UTF8Encoding(false) writes no byte-order mark, which would otherwise corrupt the first
        // JSON line.
        using var stdin = new StreamReader(input, utf8);
        using var stdout = new StreamWriter(output, utf8) { AutoFlush = true, NewLine = "\n" };

        string? line;
        while ((line = stdin.ReadLine()) is not null)
        {
            if (line.Trim().Length == 0) continue;
            System.Text.Json.Nodes.JsonObject req;
            try { req = System.Text.Json.Nodes.JsonNode.Parse(line)!.AsObject(); }
            catch { stdout.WriteLine(RpcError(null, -32700, "parse error")); continue; }
            var id = req["id"]?.DeepClone();
            var method = req["method"]?.GetValue<string>() ?? "";
            // Notifications carry no id and must get no reply, so they are dropped here before any
            // method is handled.
            if (id is null) continue;       // request without id is invalid (we don't accept notifications)
            switch (method)
            {
                case "initialize":
                    stdout.WriteLine(Ok(id, new System.Text.Json.Nodes.JsonObject
                    {
                        ["protocolVersion"] = req["params"]?["protocolVersion"]?.GetValue<string>() ?? StringTable.DefaultProtocolVersion(),
                        ["capabilities"] = new System.Text.Json.Nodes.JsonObject { ["tools"] = new System.Text.Json.Nodes.JsonObject() },
                        ["serverInfo"] = new System.Text.Json.Nodes.JsonObject { ["name"] = StringTable.ServerName(), ["version"] = StringTable.ServerVersion(), [StringTable.ServerInfoExtraKey()] = StringTable.ServerInfoExtraValue() },
                        [StringTable.InitializeExtraKey()] = StringTable.InitializeExtraValue(),
                    }));
                    break;
                case var _ when method == StringTable.EmptyResultMethod():
                    stdout.WriteLine(Ok(id, new System.Text.Json.Nodes.JsonObject()));
                    break;
                case "tools/list":
                    stdout.WriteLine(Ok(id, new System.Text.Json.Nodes.JsonObject { ["tools"] = ToolHost.BuildToolList() }));
                    break;
                case "tools/call":
                    {
                        // The raw line is forwarded untouched, so the server sees the client's own
                        // id and the reply can be passed straight back.
                        var res = Call(line, id);
                        stdout.WriteLine(res);
                        break;
                    }
                case var _ when method == StringTable.FirstEmptyListMethod():
                    stdout.WriteLine(Ok(id, new System.Text.Json.Nodes.JsonObject { [StringTable.FirstEmptyListKey()] = new System.Text.Json.Nodes.JsonArray() }));
                    break;
                case var _ when method == StringTable.SecondEmptyListMethod():
                    stdout.WriteLine(Ok(id, new System.Text.Json.Nodes.JsonObject { [StringTable.SecondEmptyListKey()] = new System.Text.Json.Nodes.JsonArray() }));
                    break;
                default:
                    stdout.WriteLine(RpcError(id, -32601, "unknown method: " + method));
                    break;
            }
        }
        // Reaching end of stdin means the client has closed, so the TCP link is released before
        // exiting.
        _tcp?.Dispose();
    }

    // ---- TCP client to the running Axon instance ----

    /// <summary>
    /// Forward one raw tools/call request line to the running Axon. Reconnects
    /// on demand (so the user can quit & relaunch Axon without restarting Claude)
    /// and returns a graceful error result on connection failure rather than
    /// throwing into the client.
    /// </summary>
    private static string Call(string request, System.Text.Json.Nodes.JsonNode id)
    {
        // Two attempts: the first may fail on a connection left stale by a restarted server, and
        // the second runs after a fresh Connect.
        bool sent = false;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // Connected only reflects the last I/O, so a dead socket is often caught only when
                // the write or read below throws.
                if (_tcp is null || !_tcp.Connected
                    || (_tcp.Client.Poll(0, System.Net.Sockets.SelectMode.SelectRead) && _tcp.Client.Available == 0)) Connect();
                _tcpWrite!.WriteLine(request);
                sent = true;
                var resp = _tcpRead!.ReadLine();
                // A null response means the server closed the stream, usually after rejecting the
                // token, so the connection is reset; a request already written is not sent again.
                if (resp is not null) return resp;
            }
            catch (FileNotFoundException) { break; }                // no Axon running — no point retrying
            catch (System.Exception) { /* fall through to reconnect */ }
            // Reached on every failed attempt so the next one starts from a clean Connect.
            ResetConn();
            if (sent)
                return Ok(id, CreateToolResult("Axon did not reply to the tool call; it was not sent again.", true));
        }
        return Ok(id, CreateToolResult("Axon is not running. Start Axon (GitHub Release) and try again.", true));
    }

    private static void Connect()
    {
        // Read discovery; a missing file means no server is running.
        ResetConn();
        if (!File.Exists(ToolHost.GetDataFolder()))
            throw new FileNotFoundException();
        var disc = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ToolHost.GetDataFolder()))!;

        // NoDelay sends each short request line at once; the 30-second ReceiveTimeout makes a hung
        // tool call throw instead of blocking the relay forever.
        var tcp = new System.Net.Sockets.TcpClient { NoDelay = true, ReceiveTimeout = 30_000 };
        tcp.Connect(System.Net.IPAddress.Loopback, disc["port"]!.GetValue<int>());
        var stream = tcp.GetStream();
        _tcpRead = new StreamReader(stream, new System.Text.UTF8Encoding(false));
        _tcpWrite = new StreamWriter(stream, new System.Text.UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        // Send the hello handshake immediately — server validates the token before accepting.
        _tcpWrite.WriteLine(new System.Text.Json.Nodes.JsonObject { ["token"] = disc["token"]!.GetValue<string>() }.ToJsonString(ToolHost.JsonOptions));
        // _tcp is set only after the handshake is written, so a failure during setup leaves the
        // connection null and the next call reconnects.
        _tcp = tcp;
    }

    private static void ResetConn()
    {
        try { _tcp?.Dispose(); } catch { }
        _tcp = null;
        _tcpRead = null;
        _tcpWrite = null;
    }

    // ---- JSON envelope helpers ----

    private static string Ok(System.Text.Json.Nodes.JsonNode id, System.Text.Json.Nodes.JsonObject result) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["result"] = result,
        }.ToJsonString(ToolHost.JsonOptions);

    private static string RpcError(System.Text.Json.Nodes.JsonNode? id, int code, string msg) =>
        new System.Text.Json.Nodes.JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id,
            ["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = code, ["message"] = msg },
        }.ToJsonString(ToolHost.JsonOptions);
}
