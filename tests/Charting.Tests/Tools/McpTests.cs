/*
 * Checks the tool relay both ways: one test pushes two newline-separated JSON-RPC requests through
 * StdioRelay's loop, using in-memory streams, while an McpServer runs on a fresh TradeManager. The
 * other test opens a raw TCP connection to the running server. Port() reads the live port from the
 * JSON file whose path ToolHost.GetDataFolder returns, so the server can be built with 0 instead
 * of a fixed port.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Charting;
using Flow.Terminal;
using Xunit;
using K = App.Resources.StringTable;

namespace Charting.Tests.Tools;

public class McpTests
{
    static int Port() => JsonNode.Parse(File.ReadAllText(ToolHost.GetDataFolder()))!["port"]!.GetValue<int>();

    [Fact]
    public void RelayAnswersToolsListAndForwardsToolsCallToTheRunningServer()
    {
        TradeManager host = new(new AppSettings());
        using McpServer server = new(host, 0);
        string requests = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}\n"
            + "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"" + K.kx() + "\",\"arguments\":{}}}\n";
        MemoryStream output = new();

        // The loop reads until the input stream ends, so it returns once both request lines have
        // been handled and written back, one reply per line.
        StdioRelay.RunStdioLoop(new MemoryStream(Encoding.UTF8.GetBytes(requests)), output);

        JsonNode[] replies = Encoding.UTF8.GetString(output.ToArray()).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)!).ToArray();
        // The first reply answers tools/list and must list exactly 12 tools.
        Assert.Equal(12, replies[0]["result"]!["tools"]!.AsArray().Count);
        Assert.Equal(2, replies[1]["id"]!.GetValue<int>());
        Assert.False(replies[1]["result"]!["isError"]!.GetValue<bool>());
        // The tool result's text is itself a JSON document, so it is parsed a second time before
        // its field is read.
        JsonNode state = JsonNode.Parse(replies[1]["result"]!["content"]![0]!["text"]!.GetValue<string>())!;
        Assert.Equal(K.Dy(), state[K.lL()]!.GetValue<string>());
    }

    [Fact]
    public void WrongTokenIsRefusedWithoutAReply()
    {
        using McpServer server = new(new TradeManager(new AppSettings()), 0);
        using TcpClient client = new("127.0.0.1", Port());
        using StreamReader reader = new(client.GetStream());
        using StreamWriter writer = new(client.GetStream()) { AutoFlush = true, NewLine = "\n" };

        // The first line carries a token the server must not accept; the request after it must
        // then go unanswered, so ReadLine sees the connection close and returns null.
        writer.WriteLine("{\"token\":\"00\"}");
        writer.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + K.kx() + "\"}}");

        Assert.Null(reader.ReadLine());
    }
}
