// Stand-in for the outside GEX levels service (see LevelsServer.cs). Usage: GexLevelsServer <data.json> [port]
namespace GexLevelsServer;

public static class Program
{
    public static void Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: GexLevelsServer <data.json> [port]");
            Environment.Exit(2);
        }
        using var server = new LevelsServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 47020);
        server.Start();
        Console.WriteLine($"GEX levels stand-in on {server.BaseUrl} (set GEX_LEVELS_URL={server.BaseUrl})");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        done.Wait();
    }
}
