// Stand-in for the platform's trading API (ATAS.DataFeedsCore). TradingManager keeps orders, the position and
// the trades in memory and fills working orders at the price the chart feeds it.
namespace ATAS.DataFeedsCore;

public enum OrderDirections { Buy, Sell }
public enum OrderTypes { Market, Limit, Stop, StopLimit }
public enum OrderStates { None, Active, Done, Failed }

public sealed class Security
{
    public string Code { get; set; }
    public string Instrument { get; set; }
    public string Exchange { get; set; }
    public decimal TickSize { get; set; }
    public decimal TickCost { get; set; }
}

public sealed class Portfolio
{
    public string AccountID { get; set; }
    public string FcmId { get; set; }
    public decimal Balance { get; set; }
    public string Currency { get; set; }
    public decimal OpenPnL { get; set; }
    public decimal ClosedPnL { get; set; }
}

public sealed class Order
{
    public string Id { get; set; }
    public string AccountID { get; set; }
    public Portfolio Portfolio { get; set; }
    public Security Security { get; set; }
    public OrderDirections Direction { get; set; }
    public OrderTypes Type { get; set; }
    public decimal QuantityToFill { get; set; }
    public decimal Unfilled { get; set; }
    public decimal Price { get; set; }
    public decimal TriggerPrice { get; set; }
    public string OCOGroup { get; set; }
    public string Comment { get; set; }
    public OrderStates State { get; set; }
    public bool Canceled { get; set; }
    public DateTime Time { get; set; }
    public Order Clone() => (Order)MemberwiseClone();
}

public sealed class Position
{
    public string AccountID { get; set; }
    public Portfolio Portfolio { get; set; }
    public Security Security { get; set; }
    public decimal Volume { get; set; }
    public decimal AveragePrice { get; set; }
    public decimal UnrealizedPnL { get; set; }
}

public sealed class MyTrade
{
    public string Id { get; set; }
    public string OrderId { get; set; }
    public Order Order { get; set; }
    public string AccountID { get; set; }
    public Portfolio Portfolio { get; set; }
    public Security Security { get; set; }
    public OrderDirections OrderDirection { get; set; }
    public DateTime Time { get; set; }
    public decimal Price { get; set; }
    public decimal Volume { get; set; }
}

public interface ITradingManager
{
    Security Security { get; }
    Portfolio Portfolio { get; }
    IEnumerable<Order> Orders { get; }
    Position Position { get; }
    IEnumerable<MyTrade> MyTrades { get; }
    Task OpenOrderAsync(Order order, bool a, bool b, bool c);
    Task ModifyOrderAsync(Order order, Order changed, bool a, bool b);
    Task CancelOrderAsync(Order order, bool a, bool b);
    Task ClosePositionAsync(Position position, bool a, bool b);
}

public sealed class TradingManager : ITradingManager
{
    private readonly object _gate = new();
    private readonly List<Order> _orders = new();
    private readonly List<MyTrade> _trades = new();
    private long _ids;
    private decimal _last;
    private DateTime _lastTime;

    public TradingManager(Security security, Portfolio portfolio)
    {
        Security = security;
        Portfolio = portfolio;
        Position = new Position { Security = security, Portfolio = portfolio, AccountID = portfolio.AccountID };
    }

    public Security Security { get; }
    public Portfolio Portfolio { get; }
    public Position Position { get; }
    public IEnumerable<Order> Orders { get { lock (_gate) return _orders.ToArray(); } }
    public IEnumerable<MyTrade> MyTrades { get { lock (_gate) return _trades.ToArray(); } }

    public event Action<Order> NewOrder, OrderChanged;
    public event Action<Order, string> OrderRegisterFailed;
    public event Action<MyTrade> NewMyTrade;
    public event Action<Position> PositionChanged;

    /// <summary>The chart's last price: working orders that it reaches are filled.</summary>
    public void SetPrice(decimal price, DateTime time)
    {
        lock (_gate)
        {
            _last = price;
            _lastTime = time;
            foreach (var o in _orders.Where(o => o.State == OrderStates.Active).ToArray())
                TryFill(o);
            Position.UnrealizedPnL = Position.Volume * (price - Position.AveragePrice) * PointValue();
            Portfolio.OpenPnL = Position.UnrealizedPnL;
        }
    }

    public Task OpenOrderAsync(Order order, bool a, bool b, bool c)
    {
        lock (_gate)
        {
            order.Id = string.IsNullOrEmpty(order.Id) ? (++_ids).ToString() : order.Id;
            order.Portfolio ??= Portfolio;
            order.Security ??= Security;
            order.AccountID = order.Portfolio.AccountID;
            order.Time = _lastTime == default ? DateTime.UtcNow : _lastTime;
            order.Unfilled = order.QuantityToFill;
            _orders.Add(order);
            string error = order.QuantityToFill <= 0 ? "quantity must be positive"
                : order.Type is OrderTypes.Limit or OrderTypes.StopLimit && order.Price <= 0 ? "limit price missing"
                : order.Type is OrderTypes.Stop or OrderTypes.StopLimit && order.TriggerPrice <= 0 ? "trigger price missing"
                : null;
            if (error != null)
            {
                order.State = OrderStates.Failed;
                OrderRegisterFailed?.Invoke(order, error);
                return Task.FromException(new InvalidOperationException(error));
            }
            order.State = OrderStates.Active;
            NewOrder?.Invoke(order);
            TryFill(order);
        }
        return Task.CompletedTask;
    }

