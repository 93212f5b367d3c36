using App.Resources;

namespace Flow.Core;

/// <summary>
/// One prop-firm evaluation plan. An account takes the plan whose AccountMatch is contained in its
/// name or id; an empty match never applies.
/// </summary>
public sealed class PropPlan
{
    public string Name { get; set; } = StringTable.E();
    public string AccountMatch { get; set; } = "";
    public double StartBalance { get; set; } = 50000;
    public double ProfitTarget { get; set; } = 3000;
    /// <summary>Allowed drop below the high-water mark.</summary>
    public double Drawdown { get; set; } = 2000;
    /// <summary>"EOD": the high-water mark is the best end-of-day balance; anything else trails the best equity.</summary>
    public string DrawdownType { get; set; } = StringTable.acB();
    /// <summary>Highest level the drawdown floor may reach; 0 lets it trail without end.</summary>
    public double TrailStopsAt { get; set; } = 50000;
    public double DailyLossLimit { get; set; }
    /// <summary>Largest share of the total profit one day may hold, in percent; 0 turns the rule off.</summary>
    public double ConsistencyPct { get; set; }
    public int MinTradingDays { get; set; }
}

/// <summary>Per-account prop rule state; persisted by PropRules.</summary>
public sealed class PropAccountState
{
    /// <summary>Set once the peak or session start was entered by hand; prop limits count only then.</summary>
    public bool Confirmed { get; set; }
    /// <summary>Best end-of-day balance.</summary>
    public double PeakEod { get; set; }
    /// <summary>Best equity seen (balance plus open P&amp;L).</summary>
    public double PeakEquity { get; set; }
    public double SessionStartBalance { get; set; }
    public double LastBalance { get; set; }
    public DateTime SessionDay { get; set; }
    /// <summary>Closed sessions: day → result.</summary>
    public Dictionary<DateTime, double> DayResults { get; set; } = new();
    public List<DateTime> TradedDays { get; set; } = new();
}

public enum PropStatus
{
    Pending,
    Passed,
    Breached,
    Failed
}

/// <summary>State of the link to a bridge.</summary>
public enum LinkStatus
{
    Disconnected,
    Connecting,
    Connected,
    /// <summary>The bridge refused the handshake or the link broke before a Welcome arrived.</summary>
    Crashed,
    /// <summary>The name the splash and the start use for <see cref="Crashed"/>.</summary>
    Error = Crashed
}
