// Plays the platform's part for the Quantower bridge on the stand-in (stubs/Quantower): one connection, one
// futures symbol and one account, a seeded random walk of trades, quotes and book as the market data (three days
// back-filled, then one trade every 250 ms), and FlowBridgeStrategy started with the given port and token.
// The terminal's remote mode connects to it on 127.0.0.1. Ctrl+C stops it.
//   dotnet run --project examples/QuantowerBridge -- --token <token> [--port 47011] [--symbol ESH7] [--price 6000] [--seed 1]
using Flow.Bridge;
using TradingPlatform.BusinessLayer;

var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
string Opt(string name, string fallback) => opt.TryGetValue(name, out var v) ? v : fallback;
var name = Opt("symbol", "ESH7");
double tick = 0.25, px = double.Parse(Opt("price", "6000"), System.Globalization.CultureInfo.InvariantCulture);
var rnd = new Random(int.Parse(Opt("seed", "1")));

var sim = new Connection("sim", "Simulator", "stand-in");
Core.Instance.Connections.Add(sim);
var sym = new Symbol(name, name[..^2], sim) { TickSize = tick, TickCost = 12.5, Description = name + " (seeded walk)", ExpirationDate = DateTime.UtcNow.Date.AddDays(90) };
Core.Instance.AddSymbol(sym);
Core.Instance.AddAccount(new Account("SIM-1", "Simulated", sim, 100_000));

// One step of the walk: a trade of one to five lots a tick up or down, the inside quote and ten levels a side.
void Step(DateTime utc)
{
    int dir = rnd.Next(2) == 0 ? -1 : 1;
    px = Math.Max(tick, px + dir * tick);
    double bid = dir > 0 ? px - tick : px, ask = bid + tick;
    sym.PushLast(px, rnd.Next(1, 6), dir > 0 ? AggressorFlag.Buy : AggressorFlag.Sell, utc);
    sym.PushQuote(bid, rnd.Next(5, 60), ask, rnd.Next(5, 60), utc);
    sym.PushBook(Enumerable.Range(0, 10).Select(k => new Level2Item(bid - k * tick, rnd.Next(5, 60))).ToArray(),
                 Enumerable.Range(0, 10).Select(k => new Level2Item(ask + k * tick, rnd.Next(5, 60))).ToArray());
}

var start = DateTime.UtcNow;
for (var t = start.AddDays(-3); t < start; t = t.AddSeconds(5)) Step(t);

var strategy = new FlowBridgeStrategy { Port = int.Parse(Opt("port", "47011")), Token = Opt("token", "") };
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
strategy.Run();
while (strategy.IsRunning && !stop.IsCancellationRequested)
{
    Step(DateTime.UtcNow);
    try { await Task.Delay(250, stop.Token); } catch (OperationCanceledException) { }
}
strategy.Stop();
