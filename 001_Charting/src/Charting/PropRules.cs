using System.Text.Json;
using App.Resources;
using Flow.Core;
using Flow.Protocol;

namespace Charting;

/// <summary>
/// Prop-firm rule state of every account (high-water marks, session start, traded days, day
/// results), fed by balance observations and fills, saved to and loaded from one JSON file.
/// </summary>
public sealed class PropRules
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public Dictionary<string, PropAccountState> Accounts { get; private set; } = new();

    /// <summary>Sessions are counted by calendar day in UTC.</summary>
    private static DateTime DayOf(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).UtcDateTime.Date;

    /// <summary>The account's state, created from the balance when it has none.</summary>
    public PropAccountState StateFor(string account, PropPlan plan, double balance)
    {
        if (!Accounts.TryGetValue(account, out var s))
        {
            double start = balance > 0 ? balance : plan.StartBalance;
            Accounts[account] = s = new PropAccountState
            {
                PeakEod = start, PeakEquity = start, SessionStartBalance = start, LastBalance = start, SessionDay = DateTime.UtcNow.Date,
            };
        }
        return s;
    }

    /// <summary>
    /// Takes in the account's balance and open P&amp;L. A new day closes the last session: its result
    /// is kept, its closing balance may raise the end-of-day peak, and it starts the new session.
    /// </summary>
    public void Observe(string account, PropPlan plan, double balance, double openPnl, long nowMs)
    {
        var s = StateFor(account, plan, balance);
        var day = DayOf(nowMs);
        if (day > s.SessionDay)
        {
            if (s.TradedDays.Contains(s.SessionDay)) s.DayResults[s.SessionDay] = s.LastBalance - s.SessionStartBalance;
            s.PeakEod = Math.Max(s.PeakEod, s.LastBalance);
            s.SessionStartBalance = s.LastBalance;
            s.SessionDay = day;
        }
        s.LastBalance = balance;
        s.PeakEquity = Math.Max(s.PeakEquity, balance + openPnl);
    }

    /// <summary>Counts the fill's day as a traded day.</summary>
    public void OnFill(string account, long ts)
    {
        if (!Accounts.TryGetValue(account, out var s)) return;
        var day = DayOf(ts);
        if (!s.TradedDays.Contains(day)) s.TradedDays.Add(day);
    }

    public RiskMonitor Evaluate(string account, PropPlan plan, double balance, double openPnl) =>
        new(plan, StateFor(account, plan, balance), balance, openPnl);

    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Accounts, Json));
    }

    /// <summary>Loads the saved state; a missing or unreadable file leaves it empty.</summary>
    public void Load(string path)
    {
        try
        {
            if (File.Exists(path))
                Accounts = JsonSerializer.Deserialize<Dictionary<string, PropAccountState>>(File.ReadAllText(path), Json) ?? new();
        }
        catch { Accounts = new(); }
    }
}

/// <summary>
/// One account measured against its prop plan (also named PropEvaluation). Equity is balance plus
/// open P&amp;L; the drawdown floor trails the high-water mark (best end-of-day balance for an "EOD"
/// plan, best equity otherwise) by the plan's drawdown, and stops rising at TrailStopsAt.
/// </summary>
public sealed class RiskMonitor
{
    private readonly PropPlan _plan;
    private readonly PropAccountState _s;
    private readonly double _balance, _open;

    public RiskMonitor(PropPlan plan, PropAccountState state, double balance, double openPnl)
    {
        _plan = plan;
        _s = state;
        _balance = balance;
        _open = openPnl;
    }

    private double Equity => _balance + _open;
    private bool IsEod => string.Equals(_plan.DrawdownType, "EOD", StringComparison.OrdinalIgnoreCase);
    private double High => IsEod ? Math.Max(_s.PeakEod, _plan.StartBalance) : Math.Max(Math.Max(_s.PeakEquity, Equity), _plan.StartBalance);

