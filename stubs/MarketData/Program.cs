// Stand-in for the outside market-data services (see DataServer.cs). Usage: MarketData <folder> [port]
namespace MarketData;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: MarketData <folder> [port]");
            Environment.Exit(2);
        }
        using var server = new DataServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 47021);
        server.Start();
        Console.WriteLine($"market data stand-in on {server.BaseUrl} (set FLOW_MARKETDATA_URL={server.BaseUrl})");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
    }
}
