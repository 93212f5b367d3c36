/*
 * Runs compiled indicator and strategy scripts over bar data, both for the chart and from a
 * console. ToBars turns chart bars and their tape into script input; ReadTicks and BuildBars do
 * the same for a data file's ticks. Run then calls the script's Calculate and, for a strategy,
 * Replay, which walks the bars and feeds the broker prices in time order. Script failures are
 * caught and reported in the output's Error rather than thrown. The compile references are
 * gathered once and kept in a static field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using App.Resources;
using Flow.Terminal;
using Microsoft.CodeAnalysis;
using Selvolor.Indicators;

namespace Charting;

public sealed partial class IndicatorCache
{
    /// <summary>
    /// Metadata references of a script compile: the runtime's System assemblies and this program's
    /// own, which holds the Selvolor.Indicators API. Built once.
    /// </summary>
    private static List<MetadataReference> GetCompileReferences()
    {
        // The list is built on the first call and reused after that.
        if (_refs != null) return _refs;
        // TRUSTED_PLATFORM_ASSEMBLIES lists the runtime's assembly paths joined by the path
        // separator. When it is absent the list is empty, and only the program's own assembly is
        // referenced.
        IEnumerable<string> runtime = ((AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") as string) ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => Path.GetFileName(p).StartsWith("System.", StringComparison.Ordinal) || Path.GetFileName(p) is "netstandard.dll" or "mscorlib.dll");
        // Only files that exist are referenced, and a path listed twice is referenced once.
        return _refs = runtime.Append(typeof(Indicator).Assembly.Location).Where(File.Exists).Distinct()
            .Select(p => (MetadataReference)MetadataReference.CreateFromFile(p)).ToList();
    }

    /// <summary>Runs every enabled indicator over the bars, one output each, for the chart to draw.</summary>
    public List<IndicatorOutput> RunEnabled(Bars bars)
    {
        List<IndicatorOutput> outputs = new();
        // Strategies are left out here; only enabled indicators run.
        foreach (StrategyInfo info in GetIndicators().Where(i => IsIndicatorEnabled(i.GetName()) && !i.IsStrategy()))
        {
            Indicator instance = CreateInstance(info, out string error);
            // A script that cannot be created still gives an output with its short name and the
            // creation error, so every enabled indicator has an entry.
            outputs.Add(instance == null ? new IndicatorOutput { Name = info.GetShortName(), Error = error } : Run(instance, bars, null));
        }
        return outputs;
    }

    /// <summary>The chart's bars as script input; buy/sell volume and delta from the trades of the tape that fall in each bar.</summary>
    public static Bars ToBars(List<Bar> bars, List<Flow.Protocol.TradeTick> ticks, Flow.Protocol.SymbolInfo info, long barMs)
    {
        Dictionary<long, int> index = new();
        // Bars are indexed by start time so that each trade can find its bar directly.
        for (int i = 0; i < bars.Count; i++) index[bars[i].Ts] = i;
        double[] buy = new double[bars.Count], sell = new double[bars.Count];
        bool[] has = new bool[bars.Count];
        // Each trade's time is floored to its bar start: 125000 with 60000 ms bars gives 120000.
        // The double remainder keeps negative times correct, so -5000 gives -60000. Trades whose
        // bar is not in the list are dropped.
        foreach (Flow.Protocol.TradeTick t in ticks)
            if (index.TryGetValue(t.Ts - ((t.Ts % barMs) + barMs) % barMs, out int i))
            {
                has[i] = true;
                // A positive side counts as buy and a negative one as sell; a zero side marks the
                // bar as having trades without adding volume to either.
                if (t.Side > 0) buy[i] += t.Qty; else if (t.Side < 0) sell[i] += t.Qty;
            }
        return new Bars
        {
            Count = bars.Count,
            Time = bars.Select(b => b.Ts).ToArray(),
            Open = bars.Select(b => b.Open).ToArray(),
            High = bars.Select(b => b.High).ToArray(),
            Low = bars.Select(b => b.Low).ToArray(),
            Close = bars.Select(b => b.Close).ToArray(),
            Volume = bars.Select(b => b.Volume).ToArray(),
            BuyVolume = buy,
            SellVolume = sell,
            Delta = buy.Zip(sell, (b, s) => b - s).ToArray(),
            HasDelta = has,
            Symbol = info.Sym,
            TickSize = info.TickSize,
            TickValue = info.TickValue,
            TimeframeSec = (int)(barMs / 1000),
        };
    }

    /// <summary>Calculate, then for a strategy the bar-by-bar replay; an exception becomes the output's Error.</summary>
    internal static IndicatorOutput Run(Indicator instance, Bars bars, IReadOnlyList<Tick> ticks)
    {
        // The instance's own output object is filled and returned.
        IndicatorOutput output = instance.Out;
        try
        {
            // When an exception carries an inner exception, the inner message is the one reported.
            instance.Calculate(bars);
            if (instance is Strategy strategy) Replay(strategy, bars, ticks);
        }
        catch (Exception ex) { output.Error = ex.InnerException?.Message ?? ex.Message; }
        // Runs whether or not the script threw.
        CopyOutput(instance, output);
        return output;
    }

    /// <summary>Feeds the strategy each bar's ticks (or, without ticks, the bar's close) and then OnBar.</summary>
    private static void Replay(Strategy strategy, Bars bars, IReadOnlyList<Tick> ticks)
    {
        // The broker gets the bars' tick size and value before it sees any price.
        strategy.Broker.TickSize = bars.TickSize;
        strategy.Broker.TickValue = bars.TickValue;
        // k is shared across bars, so the ticks must be in time order. Each bar consumes the ticks
        // before the next bar's start time, and the last bar takes all that remain.
        for (int i = 0, k = 0; i < bars.Count; i++)
        {
            strategy.Broker.SetBar(i);
            strategy.StartLiveBar(bars.Open[i]);
            long end = i + 1 < bars.Count ? bars.Time[i + 1] : long.MaxValue;
            if (ticks == null)
            {
                // Without ticks, the live bar moves from open to high, low and close in that
                // order. The broker sees one price: the close, at the bar's start time.
                strategy.UpdateLiveBar(bars.High[i]);
                strategy.UpdateLiveBar(bars.Low[i]);
                strategy.UpdateLiveBar(bars.Close[i]);
                strategy.Broker.OnPrice(bars.Time[i], bars.Close[i]);
            }
            else
                for (; k < ticks.Count && ticks[k].Time < end; k++)
                {
                    strategy.UpdateLiveBar(ticks[k].Price);
                    strategy.Broker.OnPrice(ticks[k].Time, ticks[k].Price);
                    strategy.OnTick(ticks[k]);
                }
            // OnBar runs only after all of the bar's prices have been fed.
            strategy.OnBar(i);
        }
    }

    /// <summary>
    /// Compiles one script, runs it over the ticks of a data file (lines "time ms,price,size[,side]";
    /// other lines are skipped) cut into bars of barMs, and writes each plot's last value.
    /// </summary>
    public static void RunConsole(TextWriter output, string script, string data, long barMs)
    {
        using IndicatorCache cache = new(AppSettings.Load());
        StrategyInfo info = cache.LoadIndicator(Path.GetFullPath(script), false);
        Indicator instance = cache.CreateInstance(info, out string error);
        if (instance == null)
        {
            // When creation fails, the script's tags are written, or the creation error when there
            // are no tags.
            foreach (string line in info.GetTags().DefaultIfEmpty(error)) output.WriteLine(line);
            return;
        }
        List<Tick> ticks = ReadTicks(data);
        // The data file's name without its extension serves as the symbol.
        IndicatorOutput result = Run(instance, BuildBars(ticks, barMs, Path.GetFileNameWithoutExtension(data)), ticks);
        output.WriteLine(result.Name);
        if (result.Error != null) output.WriteLine(result.Error);
        // Each plot prints its last value that is not NaN, or NaN when all its values are NaN.
        foreach (PlotSeries plot in result.Plots)
            output.WriteLine(plot.Title + "\t" + IndicatorOutput.Fmt(plot.Values.LastOrDefault(v => !double.IsNaN(v), double.NaN)));
        // A strategy adds a line with its trade count and closed profit.
        if (instance is Strategy strategy)
            output.WriteLine(strategy.Broker.Trades().Count + "\t" + IndicatorOutput.Fmt(strategy.Broker.ClosedProfit()));
    }

    /// <summary>
    /// Compiles one script (or, with no path, every script in the storage folder) and writes its
    /// name and inputs, or its compile errors.
    /// </summary>
    public static void RunConsole(TextWriter output, string script)
    {
        using IndicatorCache cache = new(AppSettings.Load());
        // With no script path, every file matching the storage folder's pattern is listed; a
        // missing folder lists nothing.
        IEnumerable<string> paths = script != null ? [Path.GetFullPath(script)]
            : Directory.Exists(GetStorageDirectory()) ? Directory.GetFiles(GetStorageDirectory(), StringTable.wv()) : [];
        foreach (string path in paths)
        {
            StrategyInfo info = cache.LoadIndicator(path, false);
            output.WriteLine(info.GetShortName() + "\t" + (info.StrategyType != null ? info.GetDescription() : ""));
            foreach (string tag in info.GetTags()) output.WriteLine(tag);
            // Each input is written as member=value in the invariant culture.
            foreach ((string member, _, Type _, object value) in info.Parameters)
                output.WriteLine(member + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Reads comma-separated lines of time in ms, price and size, with an optional side of which
    /// only the sign is kept. Lines that fail to parse are skipped, and the result is sorted by
    /// time.
    /// </summary>
    private static List<Tick> ReadTicks(string path)
    {
        List<Tick> ticks = new();
        foreach (string line in File.ReadLines(path))
        {
            string[] f = line.Split(',');
            // Parsing uses the invariant culture, so decimals need a point.
            if (f.Length >= 3 && long.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long time)
                && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double price)
                && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
                ticks.Add(new Tick(time, price, size, f.Length > 3 && int.TryParse(f[3], out int side) ? Math.Sign(side) : 0));
        }
        // Time order is what lets BuildBars take the first and last tick as open and close, and
        // lets Replay walk the ticks once.
        ticks.Sort((a, b) => a.Time.CompareTo(b.Time));
        return ticks;
    }

    /// <summary>OHLCV bars of barMs from the ticks; buy and sell volume from the ticks' aggressor side.</summary>
    private static Bars BuildBars(List<Tick> ticks, long barMs, string symbol)
    {
        // Ticks are grouped by their floored bar start. The ticks are sorted, so the groups come
        // out in time order, and intervals with no ticks produce no bar.
        List<IGrouping<long, Tick>> groups = ticks.GroupBy(t => t.Time - ((t.Time % barMs) + barMs) % barMs).ToList();
        double[] buy = groups.Select(g => g.Where(t => t.IsBuy).Sum(t => t.Size)).ToArray();
        double[] sell = groups.Select(g => g.Where(t => t.IsSell).Sum(t => t.Size)).ToArray();
        // A bar has delta only when some tick in it carries a side. TimeframeSec uses integer
        // division, so 90000 ms gives 90.
        return new Bars
        {
            Count = groups.Count,
            Time = groups.Select(g => g.Key).ToArray(),
            Open = groups.Select(g => g.First().Price).ToArray(),
            High = groups.Select(g => g.Max(t => t.Price)).ToArray(),
            Low = groups.Select(g => g.Min(t => t.Price)).ToArray(),
            Close = groups.Select(g => g.Last().Price).ToArray(),
            Volume = groups.Select(g => g.Sum(t => t.Size)).ToArray(),
            BuyVolume = buy,
            SellVolume = sell,
            Delta = buy.Zip(sell, (b, s) => b - s).ToArray(),
            HasDelta = groups.Select(g => g.Any(t => t.Side != 0)).ToArray(),
            Symbol = symbol,
            TimeframeSec = (int)(barMs / 1000),
        };
    }
}
