/*
 * Builds the JSON answers of the market-data tools from what the terminal holds per instrument:
 * the quote, candles with tape-split volume, a swing-pivot cycle, New-York session levels, a
 * volume profile of the tape, big prints and options levels. Each tool reads its arguments first,
 * then takes the state's SyncRoot lock, resolves the instrument with ResolveInstrument and reads
 * quote, tape and bars inside that lock, so all of them come from one snapshot. Prices leave
 * through PriceNode with the contract's tick size and times through FormatTime. Failures are
 * raised as ToolException with the symbol at the front. GetOptionsLevels holds the lock only for
 * the instrument lookup, and GetCalendar always throws.
 */
namespace Charting;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using App.Resources;
using Flow.Protocol;

/// <summary>The market tools: what the terminal holds per instrument (quote, tape, bars), read under the state lock.</summary>
public static partial class ToolHost
{
    /// <summary>Bars cut into New-York calendar days (one session each), oldest first.</summary>
    private static List<List<Bar>> Sessions(List<Bar> bars) =>
        bars.GroupBy(x => NyDate(x.Ts)).Select(g => g.ToList()).ToList();

    /// <summary>
    /// Converts the epoch milliseconds to NewYorkZone time and keeps the calendar date, so a
    /// session boundary is New-York midnight and daylight saving is followed; for example 03:30 UTC
    /// in winter (UTC-5) is 22:30 and falls on the previous New-York date.
    /// </summary>
    private static DateTime NyDate(long ms) => TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ms), NewYorkZone).Date;

    /// <summary>
    /// Volume-weighted typical price (high + low + close) / 3. For example a bar with H 10, L 8, C
    /// 9 and volume 100 adds 900 to pv and 100 to v, giving 9. With no bars or zero total volume
    /// the result is NaN, and that NaN is what PriceNode receives.
    /// </summary>
    private static double Vwap(IEnumerable<Bar> bars)
    {
        double pv = 0, v = 0;
        foreach (Bar x in bars) { pv += (x.High + x.Low + x.Close) / 3 * x.Volume; v += x.Volume; }
        return v > 0 ? pv / v : double.NaN;
    }

    /// <summary>Market data: last trade, quote, contract and the current session's range and change.</summary>
    private static JsonNode GetQuote(TradeManager host, JsonObject args)
    {
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            SymbolInfo info = m.GetInfo();
            QuoteTick q = m.GetQuote();
            List<TradeTick> ticks = m.GetTicks();
            // The current session is the last New-York day of the one-minute bars; with no bars
            // LastOrDefault gives null and an empty list stands in, so the day.Count checks below
            // yield nulls instead of throwing.
            List<Bar> day = Sessions(m.GetSeries().GetBars(60_000)).LastOrDefault() ?? new();
            double last = m.GetLastPrice(), open = day.Count > 0 ? day[0].Open : double.NaN, tick = info.TickSize;
            // Time is the newest tape print, else the quote's time, else 0. Bid and ask are null
            // without a quote. Change needs a positive last and open; a NaN open fails both
            // comparisons, so it is null. Example: last 101.5, open 100 gives change 1.5 and
            // change_pct 1.5.
            return new JsonObject
            {
                [StringTable.kz()] = info.Sym,
                [StringTable.HU()] = info.Description,
                [StringTable.lK()] = PriceNode(last, tick),
                [StringTable.ly()] = FormatTime(ticks.Count > 0 ? ticks[^1].Ts : q?.Ts ?? 0),
                ["bid"] = q == null ? null : PriceNode(q.Bid, tick),
                ["bid_size"] = q?.BidQty,
                ["ask"] = q == null ? null : PriceNode(q.Ask, tick),
                ["ask_size"] = q?.AskQty,
                ["tick_size"] = tick,
                ["tick_value"] = info.TickValue,
                ["session_open"] = PriceNode(open, tick),
                ["session_high"] = day.Count > 0 ? PriceNode(day.Max(x => x.High), tick) : null,
                ["session_low"] = day.Count > 0 ? PriceNode(day.Min(x => x.Low), tick) : null,
                ["session_volume"] = day.Sum(x => x.Volume),
                ["change"] = last > 0 && open > 0 ? Round(last - open, 6) : null,
                ["change_pct"] = last > 0 && open > 0 ? Round((last - open) / open * 100, 2) : null,
            };
        }
    }

    /// <summary>Candles of an interval with buy/sell volume and delta from the tape (null where the tape does not reach).</summary>
    private static JsonNode GetCandles(TradeManager host, JsonObject args)
    {
        long ms = ParseInterval(ReadString(args, StringTable.Le()), 60_000);
        int n = ReadInt(args, StringTable.Lf(), 50, 1, 500);
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            double tick = m.GetInfo().TickSize;
            // Buy and sell volume per bar start, built from the whole stored tape before the last
            // n bars are cut, so the tape is walked only once.
            Dictionary<long, (double Buy, double Sell)> flow = new();
            foreach (TradeTick t in m.GetTicks())
            {
                // Floors the print time to its bar start. C# % keeps the sign of the dividend, so
                // the extra + ms and % ms keep it right before 1970 too: Ts 125000 with ms 60000
                // gives 120000, and Ts -1000 gives -60000 rather than 0.
                long start = t.Ts - ((t.Ts % ms) + ms) % ms;
                flow.TryGetValue(start, out var f);
                // A print with Side 0 adds to neither side.
                flow[start] = (f.Buy + (t.Side > 0 ? t.Qty : 0), f.Sell + (t.Side < 0 ? t.Qty : 0));
            }
            JsonArray candles = new(m.GetSeries().GetBars(ms).TakeLast(n).Select(x =>
            {
                // A bar gets buy, sell and delta only when its Ts equals one of the computed
                // starts; bars that no print falls into report null for all three.
                bool has = flow.TryGetValue(x.Ts, out var f);
                return (JsonNode)new JsonObject
                {
                    [StringTable.ly()] = FormatTime(x.Ts),
                    ["open"] = PriceNode(x.Open, tick), ["high"] = PriceNode(x.High, tick), ["low"] = PriceNode(x.Low, tick), ["close"] = PriceNode(x.Close, tick),
                    ["volume"] = x.Volume,
                    ["buy_volume"] = has ? f.Buy : null, ["sell_volume"] = has ? f.Sell : null, ["delta"] = has ? f.Buy - f.Sell : null,
                };
            }).ToArray());
            return new JsonObject { [StringTable.kz()] = m.GetInfo().Sym, [StringTable.Le()] = IntervalLabel(ms), ["candles"] = candles };
        }
    }

    /// <summary>
    /// Fractal cycle state: swing pivots (a high or low with `strength` lower highs / higher lows on
    /// each side), the leg running from the last pivot, and that leg measured against the median
    /// of the past legs.
    /// </summary>
    private static JsonNode GetFractalCycle(TradeManager host, JsonObject args)
    {
        long ms = ParseInterval(ReadString(args, StringTable.Le()), 900_000);
        int strength = ReadInt(args, StringTable.LJ(), 2, 1, 10), count = ReadInt(args, StringTable.LK(), 300, 20, 5000);
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            double tick = m.GetInfo().TickSize;
            List<Bar> bars = m.GetSeries().GetBars(ms).TakeLast(count).ToList();
            List<(int Bar, double Price, bool High)> swings = new();
            // The first and last strength bars lack a full window on one side and are never
            // tested, so the newest strength bars cannot be pivots yet.
            for (int i = strength; i < bars.Count - strength; i++)
            {
                // The 2 * strength neighbours of bar i. The comparisons below are strict, so a
                // neighbour with an equal high or low stops the pivot; an outside bar can be both
                // a high and a low pivot, and Add is then called twice.
                var around = Enumerable.Range(i - strength, 2 * strength + 1).Where(k => k != i).ToList();
                if (around.All(k => bars[k].High < bars[i].High)) Add(i, bars[i].High, true);
                if (around.All(k => bars[k].Low > bars[i].Low)) Add(i, bars[i].Low, false);
            }
            // Two pivots of one kind in a row keep the more extreme one, so highs and lows alternate.
            void Add(int i, double price, bool high)
            {
                // Example: a high pivot at 105 followed by one at 107 with no low between replaces
                // the 105 entry, index included; a following 104 would be dropped.
                if (swings.Count > 0 && swings[^1].High == high)
                {
                    if (high ? price > swings[^1].Price : price < swings[^1].Price) swings[^1] = (i, price, high);
                    return;
                }
                swings.Add((i, price, high));
            }
            if (swings.Count < 2) throw new ToolException(m.GetInfo().Sym + StringTable.Ct() + IntervalLabel(ms) + ": " + swings.Count + " swings");

            var from = swings[^1];
            List<Bar> after = bars.Skip(from.Bar + 1).ToList();
            // The leg's extreme is the lowest low since a high pivot or the highest high since a
            // low pivot, never beyond the pivot price itself; with no bars after it the extreme is
            // the pivot price and the leg is 0.
            double extreme = after.Count == 0 ? from.Price : from.High ? Math.Min(from.Price, after.Min(x => x.Low)) : Math.Max(from.Price, after.Max(x => x.High));
            double leg = Math.Abs(extreme - from.Price), last = bars[^1].Close;
            // One leg per consecutive pair of swings, sorted; with at least two swings there is at
            // least one leg. For an even count the upper middle is taken: legs 2, 4, 6, 8 give
            // median 6.
            List<double> legs = swings.Zip(swings.Skip(1), (x, y) => Math.Abs(y.Price - x.Price)).OrderBy(x => x).ToList();
            double median = legs[legs.Count / 2];
            JsonObject Pivot((int Bar, double Price, bool High) s) => new() { [StringTable.ly()] = FormatTime(bars[s.Bar].Ts), [StringTable.Fe()] = PriceNode(s.Price, tick) };
            // retrace_pct is how far the last close has come back from the extreme as a share of
            // the leg: pivot high 110, extreme 100, last close 104 give leg 10 and 40.
            return new JsonObject
            {
                [StringTable.kz()] = m.GetInfo().Sym,
                [StringTable.Le()] = IntervalLabel(ms),
                ["direction"] = from.High ? "down" : "up",
                ["leg_start"] = Pivot(from),
                ["leg_extreme"] = PriceNode(extreme, tick),
                ["leg_points"] = Round(leg, 6),
                ["median_leg_points"] = Round(median, 6),
                ["leg_vs_median"] = median > 0 ? Round(leg / median, 2) : null,
                ["retrace_pct"] = leg > 0 ? Round(Math.Abs(extreme - last) / leg * 100, 1) : 0,
                ["swings"] = swings.Count,
                // Highs and lows alternate and there are at least two, so each kind is there.
                ["last_swing_high"] = Pivot(swings.Last(s => s.High)),
                ["last_swing_low"] = Pivot(swings.Last(s => !s.High)),
            };
        }
    }

    /// <summary>Session levels: the current New-York day's open, high, low and VWAP, then the prior days' high, low and close.</summary>
    private static JsonNode GetSessionLevels(TradeManager host, JsonObject args)
    {
        int prior = ReadInt(args, StringTable.LM(), 1, 1, 10);
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            double tick = m.GetInfo().TickSize;
            List<List<Bar>> days = Sessions(m.GetSeries().GetBars(60_000));
            if (days.Count == 0) throw new ToolException(m.GetInfo().Sym + StringTable.Ct() + "0 bars");
            // The date and open come from the day's first bar, the close from its last bar.
            JsonObject Day(List<Bar> d) => new()
            {
                ["date"] = NyDate(d[0].Ts).ToString(StringTable.Cn()),
                ["open"] = PriceNode(d[0].Open, tick), ["high"] = PriceNode(d.Max(x => x.High), tick), ["low"] = PriceNode(d.Min(x => x.Low), tick),
                ["close"] = PriceNode(d[^1].Close, tick), ["vwap"] = PriceNode(Vwap(d), tick),
            };
            // The current day is dropped from the prior list, which keeps the newest prior days,
            // newest first: days D1 to D4 with prior 2 give D3, D2.
            return new JsonObject
            {
                [StringTable.kz()] = m.GetInfo().Sym,
                ["current"] = Day(days[^1]),
                ["prior"] = new JsonArray(days.SkipLast(1).TakeLast(prior).Reverse().Select(d => (JsonNode)Day(d)).ToArray()),
            };
        }
    }

    /// <summary>
    /// Volume profile of the tape over the last days: volume per row of rowTicks ticks, the point of
    /// control and the value area (AppSettings.ProfileValueArea percent, grown from the POC toward
    /// the heavier neighbour).
    /// </summary>
    private static JsonNode GetVolumeProfile(TradeManager host, JsonObject args)
    {
        int days = ReadInt(args, StringTable.LO(), 1, 1, 20), rowTicks = ReadInt(args, StringTable.Lp(), 1, 1, 1000);
        // The setting is a percent clamped to 1..100, so 70 becomes 0.7 of the total volume.
        double share = Math.Clamp(host.GetSettings().ProfileValueArea, 1, 100) / 100;
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            // A tick size that is not positive falls back to 0.01 before it sizes the row.
            double tick = m.GetInfo().TickSize > 0 ? m.GetInfo().TickSize : 0.01, row = tick * rowTicks;
            List<TradeTick> ticks = m.GetTicks();
            if (ticks.Count == 0) throw new ToolException(m.GetInfo().Sym + StringTable.Ct() + "0 trades");
            // The last `days` distinct New-York dates present in the tape; from and to are the
            // first and last kept prints in tape order.
            HashSet<DateTime> dates = ticks.Select(t => NyDate(t.Ts)).Distinct().OrderBy(x => x).TakeLast(days).ToHashSet();
            List<TradeTick> used = ticks.Where(t => dates.Contains(NyDate(t.Ts))).ToList();
            SortedDictionary<long, double> volume = new();
            foreach (TradeTick t in used)
            {
                // Rows are keyed by price / row rounded with Math.Round's default to-even rule:
                // with row 1.0, price 101.5 goes to key 102 and 100.5 to key 100. Row prices are
                // reported as key * row.
                long key = (long)Math.Round(t.Px / row);
                volume[key] = volume.GetValueOrDefault(key) + t.Qty;
            }
            List<long> keys = volume.Keys.ToList();
            // The SortedDictionary runs in ascending key order and MaxBy keeps the first maximum,
            // so among equal-volume rows the lowest-priced one becomes the POC.
            int poc = keys.IndexOf(volume.MaxBy(p => p.Value).Key), lo = poc, hi = poc;
            double total = volume.Values.Sum(), inside = volume[keys[poc]];
            while (inside < total * share && (lo > 0 || hi < keys.Count - 1))
            {
                // A missing neighbour counts as -1 so the other side is taken, and ties go up.
                // Example: rows 100:10, 101:40 (POC), 102:30, 103:20 with share 0.7 need 70; 30
                // above beats 10 below, 102 is added, inside reaches 70, and the area is 101..102.
                double below = lo > 0 ? volume[keys[lo - 1]] : -1, above = hi < keys.Count - 1 ? volume[keys[hi + 1]] : -1;
                if (above >= below) inside += volume[keys[++hi]];
                else inside += volume[keys[--lo]];
            }
            // The rows array lists only the 15 heaviest rows, by volume, not by price.
            return new JsonObject
            {
                [StringTable.kz()] = m.GetInfo().Sym,
                ["from"] = FormatTime(used[0].Ts),
                ["to"] = FormatTime(used[^1].Ts),
                ["row_size"] = Round(row, 6),
                ["total_volume"] = total,
                ["poc"] = PriceNode(keys[poc] * row, tick),
                ["vah"] = PriceNode(keys[hi] * row, tick),
                ["val"] = PriceNode(keys[lo] * row, tick),
                ["rows"] = new JsonArray(volume.OrderByDescending(p => p.Value).Take(15)
                    .Select(p => (JsonNode)new JsonObject { [StringTable.Fe()] = PriceNode(p.Key * row, tick), ["volume"] = p.Value }).ToArray()),
            };
        }
    }

    /// <summary>Big trades: prints of at least the minimum size (AppSettings.BigTradeSize by default), newest first.</summary>
    private static JsonNode GetBigTrades(TradeManager host, JsonObject args)
    {
        // A min_size argument overrides AppSettings.BigTradeSize.
        double min = ReadNumber(args, StringTable.Lr()) ?? host.GetSettings().BigTradeSize;
        int n = ReadInt(args, StringTable.Ls(), 20, 1, 200);
        lock (host.GetState().SyncRoot)
        {
            Instrument m = ResolveInstrument(host, args);
            double tick = m.GetInfo().TickSize;
            List<TradeTick> big = m.GetTicks().Where(t => t.Qty >= min).ToList();
            // Count and buy/sell volume cover every big print held, while the trades list keeps
            // only the last n, reversed so the last stored print comes first.
            return new JsonObject
            {
                [StringTable.kz()] = m.GetInfo().Sym,
                ["min_size"] = min,
                [StringTable.mI()] = big.Count,
                ["buy_volume"] = big.Where(t => t.Side > 0).Sum(t => t.Qty),
                ["sell_volume"] = big.Where(t => t.Side < 0).Sum(t => t.Qty),
                ["trades"] = new JsonArray(big.TakeLast(n).Reverse().Select(t => (JsonNode)new JsonObject
                {
                    // A print with Side 0 has a null side value.
                    [StringTable.ly()] = FormatTime(t.Ts), [StringTable.Fe()] = PriceNode(t.Px, tick), [StringTable.Ut()] = t.Qty,
                    [StringTable.Mm()] = t.Side > 0 ? StringTable.aE() : t.Side < 0 ? StringTable.ae() : null,
                }).ToArray()),
            };
        }
    }

    /// <summary>Options levels: the strikes with the most gamma exposure carried into the contract's prices (OptionLevels, from the levels service).</summary>
    private static JsonNode GetOptionsLevels(TradeManager host, JsonObject args)
    {
        Instrument m;
        // Only the instrument lookup runs under the state lock; the option lookups below run
        // outside it.
        lock (host.GetState().SyncRoot) m = ResolveInstrument(host, args);
        string sym = m.GetInfo().Sym, underlying = host.LookupOption(sym);
        List<App.Controls.LevelZones.Zone> zones = host.GetOptionLevels(m);
        // Empty levels: without an underlying the error says so; otherwise the client's error for
        // the escaped gex path is reported, or, when it has none, the levels are still loading.
        if (zones.Count == 0) throw new ToolException(sym + StringTable.Ct() + (underlying == null ? "no options underlying" : MarketDataClient.Error("gex/" + Uri.EscapeDataString(underlying)) ?? underlying + ": levels loading"));
        double tick = m.GetInfo().TickSize;
        return new JsonObject
        {
            [StringTable.kz()] = sym,
            ["underlying"] = underlying,
            ["levels"] = new JsonArray(zones.Select(z => (JsonNode)new JsonObject
            {
                // The reported price is the middle of the zone.
                ["kind"] = z.Kind, [StringTable.HU()] = z.Name, ["low"] = PriceNode(z.Low, tick), ["high"] = PriceNode(z.High, tick), [StringTable.Fe()] = PriceNode((z.Low + z.High) / 2, tick),
            }).ToArray()),
        };
    }

    /// <summary>The news calendar is an outside service and the terminal holds no calendar data.</summary>
    private static JsonNode GetCalendar(TradeManager host, JsonObject args) =>
        throw new ToolException(StringTable.lB() + ": no calendar source");
}
