/*
 * Computes a fixed set of trading statistics once, in the constructor, from journal entries sorted
 * by Time, and exposes them through accessors that return the stored results. Scalar figures come
 * from passes over the sorted list. Each breakdown comes from Group, which buckets entries by a
 * key function and turns each bucket into a BreakdownRow through BuildRow. BuildRow's average R
 * depends on RMultiple, whose mode is set by two fields assigned early in the constructor, so
 * those assignments must stay ahead of every BuildRow call. Hour and weekday buckets use the entry
 * time converted to the US Eastern zone, which is resolved when the type loads.
 */
using App.Resources;
using Flow.Terminal;

namespace Charting;

/// <summary>Aggregate statistics and breakdowns derived from journal entries.</summary>
public sealed class TradeStatistics
{
    private static readonly TimeZoneInfo Et = ResolveEasternTzTime();

    public TradeStatistics(IEnumerable<JournalEntry> entries)
    {
        // The sort sets the order that the equity curve, drawdown and streak passes walk. ToList
        // makes a private copy, so later changes to the source sequence don't alter the results.
        _entries = entries.OrderBy(e => e.Time).ToList();
        var losses = _entries.Where(e => e.Pnl < 0).ToList();
        // True when at least half the entries carry a positive RiskUsd; for example, 3 of 5 gives
        // 6 >= 5. Empty input gives false.
        _hasEdge = _entries.Count > 0 && _entries.Count(e => e.RiskUsd > 0) * 2 >= _entries.Count;
        // Mean loss as a positive amount: losses of -40 and -60 give 50. It is zero when there are
        // no losses.
        _averageLossAmount = losses.Count > 0 ? -losses.Average(e => e.Pnl) : 0;
        // This must come after the two assignments above, because BuildRow calls RMultiple, which
        // reads both fields.
        _overall = BuildRow(StringTable.DP(), _entries);
        _profitFactor = ComputeProfitFactor(_entries);
        EquityCurve = BuildEquityCurve();
        (_maxDrawdown, _maxConsecutiveWins, _maxConsecutiveLosses) = BuildDrawdownAndStreaks();
        _largestWin = _entries.Count > 0 ? _entries.Max(e => e.Pnl) : 0;
        _largestLoss = _entries.Count > 0 ? _entries.Min(e => e.Pnl) : 0;
        // This holds the mean DurationSec in seconds, not a P&L figure.
        _averageTrade = _entries.Count > 0 ? _entries.Average(e => e.DurationSec) : 0;
        // Blank setups fall into the StringTable.aCg() bucket, the same fallback that several
        // breakdowns below reuse.
        _bySetup = Group(e => string.IsNullOrWhiteSpace(e.Setup) ? StringTable.aCg() : e.Setup)
            .OrderByDescending(g => g.Net).ToList();
        // Two-digit keys such as "09:00" make string order match clock order.
        _byHour = Group(e => ToLocalEntryTime(e).Hour.ToString("00") + ":00").OrderBy(g => g.Key).ToList();
        var dayOrder = new[] { "Пн", "Вт", "Ср", "Чт", "Пт", "Сб", "Вс" };
        // Adding six modulo seven maps Monday to index 0 and Sunday to 6, and ordering by position
        // in dayOrder then gives a Monday-first week.
        _byDayOfWeek = Group(e => dayOrder[((int)ToLocalEntryTime(e).DayOfWeek + 6) % 7]).OrderBy(g => System.Array.IndexOf(dayOrder, g.Key)).ToList();
        _bySymbol = Group(e => TradeManager.NormalizeSymbol(e.Sym)).OrderByDescending(g => g.Net).ToList();
        _byFollowedPlan = Group(e => string.IsNullOrWhiteSpace(e.FollowedPlan)
            ? StringTable.aCg() : "План: " + e.FollowedPlan).OrderBy(g => g.Key).ToList();
        _byGrade = Group(e => string.IsNullOrWhiteSpace(e.Grade)
            ? StringTable.aCg() : "Оценка " + e.Grade).OrderBy(g => g.Key).ToList();
        _byEmotion = Group(e => string.IsNullOrWhiteSpace(e.Emotion) ? StringTable.aCg() : e.Emotion)
            .OrderByDescending(g => g.Net).ToList();
        // Entries whose Side equals StringTable.E() share the fallback bucket with blank fields
        // above.
        _bySide = Group(e => e.Side == StringTable.E() ? StringTable.aCg() : e.Side).OrderBy(g => g.Key).ToList();
        // Numbers each entry within its account and calendar date of Time, in time order, so a
        // day's first trade gets 1. The breakdown below folds 4 and above into one bucket.
        var sessionCounter = new Dictionary<JournalEntry, int>();
        foreach (var g in _entries.GroupBy(e => (e.Account, e.Time.Date)))
        {
            var n = 0;
            foreach (var e in g.OrderBy(x => x.Time)) sessionCounter[e] = ++n;
        }
        _byDailySequence = Group(e => sessionCounter.TryGetValue(e, out var n)
            ? (n == 1 ? "1-я" : n == 2 ? "2-я" : n == 3 ? "3-я" : "4+")
            : "1-я")
            .OrderBy(g => g.Key).ToList();
        // The labels don't sort naturally, so holdOrder supplies the display order.
        var holdOrder = new[] { "<1 мин", "1–5 мин", "5–15 мин", "15–60 мин", ">1 ч" };
        // Thresholds are in seconds: 120 lands in the 1–5 minute bucket, and exactly 3600 goes to
        // the over-one-hour bucket.
        _byHoldingPeriod = Group(e =>
            e.DurationSec < 60 ? "<1 мин"
            : e.DurationSec < 300 ? "1–5 мин"
            : e.DurationSec < 900 ? "5–15 мин"
            : e.DurationSec < 3600 ? "15–60 мин" : ">1 ч")
            .OrderBy(g => System.Array.IndexOf(holdOrder, g.Key)).ToList();

        // Requiring a positive MfePts keeps the division on the next line away from zero.
        var wonTrades = _entries.Where(e => e.Pnl > 0 && e.MfePts > 0).ToList();
        // Share of the best excursion kept, clamped to 0..1; Points 6 on MfePts 8 gives 0.75. The
        // result is null, not zero, when no trade qualifies.
        _winnerCaptureRatio = wonTrades.Count > 0 ? wonTrades.Average(e => Math.Clamp(e.Points / e.MfePts, 0, 1)) : null;
        // Average points given back from the peak; a trade closing beyond its recorded MFE counts
        // as 0.
        _winnerGivenBackPoints = wonTrades.Count > 0 ? wonTrades.Average(e => Math.Max(0, e.MfePts - e.Points)) : null;
        var lostTrades = _entries.Where(e => e.Pnl < 0 && e.MaePts > 0).ToList();
        _loserAdverseExcursion = lostTrades.Count > 0 ? lostTrades.Average(e => e.MaePts) : null;
    }