    public Task ModifyOrderAsync(Order order, Order changed, bool a, bool b)
    {
        lock (_gate)
        {
            if (order.State != OrderStates.Active)
                return Task.FromException(new InvalidOperationException("order is not working"));
            decimal filled = order.QuantityToFill - order.Unfilled;
            if (changed.QuantityToFill <= filled)
                return Task.FromException(new InvalidOperationException("quantity below the filled part"));
            order.QuantityToFill = changed.QuantityToFill;
            order.Unfilled = changed.QuantityToFill - filled;
            order.Price = changed.Price;
            order.TriggerPrice = changed.TriggerPrice;
            OrderChanged?.Invoke(order);
            TryFill(order);
        }
        return Task.CompletedTask;
    }

    public Task CancelOrderAsync(Order order, bool a, bool b)
    {
        lock (_gate)
        {
            if (order.State != OrderStates.Active)
                return Task.FromException(new InvalidOperationException("order is not working"));
            Cancel(order);
        }
        return Task.CompletedTask;
    }

    public Task ClosePositionAsync(Position position, bool a, bool b)
    {
        lock (_gate)
        {
            if (position.Volume == 0)
                return Task.CompletedTask;
            return OpenOrderAsync(new Order
            {
                Direction = position.Volume > 0 ? OrderDirections.Sell : OrderDirections.Buy,
                Type = OrderTypes.Market,
                QuantityToFill = Math.Abs(position.Volume),
            }, false, false, true);
        }
    }

    private void Cancel(Order order)
    {
        order.State = OrderStates.Done;
        order.Canceled = true;
        OrderChanged?.Invoke(order);
    }

    private decimal PointValue() => Security.TickSize > 0 && Security.TickCost > 0 ? Security.TickCost / Security.TickSize : 1m;

    private void TryFill(Order o)
    {
        if (_last <= 0 || o.State != OrderStates.Active)
            return;
        bool buy = o.Direction == OrderDirections.Buy;
        bool triggered = o.Type is not (OrderTypes.Stop or OrderTypes.StopLimit) || (buy ? _last >= o.TriggerPrice : _last <= o.TriggerPrice);
        bool priced = o.Type is not (OrderTypes.Limit or OrderTypes.StopLimit) || (buy ? _last <= o.Price : _last >= o.Price);
        if (!triggered || !priced)
            return;
        decimal px = o.Type is OrderTypes.Limit or OrderTypes.StopLimit ? o.Price : _last;
        // The stub fills the whole unfilled quantity in one trade at the limit price or the last
        // price; on a real connection ATAS can report partial fills, with the fill price set by
        // the exchange.
        decimal qty = o.Unfilled;
        o.Unfilled = 0;
        o.State = OrderStates.Done;
        var trade = new MyTrade
        {
            Id = "T" + (++_ids), Order = o, OrderId = o.Id, AccountID = o.AccountID, Portfolio = o.Portfolio, Security = o.Security,
            OrderDirection = o.Direction, Time = _lastTime == default ? DateTime.UtcNow : _lastTime, Price = px, Volume = qty,
        };
        _trades.Add(trade);
        Book(buy ? qty : -qty, px);
        // one-cancels-other: the filled leg cancels the rest of its group
        if (!string.IsNullOrEmpty(o.OCOGroup))
            foreach (var other in _orders.Where(x => x != o && x.OCOGroup == o.OCOGroup && x.State == OrderStates.Active).ToArray())
                Cancel(other);
        OrderChanged?.Invoke(o);
        NewMyTrade?.Invoke(trade);
        PositionChanged?.Invoke(Position);
    }

    private void Book(decimal signed, decimal px)
    {
        var p = Position;
        if (p.Volume == 0 || Math.Sign(p.Volume) == Math.Sign(signed))
        {
            p.AveragePrice = (p.AveragePrice * Math.Abs(p.Volume) + px * Math.Abs(signed)) / (Math.Abs(p.Volume) + Math.Abs(signed));
            p.Volume += signed;
            return;
        }
        decimal closed = Math.Min(Math.Abs(p.Volume), Math.Abs(signed));
        decimal pnl = (px - p.AveragePrice) * closed * Math.Sign(p.Volume) * PointValue();
        Portfolio.ClosedPnL += pnl;
        Portfolio.Balance += pnl;
        p.Volume += signed;
        if (p.Volume == 0)
            p.AveragePrice = 0;
        else if (Math.Sign(p.Volume) == Math.Sign(signed))
            p.AveragePrice = px;
    }
}
