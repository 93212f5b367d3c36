// Stand-in for the Quantower platform API (TradingPlatform.BusinessLayer): Core, the platform's in-memory hub of
// connections, symbols, accounts, orders and positions. Orders are matched against each trade pushed into their
// symbol and filled at its price, raising the events a plug-in listens to. Not a rebuilt platform.
namespace TradingPlatform.BusinessLayer;

public sealed class Connections
{
    private readonly List<Connection> _all = new();
    public Connection[] Connected { get { lock (_all) return _all.Where(c => c.State == ConnectionState.Connected).ToArray(); } }
    public void Add(Connection c) { lock (_all) _all.Add(c); }
}

public sealed class Core
{
    public static Core Instance { get; } = new();

    private readonly object _gate = new();
    private readonly List<Symbol> _symbols = new();
    private readonly List<Account> _accounts = new();
    private readonly List<Order> _orders = new();
    private readonly List<Position> _positions = new();
    private long _nextId;

    /// <summary>
    /// Gives this assembly's own version, not the version of a running Quantower platform.
    /// </summary>
    public Version CurrentVersion => typeof(Core).Assembly.GetName().Version;
    public Connections Connections { get; } = new();
    public Symbol[] Symbols { get { lock (_gate) return _symbols.ToArray(); } }
    public Account[] Accounts { get { lock (_gate) return _accounts.ToArray(); } }
    /// <summary>Working orders; a filled or cancelled order leaves this list and raises OrderRemoved.</summary>
    public Order[] Orders { get { lock (_gate) return _orders.ToArray(); } }
    public Position[] Positions { get { lock (_gate) return _positions.ToArray(); } }

    public event Action<Order> OrderAdded, OrderRemoved;
    /// <summary>Raised when a position opens and each time it changes.</summary>
    public event Action<Position> PositionAdded;
    public event Action<Position> PositionRemoved;
    public event Action<Trade> TradeAdded;

    public void AddSymbol(Symbol s) { lock (_gate) _symbols.Add(s); }
    public void AddAccount(Account a) { lock (_gate) _accounts.Add(a); }

    public List<Symbol> SearchSymbols(SearchSymbolsRequestParameters p) => Symbols.Where(s =>
        (p.ConnectionId is null || s.ConnectionId == p.ConnectionId)
        && s.Name.Contains(p.FilterName ?? "", StringComparison.OrdinalIgnoreCase)).ToList();

    public Symbol[] GetFutureContracts(string root, string exchangeId, string connectionId) => Symbols.Where(s =>
        s.SymbolType == SymbolType.Futures && (connectionId is null || s.ConnectionId == connectionId)
        && string.Equals(s.Root, root, StringComparison.OrdinalIgnoreCase)).ToArray();

    /// <summary>
    /// TimeInForce is ignored, so every order stays working until it fills or is cancelled. In
    /// Quantower the request goes to the broker, and a Day order can expire at the end of the
    /// session.
    /// </summary>
    public TradingOperationResult PlaceOrder(PlaceOrderRequestParameters r)
    {
        if (r.Account is null || r.Symbol is null) return TradingOperationResult.CreateError("account and symbol required");
        if (!(r.Quantity > 0)) return TradingOperationResult.CreateError("quantity must be positive");
        if (r.OrderTypeId is not ("Market" or "Limit" or "Stop" or "StopLimit"))
            return TradingOperationResult.CreateError("unknown order type " + r.OrderTypeId);
        lock (_gate)
        {
            var o = new Order
            {
                Id = "O" + ++_nextId, Account = r.Account, Symbol = r.Symbol, Side = r.Side, OrderTypeId = r.OrderTypeId,
                Comment = r.Comment, TotalQuantity = r.Quantity, Price = r.Price, TriggerPrice = r.TriggerPrice,
                Status = OrderStatus.Opened, LastUpdateTime = DateTime.UtcNow, StopLoss = r.StopLoss, TakeProfit = r.TakeProfit,
            };
            _orders.Add(o);
            OrderAdded?.Invoke(o);
            TryFill(o);
            return TradingOperationResult.CreateSuccess(o.Id);
        }
    }

    public TradingOperationResult ModifyOrder(ModifyOrderRequestParameters r)
    {
        var o = r.Order;
        lock (_gate)
        {
            if (!_orders.Contains(o)) return TradingOperationResult.CreateError("order " + o.Id + " is not working");
            if (!(r.Quantity > o.FilledQuantity)) return TradingOperationResult.CreateError("quantity must exceed the filled quantity");
            (o.TotalQuantity, o.Price, o.TriggerPrice) = (r.Quantity, r.Price, r.TriggerPrice);
            o.RaiseUpdated();
            TryFill(o);
            return TradingOperationResult.CreateSuccess(o.Id);
        }
    }

    public TradingOperationResult CancelOrder(Order o, string sendingSource)
    {
        lock (_gate)
        {
            if (!_orders.Remove(o)) return TradingOperationResult.CreateError("order " + o.Id + " is not working");
            o.Status = OrderStatus.Cancelled;
            o.RaiseUpdated();
            OrderRemoved?.Invoke(o);
            return TradingOperationResult.CreateSuccess(o.Id);
        }
    }

