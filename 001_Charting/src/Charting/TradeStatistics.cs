using App.Resources;
using Flow.Terminal;

namespace Charting;

/// <summary>Aggregate statistics and breakdowns derived from journal entries.</summary>
public sealed class TradeStatistics
{
    private static readonly TimeZoneInfo Et = ResolveEasternTzTime();

    public TradeStatistics(IEnumerable<JournalEntry> entries)
    {
        Entries = entries.OrderBy(e => e.Time).ToList();
        var losses = Entries.Where(e => e.Pnl < 0).ToList();
        // Per-trade risk is used for R only when at least half the entries carry a positive
        // RiskUsd; e.g. 3 of 6 qualifies, 2 of 5 does not.
        HasEdge = Entries.Count > 0 && Entries.Count(e => e.RiskUsd > 0) * 2 >= Entries.Count;
        AverageLossAmount = losses.Count > 0 ? -losses.Average(e => e.Pnl) : 0;
        // Overall must be built after HasEdge and AverageLossAmount are set, because BuildRow
        // calls RMultiple, which reads both.
        Overall = BuildRow(StringTable.DP(), Entries);
        ProfitFactor = ComputeProfitFactor(Entries);
        EquityCurve = BuildEquityCurve();
        (MaxDrawdown, MaxConsecutiveWins, MaxConsecutiveLosses) = BuildDrawdownAndStreaks();
        LargestWin = Entries.Count > 0 ? Entries.Max(e => e.Pnl) : 0;
        LargestLoss = Entries.Count > 0 ? Entries.Min(e => e.Pnl) : 0;
        AverageTrade = Entries.Count > 0 ? Entries.Average(e => e.DurationSec) : 0;
        BySetup = Group(e => string.IsNullOrWhiteSpace(e.Setup) ? StringTable.aCg() : e.Setup)
            .OrderByDescending(g => g.Net).ToList();
        ByHour = Group(e => ToLocalEntryTime(e).Hour.ToString("00") + ":00").OrderBy(g => g.Key).ToList();
        var dayOrder = new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" };
        // DayOfWeek counts from Sunday as 0; adding 6 modulo 7 moves Monday to index 0, so Sunday
        // (0) lands at 6.
        ByDayOfWeek = Group(e => dayOrder[((int)ToLocalEntryTime(e).DayOfWeek + 6) % 7]).OrderBy(g => System.Array.IndexOf(dayOrder, g.Key)).ToList();
        BySymbol = Group(e => TradeManager.NormalizeSymbol(e.Sym)).OrderByDescending(g => g.Net).ToList();
        ByFollowedPlan = Group(e => string.IsNullOrWhiteSpace(e.FollowedPlan)
            ? StringTable.aCg() : "План: " + e.FollowedPlan).OrderBy(g => g.Key).ToList();
        ByGrade = Group(e => string.IsNullOrWhiteSpace(e.Grade)
            ? StringTable.aCg() : "Оценка " + e.Grade).OrderBy(g => g.Key).ToList();
        ByEmotion = Group(e => string.IsNullOrWhiteSpace(e.Emotion) ? StringTable.aCg() : e.Emotion)
            .OrderByDescending(g => g.Net).ToList();
        BySide = Group(e => e.Side == StringTable.E() ? StringTable.aCg() : e.Side).OrderBy(g => g.Key).ToList();
        var sessionCounter = new Dictionary<JournalEntry, int>();
        // Trade order within the day restarts per account and per calendar date of Time, which is
        // not converted to Eastern time like the hour and weekday keys.
        foreach (var g in Entries.GroupBy(e => (e.Account, e.Time.Date)))
        {
            var n = 0;
            foreach (var e in g.OrderBy(x => x.Time)) sessionCounter[e] = ++n;
        }
        ByDailySequence = Group(e => sessionCounter.TryGetValue(e, out var n)
            ? (n == 1 ? "1-я" : n == 2 ? "2-я" : n == 3 ? "3-я" : "4+")
            : "1-я")
            .OrderBy(g => g.Key).ToList();
        var holdOrder = new[] { "<1 мин", "1–5 мин", "5–15 мин", "15–60 мин", ">1 ч" };
        // Bucket bounds are in seconds with exclusive upper edges: 60 s falls in "1–5 мин", 3600 s
        // in ">1 ч".
        ByHoldingPeriod = Group(e =>
            e.DurationSec < 60 ? "<1 мин"
            : e.DurationSec < 300 ? "1–5 мин"
            : e.DurationSec < 900 ? "5–15 мин"
            : e.DurationSec < 3600 ? "15–60 мин" : ">1 ч")
            .OrderBy(g => System.Array.IndexOf(holdOrder, g.Key)).ToList();

        var wonTrades = Entries.Where(e => e.Pnl > 0 && e.MfePts > 0).ToList();
        // Capture is realized points over the best favourable excursion, clamped to 0..1; e.g. 6
        // of 8 points gives 0.75.
        WinnerCaptureRatio = wonTrades.Count > 0 ? wonTrades.Average(e => Math.Clamp(e.Points / e.MfePts, 0, 1)) : null;
        WinnerGivenBackPoints = wonTrades.Count > 0 ? wonTrades.Average(e => Math.Max(0, e.MfePts - e.Points)) : null;
        var lostTrades = Entries.Where(e => e.Pnl < 0 && e.MaePts > 0).ToList();
        LoserAdverseExcursion = lostTrades.Count > 0 ? lostTrades.Average(e => e.MaePts) : null;
    }