    public PropPlan Plan() => _plan;
    public PropPlan GetFirm() => _plan;

    public double Balance() => _balance;
    public double GetBalance() => _balance;
    public double ActiveAccountOpenPnl() => _open;

    public bool DrawdownFloorLocked() => _plan.TrailStopsAt > 0 && High - _plan.Drawdown >= _plan.TrailStopsAt;

    /// <summary>Equity level at which the account fails.</summary>
    public double DrawdownFloor() => DrawdownFloorLocked() ? _plan.TrailStopsAt : High - _plan.Drawdown;

    /// <summary>The drawdown now allowed from the high-water mark (less than the plan's once the floor is locked).</summary>
    public double DrawdownLimit() => High - DrawdownFloor();
    public double GetDrawdownLimit() => DrawdownLimit();

    /// <summary>How far equity may still fall before the floor.</summary>
    public double GetDrawdownRoom() => Equity - DrawdownFloor();

    public double BalanceDrawdownFromHigh() => Math.Max(0, High - Equity);
    public double TotalDrawdownCap() => _plan.Drawdown;
    /// <summary>Share of the allowed drawdown used, in percent.</summary>
    public double TotalDrawdownUsed() => DrawdownLimit() > 0 ? Math.Clamp(BalanceDrawdownFromHigh() / DrawdownLimit() * 100, 0, 100) : 0;

    /// <summary>Progress toward the profit target, 1 at the target.</summary>
    public double PnlTowardTarget() => _plan.ProfitTarget > 0 ? (Equity - _plan.StartBalance) / _plan.ProfitTarget : 0;

    /// <summary>Today's result: equity against the session's starting balance.</summary>
    public double PnlCurrentDay() => Equity - _s.SessionStartBalance;

    /// <summary>What may still be lost today; infinite without a daily limit.</summary>
    public double RemainingDaily() => _plan.DailyLossLimit > 0 ? _plan.DailyLossLimit + PnlCurrentDay() : double.PositiveInfinity;
    public double GetDailyLossRoom() => RemainingDaily();

    /// <summary>Days with at least one fill.</summary>
    public int TradedDays() => _s.TradedDays.Count;
    public int MinTradingDays() => _plan.MinTradingDays;

    /// <summary>The best day's share of the total profit, or null while there is no profit.</summary>
    public double? ConsistencyRatio()
    {
        var days = _s.DayResults.Values.Append(_balance - _s.SessionStartBalance).ToList();
        double total = Equity - _plan.StartBalance;
        return total > 0 ? Math.Max(0, days.Max()) / total : null;
    }

    /// <summary>
    /// Failed at or below the floor; breached when today's loss reached the daily limit; passed once
    /// the target, the trading days and the consistency rule are all met; else pending.
    /// </summary>
    public PropStatus Status()
    {
        if (Equity <= DrawdownFloor()) return PropStatus.Failed;
        if (_plan.DailyLossLimit > 0 && RemainingDaily() <= 0) return PropStatus.Breached;
        bool consistent = _plan.ConsistencyPct <= 0 || (ConsistencyRatio() ?? 1) * 100 <= _plan.ConsistencyPct;
        if (PnlTowardTarget() >= 1 && TradedDays() >= _plan.MinTradingDays && consistent) return PropStatus.Passed;
        return PropStatus.Pending;
    }

    public string StatusText() => Status() switch
    {
        PropStatus.Failed => $"FAILED · equity {Equity:0.00} at or below floor {DrawdownFloor():0.00}",
        PropStatus.Breached => $"DAILY LIMIT · {PnlCurrentDay():0.00} today of -{_plan.DailyLossLimit:0.00}",
        PropStatus.Passed => $"PASSED · {Equity - _plan.StartBalance:0.00} of {_plan.ProfitTarget:0.00}",
        _ => $"PENDING · {Equity - _plan.StartBalance:0.00} of {_plan.ProfitTarget:0.00}, {TradedDays()} of {_plan.MinTradingDays} days",
    };
}
