using System.Text.Json;
using App.Controls;
using App.Resources;
using Flow.Protocol;

namespace Charting;

/// <summary>A simulated account opened in the terminal: starting balance and fee per side and contract.</summary>
public sealed class PaperAccount
{
    public string Id { get; set; } = StringTable.E();
    public string Name { get; set; } = StringTable.E();
    public double Balance { get; set; }
    public double Fee { get; set; }
    public int Period { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>
/// Keeps the paper accounts (saved beside the prop rule state, opened in the simulator) and turns
/// fills into closed round trips: when a position returns to flat, the trade is queued on the
/// AccountState for its journal entry.
/// </summary>
public sealed class TradeJournal
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly AccountState _state;
    private readonly global::B.AccountFees _fees;
    private readonly Func<SimulatorBackend> _simulator;
    private readonly List<PaperAccount> _accounts = new();
    private readonly Dictionary<(string, string), Open> _open = new();

    private sealed class Open
    {
        public int Side;
        public double Qty, MaxQty, Entry, ExitValue, ExitQty, Fees;
        public long EntryTs;
    }

    public TradeJournal(AccountState state, global::B.AccountFees fees, Func<SimulatorBackend> simulator)
    {
        _state = state;
        _fees = fees;
        _simulator = simulator;
    }

    public static string GetPath() => Path.Combine(Path.GetDirectoryName(TradeManager.GetStatePath())!, "paper-accounts.json");

    public IReadOnlyList<PaperAccount> Accounts { get { lock (_accounts) return _accounts.ToList(); } }

    // ---- paper accounts ------------------------------------------------------

    /// <summary>Opens a paper account and saves the list.</summary>
    public PaperAccount CreateAccount(string name, double balance, double fee, int period, bool enabled)
    {
        PaperAccount account;
        lock (_accounts)
        {
            int n = 1;
            while (_accounts.Any(a => a.Id == "PAPER-" + n)) n++;
            account = new PaperAccount { Id = "PAPER-" + n, Name = name, Balance = balance, Fee = fee, Period = period, Enabled = enabled };
            _accounts.Add(account);
        }
        OpenAccount(account);
        Save();
        return account;
    }

    private void OpenAccount(PaperAccount account)
    {
        _fees.Set(account.Id, account.Fee);
        // The terminal knows the balance of the account it opens before the simulator reports it.
        _state.Apply(new AccountUpdate(account.Id, account.Name, account.Balance, "USD", 0, 0));
        _simulator()?.AddAccount(account.Id, account.Name, account.Balance, account.Fee);
    }

    /// <summary>Opens every paper account in a newly started simulator.</summary>
    public void Attach(SimulatorBackend simulator)
    {
        foreach (var a in Accounts) simulator.AddAccount(a.Id, a.Name, a.Balance, a.Fee);
    }

    /// <summary>True for a paper account's id.</summary>
    public bool IsPaperAccount(string id) { lock (_accounts) return _accounts.Any(x => x.Id == id); }

    /// <summary>Puts a paper account back to its starting balance, flat and without orders.</summary>
    public void ResetAccount(string id)
    {
        var account = Accounts.FirstOrDefault(x => x.Id == id);
        if (account != null) _simulator()?.ResetAccount(id, account.Balance);
    }

    public void Remove(string id)
    {
        lock (_accounts) _accounts.RemoveAll(x => x.Id == id);
        _fees.Remove(id);
        _simulator()?.RemoveAccount(id);
        Save();
    }

    /// <summary>Saves the paper accounts.</summary>
    public void Save()
    {
        var path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(Accounts, Json));
    }

    /// <summary>Loads the saved paper accounts; a missing or unreadable file leaves none.</summary>
    public void Load()
    {
        List<PaperAccount> loaded;
        try { loaded = File.Exists(GetPath()) ? JsonSerializer.Deserialize<List<PaperAccount>>(File.ReadAllText(GetPath()), Json) ?? new() : new(); }
        catch { loaded = new(); }
        lock (_accounts)
        {
            _accounts.Clear();
            _accounts.AddRange(loaded);
        }
        foreach (var a in loaded) _fees.Set(a.Id, a.Fee);
    }

    /// <summary>Final save at shutdown.</summary>
    public void SaveAtShutdown()
    {
        try { Save(); } catch { }
    }

    // ---- round trips -----------------------------------------------------------

    /// <summary>
    /// Follows the position a fill changes. The trade closes when it returns to flat (a fill that
    /// flips it closes one trade and opens the next); its result uses the contract's point value
    /// and the account's fees on both sides.
    /// </summary>
    public void OnFill(Fill f)
    {
        double pointValue;
        lock (_state.SyncRoot)
        {
            var info = _state.GetOrAdd(f.Sym).GetInfo();
            pointValue = info.TickSize > 0 ? info.TickValue / info.TickSize : 1;
        }
        Notification closed = null;
        lock (_open)
        {
            var key = (f.Account, f.Sym);
            double qty = f.Qty;
            if (_open.TryGetValue(key, out var t) && t.Side != f.Side)
            {
                double closing = Math.Min(qty, t.Qty);
                t.ExitValue += closing * f.Px;
                t.ExitQty += closing;
                t.Fees += _fees.For(f.Account, closing);
                t.Qty -= closing;
                qty -= closing;
                if (t.Qty <= 0)
                {
                    _open.Remove(key);
                    double exit = t.ExitValue / t.ExitQty;
                    double points = (exit - t.Entry) * t.Side;
                    closed = new Notification
                    {
                        Account = f.Account, Sym = f.Sym, Side = t.Side, Qty = t.MaxQty, Entry = t.Entry, Exit = exit,
                        EntryTs = t.EntryTs, ExitTs = f.Ts, Points = points, Fees = t.Fees,
                        Pnl = Math.Round(points * pointValue * t.ExitQty - t.Fees, 2),
                    };
                }
            }
            if (qty > 0)
            {
                if (!_open.TryGetValue(key, out t))
                    _open[key] = t = new Open { Side = f.Side, EntryTs = f.Ts };
                t.Entry = (t.Entry * t.Qty + f.Px * qty) / (t.Qty + qty);
                t.Qty += qty;
                t.MaxQty = Math.Max(t.MaxQty, t.Qty);
                t.Fees += _fees.For(f.Account, qty);
            }
        }
        if (closed != null)
            lock (_state.SyncRoot) _state.GetNotifications().Enqueue(closed);
    }
}