    public IReadOnlyList<JournalEntry> Entries { get; }
    public BreakdownRow Overall { get; }
    public double ProfitFactor { get; }
    public double MaxDrawdown { get; }
    public double LargestWin { get; }
    public double LargestLoss { get; }
    public double AverageTrade { get; }
    public int MaxConsecutiveWins { get; }
    public int MaxConsecutiveLosses { get; }
    public bool HasEdge { get; }
    public double AverageLossAmount { get; }
    public List<(DateTime Ts, double Cum)> EquityCurve { get; }
    public List<BreakdownRow> BySetup { get; }
    public List<BreakdownRow> ByHour { get; }
    public List<BreakdownRow> ByDayOfWeek { get; }
    public List<BreakdownRow> BySymbol { get; }
    public List<BreakdownRow> ByFollowedPlan { get; }
    public List<BreakdownRow> ByGrade { get; }
    public List<BreakdownRow> ByEmotion { get; }
    public List<BreakdownRow> BySide { get; }
    public List<BreakdownRow> ByDailySequence { get; }
    public List<BreakdownRow> ByHoldingPeriod { get; }
    public double? WinnerCaptureRatio { get; }
    public double? WinnerGivenBackPoints { get; }
    public double? LoserAdverseExcursion { get; }

    // ---------- static / instance helpers ----------

    public static DateTime ToLocalEntryTime(JournalEntry e) =>
        TimeZoneInfo.ConvertTime(e.Time.AddSeconds(-e.DurationSec), Et);

    public static Dictionary<DateTime, (double, int, int)> SummarizeByDay(IEnumerable<JournalEntry> entries)
    {
        // Days are keyed by the date part of the close time as stored; the tuple holds net PnL,
        // trade count and winning-trade count.
        return entries.GroupBy(e => e.Time.Date)
            .ToDictionary(g => g.Key, g => (g.Sum(e => e.Pnl), g.Count(), g.Count(e => e.Pnl > 0)));
    }

    public double? RMultiple(JournalEntry e)
    {
        // With HasEdge set, entries lacking risk get no R value instead of falling back to the
        // average loss, so they drop out of a row's average R.
        if (HasEdge) return e.RiskUsd > 0 ? e.Pnl / e.RiskUsd : null;
        // The fallback scales by the average losing trade; e.g. Pnl 150 against an average loss of
        // 50 gives 3R. With no losses it yields null.
        return AverageLossAmount > 0 ? e.Pnl / AverageLossAmount : null;
    }

    // ---------- private builders ----------

    private static double ComputeProfitFactor(IReadOnlyList<JournalEntry> entries)
    {
        var losses = entries.Where(e => e.Pnl < 0);
        var grossProfit = entries.Where(e => e.Pnl > 0).Sum(e => e.Pnl);
        var grossLoss = -losses.Sum(e => e.Pnl);
        // With no losing trades the factor is infinity if anything was won and 0 if nothing was,
        // so an empty journal yields 0.
        return grossLoss > 0 ? grossProfit / grossLoss : (grossProfit > 0 ? double.PositiveInfinity : 0);
    }

    private List<(DateTime Ts, double Cum)> BuildEquityCurve()
    {
        var list = new List<(DateTime, double)>();
        var running = 0.0;
        foreach (var e in Entries)
        {
            running += e.Pnl;
            list.Add((e.Time, running));
        }
        return list;
    }

    private (double MaxDrawdown, int MaxConsecWins, int MaxConsecLosses) BuildDrawdownAndStreaks()
    {
        // Peak starts at 0, so a run that opens with losses counts as drawdown from the starting
        // balance.
        double running = 0, peak = 0, maxDd = 0;
        int streakW = 0, streakL = 0, maxW = 0, maxL = 0;
        foreach (var e in Entries)
        {
            running += e.Pnl;
            peak = Math.Max(peak, running);
            maxDd = Math.Max(maxDd, peak - running);
            // A zero-PnL trade resets neither streak, so wins either side of a scratch trade count
            // as one streak.
            if (e.Pnl > 0) { streakW++; streakL = 0; }
            else if (e.Pnl < 0) { streakL++; streakW = 0; }
            maxW = Math.Max(maxW, streakW);
            maxL = Math.Max(maxL, streakL);
        }
        return (maxDd, maxW, maxL);
    }

    private IEnumerable<BreakdownRow> Group(Func<JournalEntry, string> key)
    {
        return Entries.GroupBy(key)
            .Select(g => BuildRow(g.Key, g.ToList()));
    }

    private BreakdownRow BuildRow(string key, IReadOnlyList<JournalEntry> list)
    {
        var wins = list.Where(e => e.Pnl > 0).ToList();
        var losses = list.Where(e => e.Pnl < 0).ToList();
        var avgR = list.Select(RMultiple).Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return new BreakdownRow(
            key,
            list.Count,
            wins.Count,
            list.Sum(e => e.Pnl),
            wins.Count > 0 ? wins.Average(e => e.Pnl) : 0,
            losses.Count > 0 ? losses.Average(e => e.Pnl) : 0,
            list.Count > 0 ? list.Average(e => e.Pnl) : 0,
            avgR.Count > 0 ? avgR.Average() : null);
    }

    private static TimeZoneInfo ResolveEasternTzTime()
    {
        // The IANA id resolves where the system uses IANA zones and the Windows id elsewhere; when
        // neither is found, the machine's local zone is used.
        try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { }
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } catch { }
        return TimeZoneInfo.Local;
    }
}
