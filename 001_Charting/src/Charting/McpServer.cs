using App.Resources;

namespace Charting;

/// <summary>
/// Localhost-only MCP (Model Context Protocol) server. Exposes the host's
/// tool surface to external MCP clients — Claude Desktop, Claude Code, Cursor, etc.
///
/// Wire protocol: JSON-RPC 2.0 over TCP on 127.0.0.1 at the configured MCP port.
/// One JSON request per line, one response per line. Mirrors what Claude
/// Desktop's local MCP transport does (stdio); the stdio relay translates.
///
/// Discovery: writes a small JSON file with the port + a random token + our
/// process id. The relay reads it when connecting and sends the token as its
/// first line.
/// </summary>
public sealed class McpServer : IDisposable
{
    private readonly TradeManager _host;
    private readonly System.Net.Sockets.TcpListener _listener;
    private readonly string _token = Convert.ToHexString(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
    private readonly CancellationTokenSource _cts = new();

    public McpServer(TradeManager host, int port)
    {
        _host = host;
        _listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
        _listener.Start();

        // GetDataFolder returns the discovery file path itself, so its parent directory is created
        // first.
        Directory.CreateDirectory(Path.GetDirectoryName(ToolHost.GetDataFolder())!);
        // The bound port is read back from the listener, so a configured port of 0 still publishes
        // the port actually chosen.
        File.WriteAllText(ToolHost.GetDataFolder(), new System.Text.Json.Nodes.JsonObject
        {
            ["port"] = ((System.Net.IPEndPoint)_listener.LocalEndpoint).Port,
            ["token"] = _token,
            ["pid"] = Environment.ProcessId,
        }.ToJsonString());

        _ = Task.Run(AcceptLoopAsync);
    }

    /// <summary>
    /// Create an MCP server if host settings enable it; returns null when off
    /// or on bind failure (e.g. port already used by another Axon instance).
    /// </summary>
    public static McpServer? TryStart(TradeManager host)
    {
        if (!host.GetSettings().McpEnabled) return null;
        try { return new McpServer(host, host.GetSettings().McpPort); }
        catch (Exception ex)
        {
            host.GetState().Log("error", $"failed to bind 127.0.0.1:{host.GetSettings().McpPort}: {ex.Message}{StringTable.BindFailureSuffix()}");
            return null;
        }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            System.Net.Sockets.TcpClient client;
            // Cancelling _cts or stopping the listener makes the accept throw, which ends the
            // loop; any accept failure also ends it for good.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch { break; }
            // Each client is served on its own task so a slow or idle connection never blocks
            // further accepts.
            _ = Task.Run(() => ServeClientAsync(client));
        }
    }

    private async Task ServeClientAsync(System.Net.Sockets.TcpClient client)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream, new System.Text.UTF8Encoding(false));
            await using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false))
            {
                AutoFlush = true,
                NewLine = "\n",
            };

            // First line must be {"token": "..."} — the relay proves
            // knowledge of the per-session token. Reject silently otherwise.
            var first = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false);
            if (first is null) return;
            // A first line that isn't JSON, lacks "token" or holds a non-string throws, and the
            // catch below drops the connection like a wrong token.
            var hello = System.Text.Json.Nodes.JsonNode.Parse(first)?["token"]?.GetValue<string>();
            // Any mismatch closes the connection with no reply, so an unauthenticated peer learns
            // nothing about the protocol.
            if (hello != _token) return;

            string? line;
            while ((line = await reader.ReadLineAsync(_cts.Token).ConfigureAwait(false)) is not null)
            {
                // Blank lines get no reply, keeping responses one-to-one with real requests.
                if (line.Length == 0) continue;
                await writer.WriteLineAsync(Reply(line)).ConfigureAwait(false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Wrap a tools/call result in an id-echoing JSON-RPC envelope.
    /// </summary>
    private string Reply(string body)
    {
        System.Text.Json.Nodes.JsonNode? id = null;
        try
        {
            var req = System.Text.Json.Nodes.JsonNode.Parse(body)!.AsObject();
            // The id is cloned because a JsonNode can have only one parent; attaching the original
            // to the reply object would throw.
            id = req["id"]?.DeepClone();
            // Every line is treated as a tools/call whatever its method; a missing params or
            // arguments becomes an empty object and a missing name becomes an empty string.
            var p = (req["params"] as System.Text.Json.Nodes.JsonObject) ?? new();
            var name = p["name"]?.GetValue<string>() ?? "";
            var args = (p["arguments"] as System.Text.Json.Nodes.JsonObject) ?? new();
            System.Text.Json.Nodes.JsonObject result;
            // Tool failures become an isError result inside a normal response, so the client gets
            // a readable message instead of a protocol error.
            try { result = StdioRelay.CreateToolResult(ToolHost.DispatchTool(_host, name, args).ToJsonString(ToolHost.JsonOptions), false); }
            catch (ToolHost.ToolException rex) { result = StdioRelay.CreateToolResult(rex.Message, true); }
            catch (Exception exx) { result = StdioRelay.CreateToolResult(name + ": " + exx.Message, true); }
            return new System.Text.Json.Nodes.JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = result,
            }.ToJsonString(ToolHost.JsonOptions);
        }
        catch (Exception ex)
        {
            // Only a malformed request gets here; id is still null unless parsing got as far as
            // reading it.
            return new System.Text.Json.Nodes.JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new System.Text.Json.Nodes.JsonObject { ["code"] = -32700, ["message"] = ex.Message },
            }.ToJsonString(ToolHost.JsonOptions);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        // Best-effort discovery-file cleanup. Only delete if it still points at us.
        try
        {
            if (File.Exists(ToolHost.GetDataFolder()))
            {
                // Another instance may have overwritten the file since we wrote it; comparing pids
                // keeps us from deleting its discovery data.
                var pid = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(ToolHost.GetDataFolder()))?["pid"]?.GetValue<int>();
                if (pid == Environment.ProcessId) File.Delete(ToolHost.GetDataFolder());
            }
        }
        catch { }
    }
}
