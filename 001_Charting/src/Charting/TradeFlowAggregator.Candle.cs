namespace Charting
{
    public sealed partial class TradeFlowAggregator
    {
        /// <summary>Length of the candle the statistics cover; the terminal's candle interval (AccountState.SetCandleIntervalMs).</summary>
        public static long CandleIntervalMs { get; set; } = 60_000;

        /// <summary>Start of the candle that holds the time, both in Unix milliseconds.</summary>
        public static long GetCandleStart(long ts)
        {
            long ms = CandleIntervalMs > 0 ? CandleIntervalMs : 60_000;
            return ts - ((ts % ms) + ms) % ms;
        }
    }
}
