using System.Collections.Generic;
using Flow.Core;
using Flow.Protocol;
using Charting;
using App.Controls;
using App.Resources;

namespace Charting
{
    /// <summary>
    /// Incremental trade statistics cache for the open candle. This cache remembers how far
    /// it has consumed the trade tape and processes only newly appended trades while the
    /// candle remains unchanged.
    /// </summary>
    public sealed partial class TradeFlowAggregator
    {
        private string lastSymbol = StringTable.E();
        private int consumedCount;
        private long candleStart;
        public double BuyVolume, SellVolume, BigBuyVolume, BigSellVolume, HighPrice = double.MinValue, LowPrice = double.MaxValue, LastPrice, FirstPrice;
        public int TradeCount, BigTradeCount;

        public double TotalVolume => BuyVolume + SellVolume;
        public double NetVolume => BuyVolume - SellVolume;

        public void Update(Instrument instrument, double bigTradeSize)
        {
            List<TradeTick> trades = instrument.GetTicks();
            long start = trades.Count > 0 ? GetCandleStart(trades[trades.Count - 1].Ts) : 0;
            // The cache restarts when the symbol changes, the tape shrinks below what was already
            // consumed, or the newest trade falls in a different candle.
            if (instrument.GetInfo().Sym != lastSymbol || trades.Count < consumedCount || start != candleStart)
            {
                lastSymbol = instrument.GetInfo().Sym;
                candleStart = start;
                consumedCount = 0;
                BuyVolume = SellVolume = BigBuyVolume = BigSellVolume = 0;
                HighPrice = double.MinValue;
                LowPrice = double.MaxValue;
                TradeCount = BigTradeCount = 0;
                FirstPrice = 0;

                // The tape is ordered by time, so a binary search finds the first trade
                // of this candle in O(log n) instead of scanning every trade.
                int low = 0;
                // The search finds the first index whose timestamp is at or after the candle
                // start. With timestamps 10, 20, 30 and a start of 20, low ends at 1.
                int high = trades.Count;
                while (low < high)
                {
                    int middle = (low + high) / 2;
                    if (trades[middle].Ts < start)
                        low = middle + 1;
                    else
                        high = middle;
                }
                consumedCount = low;
            }

            // Only trades appended since the last call are visited, so each trade counts once per
            // candle.
            for (int index = consumedCount; index < trades.Count; index++)
            {
                TradeTick tick = trades[index];
                if (TradeCount == 0)
                    FirstPrice = tick.Px;
                TradeCount++;
                if (tick.Side > 0)
                    BuyVolume += tick.Qty;
                else if (tick.Side < 0)
                    SellVolume += tick.Qty;
                // A trade whose size equals the threshold counts as big. A zero-side trade raises
                // BigTradeCount without adding to either big volume.
                if (tick.Qty >= bigTradeSize)
                {
                    BigTradeCount++;
                    if (tick.Side > 0)
                        BigBuyVolume += tick.Qty;
                    else if (tick.Side < 0)
                        BigSellVolume += tick.Qty;
                }
                HighPrice = System.Math.Max(HighPrice, tick.Px);
                LowPrice = System.Math.Min(LowPrice, tick.Px);
                LastPrice = tick.Px;
            }
            // This records the whole tape as consumed, so the next call begins at the first new
            // trade.
            consumedCount = trades.Count;
        }
    }
}
