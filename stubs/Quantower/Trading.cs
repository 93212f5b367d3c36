// Stand-in for the Quantower platform API (TradingPlatform.BusinessLayer): accounts, orders, positions, trades
// and the request and result types of the trading calls on Core.
namespace TradingPlatform.BusinessLayer;

public enum Side { Buy, Sell }
/// <summary>
/// Core sets only Opened, Filled and Cancelled, so PartiallyFilled, Refused and Inactive never
/// occur in this stub. Live Quantower orders can take those statuses.
/// </summary>
public enum OrderStatus { Unspecified, Opened, PartiallyFilled, Filled, Cancelled, Refused, Inactive }
public enum TimeInForce { Day, GTC }
public enum PriceMeasurement { Absolute, Offset }
public enum TradingOperationResultStatus { Success, Failure }

public sealed class Asset(string name)
{
    public string Name { get; } = name;
}

public sealed class Account(string id, string name, Connection connection, double balance)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public Connection Connection { get; } = connection;
    public string ConnectionId => Connection?.Id;
    public double Balance { get; internal set; } = balance;
    /// <summary>
    /// Always USD here, whatever the connection. In Quantower the account currency comes from the
    /// connection.
    /// </summary>
    public Asset AccountCurrency { get; set; } = new("USD");
}

public interface IOrder
{
    string Id { get; }
}

public sealed class Order : IOrder
{
    public string Id { get; init; }
    public Account Account { get; init; }
    public Symbol Symbol { get; init; }
    public Side Side { get; init; }
    public string OrderTypeId { get; init; }
    public string Comment { get; init; }
    public OrderStatus Status { get; internal set; }
    public double TotalQuantity { get; internal set; }
    public double FilledQuantity { get; internal set; }
    public double RemainingQuantity => TotalQuantity - FilledQuantity;
    public double Price { get; internal set; }
    public double TriggerPrice { get; internal set; }
    public double AverageFillPrice { get; internal set; } = double.NaN;
    public DateTime LastUpdateTime { get; internal set; }
    public event Action<IOrder> Updated;

    internal bool Triggered;
    internal SlTpHolder StopLoss, TakeProfit;
    /// <summary>The other leg of a stop-loss/take-profit pair: cancelled when this one fills.</summary>
    internal Order Oco;

    internal void RaiseUpdated() { LastUpdateTime = DateTime.UtcNow; Updated?.Invoke(this); }
}

public sealed class PnLItem(double value)
{
    public double Value { get; } = value;
}

public sealed class Position
{
    public string Id { get; init; }
    public Account Account { get; init; }
    public Symbol Symbol { get; init; }
    public Side Side { get; internal set; }
    public double Quantity { get; internal set; }
    public double OpenPrice { get; internal set; }
    /// <summary>Open profit at the symbol's last price; the stand-in charges no fees, so net equals gross.</summary>
    public PnLItem GrossPnL => new((Symbol.Last - OpenPrice) * (Side == Side.Buy ? Quantity : -Quantity) * Core.PointValue(Symbol));
    public PnLItem NetPnL => GrossPnL;
}

public sealed class Trade
{
    public string Id { get; init; }
    public Account Account { get; init; }
    public Symbol Symbol { get; init; }
    public string OrderId { get; init; }
    public Side Side { get; init; }
    public double Quantity { get; init; }
    public double Price { get; init; }
    public DateTime DateTime { get; init; }
}

public sealed class SlTpHolder
{
    public double Price { get; private init; }
    public PriceMeasurement PriceMeasurement { get; private init; }
    public static SlTpHolder CreateSL(double price, PriceMeasurement measurement) => new() { Price = price, PriceMeasurement = measurement };
    public static SlTpHolder CreateTP(double price, PriceMeasurement measurement) => new() { Price = price, PriceMeasurement = measurement };
}

public sealed class PlaceOrderRequestParameters
{
    public Account Account { get; set; }
    public Symbol Symbol { get; set; }
    public Side Side { get; set; }
    public double Quantity { get; set; }
    public string OrderTypeId { get; set; }
    public TimeInForce TimeInForce { get; set; }
    public string Comment { get; set; }
    public double Price { get; set; }
    public double TriggerPrice { get; set; }
    /// <summary>Offsets in ticks from the fill (or absolute prices) of the protective orders placed after the fill.</summary>
    public SlTpHolder StopLoss { get; set; }
    public SlTpHolder TakeProfit { get; set; }
}

public sealed class ModifyOrderRequestParameters(Order order)
{
    public Order Order { get; } = order;
    public double Quantity { get; set; } = order.TotalQuantity;
    public double Price { get; set; } = order.Price;
    public double TriggerPrice { get; set; } = order.TriggerPrice;
}

public sealed class SearchSymbolsRequestParameters
{
    public string ConnectionId { get; set; }
    public string FilterName { get; set; }
}

public sealed class TradingOperationResult
{
    public TradingOperationResultStatus Status { get; private init; }
    public string Message { get; private init; }
    public string OrderId { get; private init; }
    public static TradingOperationResult CreateSuccess(string orderId) => new() { Status = TradingOperationResultStatus.Success, OrderId = orderId };
    public static TradingOperationResult CreateError(string message) => new() { Status = TradingOperationResultStatus.Failure, Message = message };
}
