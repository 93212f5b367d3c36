// The seam between the wire server and a backend.
//
// Every command returns a CommandResult synchronously; snapshot messages are delivered
// through the send callback.
using System;

namespace Flow.Protocol
{
    public interface IBridgeBackend
    {
        /// <summary>
        /// Builds the greeting for a newly accepted connection.
        /// </summary>
        Welcome BuildWelcome();
        /// Transfer all cached row-set snapshots through send.
        void SendSnapshot(Action<Msg> send);
        /// Resolve a query → symbol info and start the subscription. `connection` is optional;
        /// keep the optional parameters LAST so positional argument order never drifts.
        SymbolInfo Subscribe(string query, int depthLevels, int historyMinutes, int barDays,
            int dailyBars, int levelHours, string connection = null, int htfDays = 0);
        void Unsubscribe(string sym);
        (double netQty, double openPnL, double realizedPnL) Exposure(string account, string sym);
        /// <summary>
        /// Order commands each answer with a CommandResult synchronously rather than through the
        /// send callback.
        /// </summary>
        CommandResult Place(PlaceOrder p);
        CommandResult Modify(ModifyOrder m);
        CommandResult Cancel(CancelOrder c);
        CommandResult CancelAll(CancelAll c);
        CommandResult Flatten(Flatten f);
    }
}
