namespace App.Controls
{
    /// <summary>
    /// A closed round trip: from the fill that opened a position to the fill that made it flat.
    /// Timestamps are Unix milliseconds, as on the wire.
    /// </summary>
    public class RoundTrip
    {
        public string Account { get; init; }
        public string Sym { get; init; }
        /// <summary>+1 long, -1 short.</summary>
        public int Side { get; init; }
        /// <summary>Largest size held during the trade.</summary>
        public double Qty { get; init; }
        public double Entry { get; init; }
        public double Exit { get; init; }
        public long EntryTs { get; init; }
        public long ExitTs { get; init; }
        /// <summary>Points gained in the trade's direction.</summary>
        public double Points { get; init; }
        /// <summary>Money result after fees.</summary>
        public double Pnl { get; init; }
        public double Fees { get; init; }
        public string GetAccountId() => Account;
        public string GetSymbol() => Sym;
        public double GetEntryPrice() => Entry;
        public double GetQuantity() => Qty;
    }

    /// <summary>A closed trade waiting for its journal entry; the terminal queues these.</summary>
    public sealed class Notification : RoundTrip
    {
    }

    /// <summary>One line of the session log: time, level and text.</summary>
    public sealed class TradeRecord
    {
        private readonly DateTime _time;
        private readonly string _level;
        private readonly string _text;

        public TradeRecord(DateTime time, string level, string text)
        {
            _time = time;
            _level = level;
            _text = text;
        }

        public DateTime GetTime() => _time;
        public string GetLevel() => _level;
        public string GetText() => _text;
    }
}
