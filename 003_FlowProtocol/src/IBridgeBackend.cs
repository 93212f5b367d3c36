namespace Flow.Protocol;

/// <summary>
/// Abstraction over the actual backend. <see cref="IBridgeBackend"/> implementations supply snapshots and broker
/// operations, and emit events via the <c>send</c> callback they receive (they push <see cref="Msg"/> back).
/// </summary>
public interface IBridgeBackend
{
    Welcome BuildWelcome();

    /// <summary>
    /// Messages are pushed through send rather than returned, so an implementation can emit any
    /// number of them.
    /// </summary>
    void SendSnapshot(Action<Msg> send);

    /// <summary>
    /// Zero or omitted optional values are passed through as given; connection may be null.
    /// </summary>
    SymbolInfo Subscribe(string query, int depthLevels, int historyMinutes, int barDays, int dailyBars, int levelHours, string? connection = null, int htfDays = 0);
    void Unsubscribe(string sym);
    (double Pos, double BuyWork, double SellWork) Exposure(string account, string sym);

    /// <summary>
    /// Order commands report their outcome as a CommandResult instead of through events.
    /// </summary>
    CommandResult Place(PlaceOrder p);

    CommandResult Modify(ModifyOrder m);

    CommandResult Cancel(CancelOrder c);

    CommandResult CancelAll(CancelAll c);

    CommandResult Flatten(Flatten f);
}