    private readonly IReadOnlyList<JournalEntry> _entries;
    public IReadOnlyList<JournalEntry> Entries() => _entries;
    private readonly BreakdownRow _overall;
    public BreakdownRow Overall() => _overall;
    private readonly double _profitFactor;
    public double ProfitFactor() => _profitFactor;
    private readonly double _maxDrawdown;
    public double MaxDrawdown() => _maxDrawdown;
    private readonly double _largestWin;
    public double LargestWin() => _largestWin;
    private readonly double _largestLoss;
    public double LargestLoss() => _largestLoss;
    private readonly double _averageTrade;
    public double AverageTrade() => _averageTrade;
    private readonly int _maxConsecutiveWins;
    public int MaxConsecutiveWins() => _maxConsecutiveWins;
    private readonly int _maxConsecutiveLosses;
    public int MaxConsecutiveLosses() => _maxConsecutiveLosses;
    private readonly bool _hasEdge;
    public bool HasEdge() => _hasEdge;
    private readonly double _averageLossAmount;
    public double AverageLossAmount() => _averageLossAmount;
    public List<(DateTime Ts, double Cum)> EquityCurve { get; }
    private readonly List<BreakdownRow> _bySetup;
    public List<BreakdownRow> BySetup() => _bySetup;
    private readonly List<BreakdownRow> _byHour;
    public List<BreakdownRow> ByHour() => _byHour;
    private readonly List<BreakdownRow> _byDayOfWeek;
    public List<BreakdownRow> ByDayOfWeek() => _byDayOfWeek;
    private readonly List<BreakdownRow> _bySymbol;
    public List<BreakdownRow> BySymbol() => _bySymbol;
    private readonly List<BreakdownRow> _byFollowedPlan;
    public List<BreakdownRow> ByFollowedPlan() => _byFollowedPlan;
    private readonly List<BreakdownRow> _byGrade;
    public List<BreakdownRow> ByGrade() => _byGrade;
    private readonly List<BreakdownRow> _byEmotion;
    public List<BreakdownRow> ByEmotion() => _byEmotion;
    private readonly List<BreakdownRow> _bySide;
    public List<BreakdownRow> BySide() => _bySide;
    private readonly List<BreakdownRow> _byDailySequence;
    public List<BreakdownRow> ByDailySequence() => _byDailySequence;
    private readonly List<BreakdownRow> _byHoldingPeriod;
    public List<BreakdownRow> ByHoldingPeriod() => _byHoldingPeriod;
    private readonly double? _winnerCaptureRatio;
    public double? WinnerCaptureRatio() => _winnerCaptureRatio;
    private readonly double? _winnerGivenBackPoints;
    public double? WinnerGivenBackPoints() => _winnerGivenBackPoints;
    private readonly double? _loserAdverseExcursion;
    public double? LoserAdverseExcursion() => _loserAdverseExcursion;