    public TradingOperationResult ClosePosition(Position p, double quantity) => PlaceOrder(new PlaceOrderRequestParameters
    {
        Account = p.Account, Symbol = p.Symbol, Side = p.Side == Side.Buy ? Side.Sell : Side.Buy,
        Quantity = quantity, OrderTypeId = "Market", Comment = "close",
    });

    /// <summary>Money per whole point of price.</summary>
    internal static double PointValue(Symbol s) => s.TickSize > 0 && s.TickCost > 0 ? s.TickCost / s.TickSize : 1;

    /// <summary>Called after each trade on the symbol: every working order on it that the price reaches fills.</summary>
    internal void Match(Symbol s)
    {
        lock (_gate)
            foreach (var o in _orders.Where(o => o.Symbol == s).ToArray())
                if (_orders.Contains(o)) TryFill(o);
    }

    private void TryFill(Order o)
    {
        double px = o.Symbol.Last;
        if (!(px > 0)) return;
        bool buy = o.Side == Side.Buy;
        if (o.OrderTypeId is "Stop" or "StopLimit" && !o.Triggered)
            o.Triggered = buy ? px >= o.TriggerPrice : px <= o.TriggerPrice;
        bool go = o.OrderTypeId switch
        {
            "Market" => true,
            "Stop" => o.Triggered,
            _ => (o.OrderTypeId == "Limit" || o.Triggered) && (buy ? px <= o.Price : px >= o.Price),
        };
        if (!go) return;
        // The whole remaining quantity fills at once at the last trade price, whatever that
        // trade's size, so an order never becomes PartiallyFilled here. Live Quantower orders are
        // filled by the broker and can fill in parts.
        double qty = o.RemainingQuantity;
        (o.FilledQuantity, o.AverageFillPrice, o.Status) = (o.TotalQuantity, px, OrderStatus.Filled);
        _orders.Remove(o);
        o.RaiseUpdated();
        TradeAdded?.Invoke(new Trade
        {
            Id = "T" + ++_nextId, Account = o.Account, Symbol = o.Symbol, OrderId = o.Id, Side = o.Side,
            Quantity = qty, Price = px, DateTime = DateTime.UtcNow,
        });
        Book(o.Account, o.Symbol, buy ? qty : -qty, px);
        OrderRemoved?.Invoke(o);
        if (o.Oco is { } other && _orders.Contains(other)) CancelOrder(other, "OCO");
        Protect(o, px);
    }

    /// <summary>Places the stop-loss and take-profit of a filled order as a one-cancels-other pair.</summary>
    private void Protect(Order o, double px)
    {
        int away = o.Side == Side.Buy ? -1 : 1;
        double Level(SlTpHolder h, int dir) => h.PriceMeasurement == PriceMeasurement.Offset ? px + dir * h.Price * o.Symbol.TickSize : h.Price;
        Order Place(string type, double price, double trigger)
        {
            var id = PlaceOrder(new PlaceOrderRequestParameters
            {
                Account = o.Account, Symbol = o.Symbol, Side = o.Side == Side.Buy ? Side.Sell : Side.Buy, Quantity = o.TotalQuantity,
                OrderTypeId = type, Price = price, TriggerPrice = trigger, Comment = o.Comment,
            }).OrderId;
            return _orders.FirstOrDefault(x => x.Id == id);
        }
        var sl = o.StopLoss is { } s ? Place("Stop", 0, Level(s, away)) : null;
        var tp = o.TakeProfit is { } t ? Place("Limit", Level(t, -away), 0) : null;
        if (sl is not null && tp is not null) (sl.Oco, tp.Oco) = (tp, sl);
    }

    /// <summary>Nets a fill into the account's position on the symbol; the closed part's profit goes to the balance.</summary>
    private void Book(Account a, Symbol s, double delta, double px)
    {
        var p = _positions.FirstOrDefault(x => x.Account == a && x.Symbol == s);
        double cur = p is null ? 0 : p.Side == Side.Buy ? p.Quantity : -p.Quantity, next = cur + delta;
        if (cur != 0 && Math.Sign(cur) != Math.Sign(delta))
            a.Balance += Math.Min(Math.Abs(cur), Math.Abs(delta)) * (px - p.OpenPrice) * Math.Sign(cur) * PointValue(s);
        if (next == 0)
        {
            _positions.Remove(p);
            PositionRemoved?.Invoke(p);
            return;
        }
        if (p is null) _positions.Add(p = new Position { Id = "P" + ++_nextId, Account = a, Symbol = s, OpenPrice = px });
        else if (Math.Sign(next) != Math.Sign(cur)) p.OpenPrice = px;
        else if (Math.Abs(next) > Math.Abs(cur)) p.OpenPrice = (p.OpenPrice * Math.Abs(cur) + px * Math.Abs(delta)) / Math.Abs(next);
        (p.Side, p.Quantity) = (next > 0 ? Side.Buy : Side.Sell, Math.Abs(next));
        PositionAdded?.Invoke(p);
    }
}
