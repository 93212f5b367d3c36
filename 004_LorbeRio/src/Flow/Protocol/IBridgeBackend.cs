/*
 * Declares the backend contract: building a welcome message, streaming a snapshot through a
 * caller-supplied send callback, subscribing and unsubscribing symbols, exposure lookup, and order
 * commands that each return CommandResult.
 */
using System;

namespace Flow.Protocol;

public interface IBridgeBackend
{
    Welcome BuildWelcome();

    void SendSnapshot(Action<Msg> send);

    /// <summary>
    /// The nullable return type lets a subscription come back without a SymbolInfo; connection and
    /// htfDays are optional.
    /// </summary>
    SymbolInfo? Subscribe(string query, int depthLevels, int historyMinutes, int barDays, int dailyBars, int levelHours, string? connection = null, int htfDays = 0);

    void Unsubscribe(string sym);

    (double Short, double Long, double Net) Exposure(string account, string sym);

    CommandResult Place(PlaceOrder p);
    CommandResult Modify(ModifyOrder m);
    CommandResult Cancel(CancelOrder c);
    CommandResult CancelAll(CancelAll c);
    CommandResult Flatten(Flatten f);
}