    // ---------- static / instance helpers ----------

    public static DateTime ToLocalEntryTime(JournalEntry e) =>
        TimeZoneInfo.ConvertTime(e.Time.AddSeconds(-e.DurationSec), Et);

    /// <summary>
    /// Each calendar date of Time maps to (net P&amp;L, trade count, winning count). No Eastern
    /// conversion is applied, unlike the hour and weekday breakdowns.
    /// </summary>
    public static Dictionary<DateTime, (double, int, int)> SummarizeByDay(IEnumerable<JournalEntry> entries)
    {
        return entries.GroupBy(e => e.Time.Date)
            .ToDictionary(g => g.Key, g => (g.Sum(e => e.Pnl), g.Count(), g.Count(e => e.Pnl > 0)));
    }

    /// <summary>
    /// When most trades record risk, P&amp;L is divided by each trade's own RiskUsd, and a trade
    /// without risk yields null. Otherwise the average loss is the unit: with an average loss of
    /// 50, a P&amp;L of 100 gives 2.
    /// </summary>
    public double? RMultiple(JournalEntry e)
    {
        if (_hasEdge) return e.RiskUsd > 0 ? e.Pnl / e.RiskUsd : null;
        return _averageLossAmount > 0 ? e.Pnl / _averageLossAmount : null;
    }

    // ---------- private builders ----------

    private static double ComputeProfitFactor(IReadOnlyList<JournalEntry> entries)
    {
        var losses = entries.Where(e => e.Pnl < 0);
        var grossProfit = entries.Where(e => e.Pnl > 0).Sum(e => e.Pnl);
        var grossLoss = -losses.Sum(e => e.Pnl);
        // Wins of 300 against losses of -100 give 3. With no losses, any profit gives infinity,
        // and no profit gives 0.
        return grossLoss > 0 ? grossProfit / grossLoss : (grossProfit > 0 ? double.PositiveInfinity : 0);
    }

    /// <summary>
    /// Cumulative P&amp;L after each sorted entry, stamped with that entry's Time; empty input
    /// gives an empty list.
    /// </summary>
    private List<(DateTime Ts, double Cum)> BuildEquityCurve()
    {
        var list = new List<(DateTime, double)>();
        var running = 0.0;
        foreach (var e in _entries)
        {
            running += e.Pnl;
            list.Add((e.Time, running));
        }
        return list;
    }

    private (double MaxDrawdown, int MaxConsecWins, int MaxConsecLosses) BuildDrawdownAndStreaks()
    {
        // The peak starts at 0, so a fall below the starting equity counts. P&L of +100, -150, +20
        // runs 100, -50, -30, giving a maximum drawdown of 150.
        double running = 0, peak = 0, maxDd = 0;
        int streakW = 0, streakL = 0, maxW = 0, maxL = 0;
        foreach (var e in _entries)
        {
            running += e.Pnl;
            peak = Math.Max(peak, running);
            maxDd = Math.Max(maxDd, peak - running);
            // A zero-P&L trade leaves both streaks as they are instead of breaking them.
            if (e.Pnl > 0) { streakW++; streakL = 0; }
            else if (e.Pnl < 0) { streakL++; streakW = 0; }
            maxW = Math.Max(maxW, streakW);
            maxL = Math.Max(maxL, streakL);
        }
        return (maxDd, maxW, maxL);
    }

    /// <summary>
    /// GroupBy uses the key strings' default equality, so keys that differ only in case form
    /// separate rows.
    /// </summary>
    private IEnumerable<BreakdownRow> Group(Func<JournalEntry, string> key)
    {
        return _entries.GroupBy(key)
            .Select(g => BuildRow(g.Key, g.ToList()));
    }

    private BreakdownRow BuildRow(string key, IReadOnlyList<JournalEntry> list)
    {
        var wins = list.Where(e => e.Pnl > 0).ToList();
        var losses = list.Where(e => e.Pnl < 0).ToList();
        // Entries for which RMultiple returns null are dropped, so the row's average R is null
        // when none qualify.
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

    /// <summary>
    /// Tries the IANA id first, then the Windows id, and falls back to the machine's local zone
    /// when neither is found.
    /// </summary>
    private static TimeZoneInfo ResolveEasternTzTime()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); } catch { }
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); } catch { }
        return TimeZoneInfo.Local;
    }
}
