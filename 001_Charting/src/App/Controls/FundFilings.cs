/*
 * Turns the service's JSON into fund reports, filer lists and filings, and derives from a filer's
 * filings a ranked list of positions compared with earlier filings, plus a summary of that list.
 * ParseFilings sorts filings newest first, and Compare relies on that order: it ranks the newest
 * filing's lines by value and looks each one up by CUSIP and put/call label in the older filings.
 * Summarize reads only the resulting Position list. The fund readers turn missing or mistyped
 * fields into empty strings, NaN or default dates, while PositioningReport.Parse throws when its
 * required fields are absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace App.Controls;

/// <summary>
/// Fund filings: a fund's reported holdings (net assets, returns, flows) and the quarterly
/// positions of institutional filers, compared with the filer's earlier filings.
/// </summary>
public static class FundFilings
{
    public sealed record Filer(string Id, string Name, DateTime PeriodDate, DateTime FiledDate)
    {
        public string GetId() => Id;
        public string GetName() => Name;
        public DateTime GetPeriodDate() => PeriodDate;
        public DateTime GetFiledDate() => FiledDate;
    }

    /// <summary>
    /// One holding of a fund. Numeric fields are NaN when the JSON lacks them or holds a
    /// non-number, and text fields are then empty strings.
    /// </summary>
    public sealed record Holding(string Name, string Title, double Balance, string Units, double Value, double PercentOfAssets,
        string AssetCategory, string IssuerCategory, string Country)
    {
        public string GetName() => Name;
        public string GetTitle() => Title;
        public double GetBalance() => Balance;
        public string GetUnits() => Units;
        public double GetValue() => Value;
        public double GetPercentOfAssets() => PercentOfAssets;
        public string GetAssetCategory() => AssetCategory;
        public string GetIssuerCategory() => IssuerCategory;
        public string GetCountry() => Country;
    }

    /// <summary>
    /// Returns holds three monthly figures per class, and Flows holds one triple per entry; both
    /// keep the JSON order.
    /// </summary>
    public sealed record Fund(string Name, string Ticker, string FilerName, DateTime PeriodDate, DateTime FiledDate, double NetAssets,
        double TotalAssets, List<Holding> Holdings, List<(string Class, double Month1, double Month2, double Month3)> Returns,
        List<(double Sales, double Reinvested, double Redeemed)> Flows)
    {
        public string GetName() => Name;
        public string GetTicker() => Ticker;
        public string GetFilerName() => FilerName;
        public DateTime GetPeriodDate() => PeriodDate;
        public DateTime GetFiledDate() => FiledDate;
        public double GetNetAssets() => NetAssets;
        public double GetTotalAssets() => TotalAssets;
        /// <summary>Largest first.</summary>
        public List<Holding> GetHoldings() => Holdings;
        public List<(string Class, double Month1, double Month2, double Month3)> GetReturns() => Returns;
        public List<(double Sales, double Reinvested, double Redeemed)> GetFlows() => Flows;
    }

    /// <summary>One line of a filer's filing as reported.</summary>
    public sealed record Line(string Issuer, string Title, string Cusip, double Value, double Shares, string ShareType, string PutCall);

    /// <summary>A filing's line compared with the filer's earlier filings.</summary>
    public sealed record Position(int Rank, Line Line, double Weight, double PreviousShares, double PreviousValue, DateTime FirstSeen)
    {
        public int GetRank() => Rank;
        public string GetIssuer() => Line.Issuer;
        public string GetTitle() => Line.Title;
        public double GetShares() => Line.Shares;
        public string GetShareType() => Line.ShareType;
        public string GetPutCall() => Line.PutCall;
        public double GetValue() => Line.Value;
        public double GetWeight() => Weight;
        public DateTime GetFirstSeen() => FirstSeen;
        /// <summary>
        /// Compare gives a line that is missing from the previous filing PreviousShares 0, so such
        /// a line counts as new, as does one whose earlier share count was zero.
        /// </summary>
        public bool IsNew() => PreviousShares <= 0;
        /// <summary>
        /// A line counts as increased only when it existed before. For the two members below: 150
        /// shares now against 100 before gives GetChange 150/100 - 1 = 0.5, and values of 3000 now
        /// and 1500 before give GetPriceRatio (3000/150)/(1500/100) = 20/15 ≈ 1.33.
        /// </summary>
        public bool IsIncreased() => PreviousShares > 0 && Line.Shares > PreviousShares;
        /// <summary>Change of the share count against the previous filing; NaN for a new position.</summary>
        public double GetChange() => PreviousShares > 0 ? Line.Shares / PreviousShares - 1 : double.NaN;
        /// <summary>Price per share now over the previous filing's; NaN when either is unknown.</summary>
        public double GetPriceRatio() => PreviousShares > 0 && PreviousValue > 0 && Line.Shares > 0
            ? Line.Value / Line.Shares / (PreviousValue / PreviousShares) : double.NaN;
    }

    /// <summary>
    /// Compare treats index 0 of a filing list as the newest and index 1 as the previous filing,
    /// which is the order ParseFilings produces.
    /// </summary>
    public sealed record Filing(DateTime PeriodDate, DateTime FiledDate, List<Line> Lines);

    public static bool IsOption(string putCall) => !string.IsNullOrWhiteSpace(putCall);

    /// <summary>
    /// Normalizes the label so that differently written labels match; for example " call" becomes
    /// "CALL". Plain positions get an empty label.
    /// </summary>
    public static string PutCallLabel(string putCall) => IsOption(putCall) ? putCall.Trim().ToUpperInvariant() : "";

    /// <summary>
    /// This is the matching key across filings. A share line and an option line on the same CUSIP
    /// stay apart, as "X|" versus "X|PUT".
    /// </summary>
    private static string Key(Line l) => l.Cusip + "|" + PutCallLabel(l.PutCall);

    /// <summary>Positions of the newest filing (filings newest first), ranked by value.</summary>
    public static List<Position> Compare(IReadOnlyList<Filing> filings)
    {
        if (filings.Count == 0) return new();
        var total = filings[0].Lines.Sum(l => l.Value);
        // Builds one lookup per filing, keyed as Key does. When a filing repeats a key, only the
        // first line with that key is used for comparison.
        var byFiling = filings.Select(f => f.Lines.GroupBy(Key).ToDictionary(g => g.Key, g => g.First())).ToList();
        // OrderByDescending keeps the filing's order among equal values, so tied lines rank in the
        // order reported. n is the zero-based position in that order.
        return filings[0].Lines.OrderByDescending(l => l.Value).Select((l, n) =>
        {
            var key = Key(l);
            // Only the filing just before the newest supplies the previous shares and value. With
            // a single filing, every position has none and is new.
            var prev = byFiling.Count > 1 && byFiling[1].TryGetValue(key, out var p) ? p : null;
            // The first filing of the unbroken run of filings that hold the line.
            var first = 0;
            while (first + 1 < filings.Count && byFiling[first + 1].ContainsKey(key)) first++;
            // Rank is one-based, and the weight is 0 when the total is not positive. FirstSeen
            // example: with filings Q4, Q3, Q2, Q1 and the key present in Q3 and Q1 but not Q2,
            // the walk stops at Q3 and returns Q3's period date.
            return new Position(n + 1, l, total > 0 ? l.Value / total : 0, prev?.Shares ?? 0, prev?.Value ?? 0, filings[first].PeriodDate);
        }).ToList();
    }

    public sealed class Summary
    {
        internal double value, previous, concentration, topWeight, options, turnover;
        internal int count, newCount;
        /// <summary>
        /// byClass and byType hold percents of the total value, while byBucket holds summed values.
        /// </summary>
        internal List<(string, double)> byClass = new(), byType = new(), byBucket = new();
        public double GetValue() => value;
        public double GetPreviousValue() => previous;
        public int GetPositionCount() => count;
        public int GetNewCount() => newCount;
        /// <summary>Sum of squared weights (1 = one position holds all).</summary>
        public double GetConcentration() => concentration;
        /// <summary>The number of equal positions with the same concentration.</summary>
        public double GetEffectiveCount() => concentration > 0 ? 1 / concentration : 0;
        public double GetTopWeight() => topWeight;
        /// <summary>Share of the value held in options, in percent.</summary>
        public double GetOptionsShare() => value > 0 ? options / value * 100 : 0;
        /// <summary>Options value against the value of the other positions, in percent.</summary>
        public double GetOptionsNotional() => value - options > 0 ? options / (value - options) * 100 : 0;
        /// <summary>Value bought or sold since the previous filing, at today's prices, in percent of the value.</summary>
        public double GetTurnover() => turnover;
        public List<(string, double)> GetByClass() => byClass;
        public List<(string, double)> GetByType() => byType;
        /// <summary>Value held by rank band (1-10, 11-25, 26-50, 51-100, above).</summary>
        public List<(string, double)> GetByBucket() => byBucket;
    }

    /// <summary>
    /// Ranks and weights are taken as Compare set them. A filtered list therefore keeps the weights
    /// and ranks of the full filing.
    /// </summary>
    public static Summary Summarize(IReadOnlyList<Position> positions)
    {
        var s = new Summary { count = positions.Count };
        s.value = positions.Sum(p => p.GetValue());
        s.previous = positions.Sum(p => p.PreviousValue);
        s.newCount = positions.Count(p => p.IsNew());
        // Example: two positions weighted 0.5 each give 0.25 + 0.25 = 0.5, which is an effective
        // count of 2.
        s.concentration = positions.Sum(p => p.Weight * p.Weight);
        s.topWeight = positions.Count > 0 ? positions.Max(p => p.Weight) : 0;
        // Both the options share and the options notional derive from this sum. With options at 10
        // and a total value of 110, the share is 10/110 ≈ 9.1% and the notional is 10/100 = 10%.
        s.options = positions.Where(p => IsOption(p.GetPutCall())).Sum(p => p.GetValue());
        // Multiplies the share change by today's price per share. For example, 100 shares now
        // against 60 before, with a value of 2000, trades 40 × 20 = 800. A new position counts in
        // full, and a line with no shares adds nothing.
        var traded = positions.Sum(p => p.GetShares() > 0 ? Math.Abs(p.GetShares() - p.PreviousShares) * p.GetValue() / p.GetShares() : 0);
        s.turnover = s.value > 0 ? traded / s.value * 100 : 0;
        // Groups positions by the given label and gives each group its percent of the total value,
        // largest first. All percents are 0 when the total is not positive.
        List<(string, double)> Shares(Func<Position, string> key) => positions.GroupBy(key)
            .Select(g => (g.Key, s.value > 0 ? g.Sum(p => p.GetValue()) / s.value * 100 : 0)).OrderByDescending(g => g.Item2).ToList();
        s.byClass = Shares(p => p.GetTitle());
        s.byType = Shares(p => IsOption(p.GetPutCall()) ? PutCallLabel(p.GetPutCall()) : p.GetShareType());
        int[] bands = { 10, 25, 50, 100 };
        // FindIndex gives the first band the rank fits under, or -1 for ranks above 100. Sorting
        // -1 as int.MaxValue puts that group last, and only bands that hold positions appear.
        s.byBucket = positions.GroupBy(p => Array.FindIndex(bands, b => p.Rank <= b)).OrderBy(g => g.Key < 0 ? int.MaxValue : g.Key)
            .Select(g => (g.Key < 0 ? $"{bands[^1] + 1}+" : $"{(g.Key == 0 ? 1 : bands[g.Key - 1] + 1)}-{bands[g.Key]}", g.Sum(p => p.GetValue()))).ToList();
        return s;
    }

    // ----- reading the service's JSON -----

    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Missing or non-numeric values become NaN, so any sum that includes them also becomes NaN.
    /// </summary>
    private static double Num(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.NaN;

    /// <summary>
    /// Parses with the invariant culture; a missing or unreadable date becomes default(DateTime).
    /// </summary>
    private static DateTime Date(JsonElement e, string name) => DateTime.TryParse(Str(e, name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) ? d : default;

    private static IEnumerable<JsonElement> Items(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Holdings are sorted by value, largest first, with NaN values sorting as 0. Returns and flows
    /// keep the JSON order.
    /// </summary>
    public static Fund ParseFund(JsonElement e) => new(Str(e, "name"), Str(e, "ticker"), Str(e, "filer"), Date(e, "period"), Date(e, "filed"),
        Num(e, "netAssets"), Num(e, "totalAssets"),
        Items(e, "holdings").Select(h => new Holding(Str(h, "name"), Str(h, "title"), Num(h, "balance"), Str(h, "units"), Num(h, "value"),
            Num(h, "pct"), Str(h, "assetCat"), Str(h, "issuerCat"), Str(h, "country"))).OrderByDescending(h => double.IsNaN(h.Value) ? 0 : h.Value).ToList(),
        Items(e, "returns").Select(r => (Str(r, "class"), Num(r, "month1"), Num(r, "month2"), Num(r, "month3"))).ToList(),
        Items(e, "flows").Select(f => (Num(f, "sales"), Num(f, "reinvested"), Num(f, "redeemed"))).ToList());

    /// <summary>
    /// Expects a JSON array; EnumerateArray throws InvalidOperationException for any other kind.
    /// </summary>
    public static List<Filer> ParseFilers(JsonElement e) =>
        e.EnumerateArray().Select(f => new Filer(Str(f, "id"), Str(f, "name"), Date(f, "period"), Date(f, "filed"))).ToList();

    /// <summary>A filer's filings, newest first.</summary>
    public static List<Filing> ParseFilings(JsonElement e) => e.EnumerateArray()
        .Select(f => new Filing(Date(f, "period"), Date(f, "filed"), Items(f, "positions").Select(l => new Line(Str(l, "issuer"), Str(l, "title"),
            Str(l, "cusip"), Num(l, "value"), Num(l, "shares"), Str(l, "shareType"), Str(l, "putCall"))).ToList()))
        .OrderByDescending(f => f.PeriodDate).ToList();
}

/// <summary>A positioning report: open interest and the long and short positions of each trader group by date.</summary>
public sealed class PositioningReport
{
    /// <summary>
    /// Longs and Shorts are indexed like the report's groups. Parse keeps only rows with at least
    /// one entry per group.
    /// </summary>
    public sealed record Row(DateTime Date, double OpenInterest, double[] Longs, double[] Shorts)
    {
        public DateTime GetDate() => Date;
        public double GetOpenInterest() => OpenInterest;
        public double[] GetLongs() => Longs;
        public double[] GetShorts() => Shorts;
    }

    private readonly string name;
    private readonly string[] groups;
    private readonly List<Row> rows;

    public PositioningReport(string name, string[] groups, List<Row> rows) { this.name = name; this.groups = groups; this.rows = rows; }

    public string GetName() => name;
    public string[] GetGroups() => groups;
    /// <summary>Oldest first.</summary>
    public List<Row> GetRows() => rows;

    /// <summary>
    /// Unlike the fund readers, this parser throws instead of defaulting when groups, rows, a date
    /// or the open interest are missing. Only name, longs and shorts may be absent.
    /// </summary>
    public static PositioningReport Parse(JsonElement e)
    {
        static double[] Nums(JsonElement r, string n) => r.TryGetProperty(n, out var a) ? a.EnumerateArray().Select(x => x.GetDouble()).ToArray() : Array.Empty<double>();
        var groups = e.GetProperty("groups").EnumerateArray().Select(g => g.GetString() ?? "").ToArray();
        // Dates parse with the invariant culture. Rows that lack an entry for some group are
        // discarded, and the remaining rows are sorted oldest first.
        var rows = e.GetProperty("rows").EnumerateArray()
            .Select(r => new Row(DateTime.Parse(r.GetProperty("date").GetString()!, System.Globalization.CultureInfo.InvariantCulture),
                r.GetProperty("openInterest").GetDouble(), Nums(r, "longs"), Nums(r, "shorts")))
            .Where(r => r.Longs.Length >= groups.Length && r.Shorts.Length >= groups.Length).OrderBy(r => r.Date).ToList();
        return new PositioningReport(e.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "", groups, rows);
    }
}
