using System;
using System.Threading;

namespace Charting;

static partial class Program
{
    /// <summary>
    /// The background mode: the terminal's session and its MCP server without a window, until the
    /// process is stopped (Ctrl+C or a termination signal). The trial check applies as for the window.
    /// </summary>
    static void RunBackground()
    {
        if (TrialGuard.ExpiryDate != null && TrialGuard.CheckStatus() is string refusal)
        {
            Console.Error.WriteLine(refusal);
            return;
        }
        TradeManager manager = new();
        using ManualResetEventSlim stop = new();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        manager.LoadAsync().GetAwaiter().GetResult();
        manager.ReportSink = McpServer.TryStart(manager);
        stop.Wait();
        manager.ReportSink?.Dispose();
        manager.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
